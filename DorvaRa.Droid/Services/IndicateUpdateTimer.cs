/*
 * Blinks an on-screen frame to signal an update: Flash restarts a 200 ms timer whose ticks switch
 * the frame between yellow and light gray, and the timer then stops itself.
 */
using Android.App;
using Android.Graphics;
using Android.Widget;
using System.Timers;

namespace DorvaRa.Droid.Services
{
    public class IndicateUpdateTimer
    {
        readonly Timer timerIndUpdate;
        readonly Activity activity;
        readonly FrameLayout indUpdate;

        int timerIndUpdateIter;

        public IndicateUpdateTimer(Activity activity)
        {
            timerIndUpdateIter = 0;
            timerIndUpdate = new Timer();
            timerIndUpdate.Interval = 200;
            timerIndUpdate.Elapsed += OnUpdateTimerEvent;
            timerIndUpdate.Enabled = false;

            this.activity = activity;
            indUpdate = activity.FindViewById<FrameLayout>(Resource.Id.indHandUpdate);

            SetColor(Color.LightGray);
        }

        public void Flash()
        {
            timerIndUpdateIter = 0;
            timerIndUpdate.Enabled = true;
        }

        void SetColor(Color color) => indUpdate.SetBackgroundColor(color);

        private void OnUpdateTimerEvent(object sender, ElapsedEventArgs e)
        {
            // Ticks 1, 3 and 5 turn the frame yellow and ticks 2, 4 and 6 turn it gray; after tick
            // 6 the count exceeds 5, so the timer stops with the frame gray about 1.2 s after
            // Flash.
            timerIndUpdateIter++;

            if (timerIndUpdateIter % 2 == 1)
            {
                // Elapsed fires on a pool thread, so the view changes are posted to the UI thread.
                activity.RunOnUiThread(() => SetColor(Color.Yellow));
            }
            else
            {
                activity.RunOnUiThread(() => SetColor(Color.LightGray));
            }

            if (timerIndUpdateIter > 5)
                timerIndUpdate.Enabled = false;
        }
    }
}
