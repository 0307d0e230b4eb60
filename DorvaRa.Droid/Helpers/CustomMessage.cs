using Android.Content;
using Android.Views;
using Android.Widget;

namespace DorvaRa.Droid.Helpers
{
    public class CustomMessage
    {
        /// <summary>
        /// Both toasts are short and centred; only the background drawable differs between error
        /// and warning.
        /// </summary>
        public static void ShowError(Context context, string text)
        {
            var toast = Toast.MakeText(context, text, ToastLength.Short);
            // Toast.View is null for text toasts on Android 11 and later, so there the toast keeps
            // the system background.
            toast.View?.SetBackgroundResource(Resource.Drawable.toast_error);
            toast.SetGravity(GravityFlags.Center, 0, 0);
            toast.Show();
        }

        public static void ShowWarning(Context context, string text)
        {
            var toast = Toast.MakeText(context, text, ToastLength.Short);
            toast.View?.SetBackgroundResource(Resource.Drawable.toast_warning);
            toast.SetGravity(GravityFlags.Center, 0, 0);
            toast.Show();
        }
    }
}
