/*
 * Wraps AlertDialog.Builder for modal prompts; each dialog is shown at once and the caller learns
 * the user's choice only through the callbacks it passes in, never through a return value.
 */
using System;
using Android.App;
using Android.Content;
using Android.Widget;

namespace DorvaRa.Droid.Helpers
{
    public static class DialogHelper
    {
        public static void ShowError(Context context, Exception ex)
        {
            // GetBaseException follows InnerException down to the innermost error, so a wrapped
            // failure shows its root message.
            string message = ex.GetBaseException().Message;

            new AlertDialog.Builder(context)
                .SetNegativeButton(Android.Resource.String.Cancel, (sender, args) => { })
                .SetMessage(message)
                .SetTitle("Error")
                .Show();
        }

        public static void DateTimePicker(Context context, System.DateTime start, Action<System.DateTime> dateChanged)
        {
            var dialog = new AlertDialog.Builder(context);
            dialog.SetTitle("Дата");
            var view = Android.Views.LayoutInflater.From(context).Inflate(Resource.Layout.DatePicker, null);
            var datePicker = view.FindViewById<DatePicker>(Resource.Id.datePicker);

            datePicker.DateTime = start;
            dialog.SetView(view);
            // The picker's date is read only when OK is pressed; Cancel or dismissing the dialog
            // leaves dateChanged uncalled.
            dialog.SetPositiveButton(Android.Resource.String.Ok, delegate { dateChanged(datePicker.DateTime); });
            dialog.SetNegativeButton(Android.Resource.String.Cancel, delegate { });
            dialog.Show();
        }

        public static void Confirmation(Context context, string message, Action actionOk, Action actionCancel = null)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(context);

            builder.SetMessage(message);

            // Either action may be null; dismissing the dialog without pressing a button runs
            // neither.
            builder.SetPositiveButton(Android.Resource.String.Ok, (s, e) => { actionOk?.Invoke(); });
            builder.SetNegativeButton(Android.Resource.String.Cancel, (s, e) => { actionCancel?.Invoke(); });

            builder.Show();
        }
    }
}
