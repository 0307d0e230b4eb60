/*
 * Fills the form from the saved settings. On Save, it reads the fields into a freshly loaded
 * settings object, stores it and refills the form from another load. The printer names are rebuilt
 * on each fill and kept in the printers field, which SaveSettings uses to turn the spinner
 * position back into a name.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Android.App;
using Android.OS;
using Android.Widget;
using CommonServiceLocator;
using DorvaRa.Core.Services;
using DorvaRa.Core.Services.Printing;

namespace DorvaRa.Droid
{
    /// <summary>
    /// Shows and saves the settings; values out of range are repaired by LoadSettings, so after saving
    /// the screen shows what was stored.
    /// </summary>
    [Activity(Label = "Настройки")]
    public class SettingsActivity : Activity
    {
        IGlobalSettingsService globalSettingsService = null!;
        IPrintingCommunicationService printingCommunicationService = null!;

        /// <summary>
        /// Spinner positions index into this list; position 0 is the empty name, meaning no
        /// printer.
        /// </summary>
        List<string> printers = new();

        protected override void OnCreate(Bundle? bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.settings);

            globalSettingsService = ServiceLocator.Current.GetInstance<IGlobalSettingsService>();
            printingCommunicationService = ServiceLocator.Current.GetInstance<IPrintingCommunicationService>();

            ShowSettings(globalSettingsService.LoadSettings());

            Button btnSave = FindViewById<Button>(Resource.Id.btnSave)!;
            btnSave.Click += (sender, e) => { SaveSettings(); };
        }

        void ShowSettings(GlobalSettings globalSettings)
        {
            FindViewById<EditText>(Resource.Id.editSiteAddress)!.Text = globalSettings.SiteAddress?.OriginalString;
            // The timeout is shown in whole seconds with any fraction cut off, so 30.9 s shows as
            // 30 and saving then stores 30 s.
            FindViewById<EditText>(Resource.Id.editHttpTimeOut)!.Text = ((int)globalSettings.HttpTimeOut.TotalSeconds).ToString(CultureInfo.InvariantCulture);
            FindViewById<EditText>(Resource.Id.editCleanPaymentsPeriod)!.Text = globalSettings.CleanPaymentsPeriodInDays.ToString(CultureInfo.InvariantCulture);
            FindViewById<CheckBox>(Resource.Id.chkLoginOnEveryRun)!.Checked = globalSettings.LoginOnEveryRun;
            FindViewById<CheckBox>(Resource.Id.chkPrintSigningVoucher)!.Checked = globalSettings.PrintSigningVoucher;
            FindViewById<CheckBox>(Resource.Id.chkPrintClientVoucher)!.Checked = globalSettings.PrintClientVoucher;

            // The first item means no printer; a saved printer that is not paired now stays selectable.
            printers = new[] { string.Empty }.Concat(printingCommunicationService.Devices).ToList();
            if (!string.IsNullOrEmpty(globalSettings.Printer) && !printers.Contains(globalSettings.Printer))
            {
                printers.Add(globalSettings.Printer);
            }

            Spinner spinPrinter = FindViewById<Spinner>(Resource.Id.spinPrinter)!;
            spinPrinter.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, printers);
            // IndexOf always finds the name here: a missing name maps to the empty item 0, and an
            // unlisted saved printer was just added, so the position is never -1.
            spinPrinter.SetSelection(printers.IndexOf(globalSettings.Printer ?? string.Empty));

            Spinner spinChannelType = FindViewById<Spinner>(Resource.Id.spinChannelType)!;
            spinChannelType.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, Enum.GetNames(typeof(ServerChannelType)));
            // The enum value is used as a position among the names, which requires the values to
            // be 0, 1, 2 and so on in order.
            spinChannelType.SetSelection((int)globalSettings.ChannelType);
        }

        void SaveSettings()
        {
            // Loaded again so that settings not on this form, such as LastUserName and
            // LastPassword, keep their stored values.
            GlobalSettings globalSettings = globalSettingsService.LoadSettings();

            // Text that is not a number is stored as 0, which LoadSettings repairs to the default.
            int.TryParse(FindViewById<EditText>(Resource.Id.editHttpTimeOut)!.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int httpTimeOut);
            // NumberStyles.None accepts digits only, so text such as "-5" or " 30" also fails and
            // gives 0.
            int.TryParse(FindViewById<EditText>(Resource.Id.editCleanPaymentsPeriod)!.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int cleanPaymentsPeriod);
            // Text that is not an absolute URI leaves siteAddress null, and null is what gets
            // stored.
            Uri.TryCreate(FindViewById<EditText>(Resource.Id.editSiteAddress)!.Text, UriKind.Absolute, out Uri? siteAddress);

            globalSettings.SiteAddress = siteAddress;
            globalSettings.HttpTimeOut = TimeSpan.FromSeconds(httpTimeOut);
            globalSettings.CleanPaymentsPeriodInDays = cleanPaymentsPeriod;
            globalSettings.LoginOnEveryRun = FindViewById<CheckBox>(Resource.Id.chkLoginOnEveryRun)!.Checked;
            globalSettings.PrintSigningVoucher = FindViewById<CheckBox>(Resource.Id.chkPrintSigningVoucher)!.Checked;
            globalSettings.PrintClientVoucher = FindViewById<CheckBox>(Resource.Id.chkPrintClientVoucher)!.Checked;
            // SelectedItemPosition is -1 when nothing is selected; Math.Max turns that into item
            // 0, so the printer becomes none and the channel type becomes the first value.
            globalSettings.Printer = printers[Math.Max(0, FindViewById<Spinner>(Resource.Id.spinPrinter)!.SelectedItemPosition)];
            globalSettings.ChannelType = (ServerChannelType)Math.Max(0, FindViewById<Spinner>(Resource.Id.spinChannelType)!.SelectedItemPosition);

            globalSettingsService.SaveSettings(globalSettings);

            ShowSettings(globalSettingsService.LoadSettings());
        }
    }
}
