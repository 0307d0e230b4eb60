/*
 * Opens a date picker when the screen is created and again on each press of the day button. Each
 * picked day is stored in reportDay and written on the button as dd.MM.yyyy, and its report text
 * is fetched from the server into the text view. No report loads until a day is picked, and a
 * failed request shows an error dialog.
 */
#nullable enable

using System;

using Android.App;
using Android.OS;
using Android.Widget;
using CommonServiceLocator;
using DorvaRa.Core.Models;
using DorvaRa.Core.Services;
using DorvaRa.Droid.Helpers;

namespace DorvaRa.Droid
{
    /// <summary>
    /// Asks for a day first, then shows the server's report for it; the day can be picked again.
    /// </summary>
    [Activity(Label = "Отчет за день")]
    public class DailyReportActivity : Activity
    {
        IServerCommands serverCommands = null!;

        DateTime reportDay = DateTime.Today;

        protected override void OnCreate(Bundle? bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.dailyreport);

            serverCommands = ServiceLocator.Current.GetInstance<IServerCommands>();

            Button btnReportDay = FindViewById<Button>(Resource.Id.btnReportDay)!;
            btnReportDay.Click += (sender, e) => { PickDay(); };

            PickDay();
        }

        void PickDay()
        {
            DialogHelper.DateTimePicker(this, reportDay, (day) => { reportDay = day; LoadReport(); });
        }

        /// <summary>
        /// Because this is async void, an escaping exception could not reach any caller, so every
        /// error is caught here.
        /// </summary>
        async void LoadReport()
        {
            FindViewById<Button>(Resource.Id.btnReportDay)!.Text = reportDay.ToString("dd.MM.yyyy");
            TextView tvReport = FindViewById<TextView>(Resource.Id.tvReport)!;
            // The view is cleared before the request, so a failure or a null report leaves it
            // empty instead of showing the previous day's text.
            tvReport.Text = string.Empty;

            try
            {
                DailyReportModel? report = await serverCommands.DailyReportAsync(reportDay);
                tvReport.Text = report?.DAILYREP;
            }
            catch (Exception exception)
            {
                DialogHelper.ShowError(this, exception);
            }
        }
    }
}
