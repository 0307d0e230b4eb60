/*
 * Prefills the user name and password from the saved settings, then sends them on each button
 * press to the server with the editGoogleAuthCode text. A ServerUri answer counts as success: the
 * credentials are saved and the activity finishes with Ok. A LoginModel with errors shows all its
 * messages and keeps the screen open. Any other answer changes nothing, and exceptions show an
 * error dialog.
 */
#nullable enable

using System;
using System.Linq;

using Android.App;
using Android.OS;
using Android.Widget;
using CommonServiceLocator;
using DorvaRa.Core.Models;
using DorvaRa.Core.ServerUtils;
using DorvaRa.Core.Services;
using DorvaRa.Droid.Helpers;

namespace DorvaRa.Droid
{
    /// <summary>
    /// Started for result when the server asks for a login; Ok is set only when the server accepted
    /// the login.
    /// </summary>
    [Activity(Label = "Вход")]
    public class LoginActivity : Activity
    {
        IServerCommands serverCommands = null!;
        IGlobalSettingsService globalSettingsService = null!;

        EditText editUserName = null!;
        EditText editPassword = null!;
        EditText editGoogleAuthCode = null!;
        TextView tvLoginErrors = null!;

        protected override void OnCreate(Bundle? bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.login);

            serverCommands = ServiceLocator.Current.GetInstance<IServerCommands>();
            globalSettingsService = ServiceLocator.Current.GetInstance<IGlobalSettingsService>();

            editUserName = FindViewById<EditText>(Resource.Id.editUserName)!;
            editPassword = FindViewById<EditText>(Resource.Id.editPassword)!;
            editGoogleAuthCode = FindViewById<EditText>(Resource.Id.editGoogleAuthCode)!;
            tvLoginErrors = FindViewById<TextView>(Resource.Id.tvLoginErrors)!;

            GlobalSettings globalSettings = globalSettingsService.LoadSettings();
            editUserName.Text = globalSettings.LastUserName;
            editPassword.Text = globalSettings.LastPassword;

            Button btnLogin = FindViewById<Button>(Resource.Id.btnLogin)!;
            btnLogin.Click += (sender, e) => { Login(); };
        }

        async void Login()
        {
            // An empty field may give null Text; the fallback keeps null out of the saved settings
            // and the login request.
            string userName = editUserName.Text ?? string.Empty;
            string password = editPassword.Text ?? string.Empty;
            // Old errors are cleared first, so a retry never shows messages left from an earlier
            // attempt.
            tvLoginErrors.Text = string.Empty;

            try
            {
                // Remember-me is always asked for: only its expiring identity cookie carries the user
                // name that the main screen shows in its title.
                object? result = await serverCommands.LoginAsync(new LoginModel(userName, password, editGoogleAuthCode.Text, 1));

                if (result is ServerUri)
                {
                    // Settings are loaded again rather than reused from OnCreate, so values saved
                    // elsewhere in the meantime are not overwritten by a stale copy.
                    GlobalSettings globalSettings = globalSettingsService.LoadSettings();
                    globalSettings.LastUserName = userName;
                    globalSettings.LastPassword = password;
                    globalSettingsService.SaveSettings(globalSettings);

                    // The result must be set before Finish so that the calling activity receives
                    // Ok.
                    SetResult(Result.Ok);
                    Finish();
                }
                else if (result is LoginModel loginModel && loginModel.Errors != null)
                {
                    // Each error entry's Value holds several messages; SelectMany flattens them,
                    // so entries holding [a] and [b, c] print three lines: a, b, c.
                    tvLoginErrors.Text = string.Join("\n", loginModel.Errors.SelectMany(x => x.Value));
                }
            }
            catch (Exception exception)
            {
                DialogHelper.ShowError(this, exception);
            }
        }
    }
}
