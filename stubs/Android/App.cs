// A plain stand-in for the Android/Java API, not rebuilt from Android: Android.App, the members
// the app calls, with Android's names and signatures. AndroidSystem runs them.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
    }

    public class Application : Context
    {
        public Application() { }

        /// <summary>
        /// In this stub the handle and ownership arguments are ignored, unlike Android, where this
        /// constructor wraps an existing Java object.
        /// </summary>
        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }

        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        View content;

        internal Activity Caller;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal Menu Menu;

        public Activity() => Window = new Window(this);

        public Intent Intent { get; set; }
        public string Title { get; set; }
        public ScreenOrientation RequestedOrientation { get; set; }
        public Window Window { get; }
        public MenuInflater MenuInflater => new MenuInflater(this);
        internal View ContentView => content;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        /// <summary>
        /// OnCreate always gets a null bundle here, unlike Android, which passes the saved state
        /// when an activity is re-created.
        /// </summary>
        internal void Create() => OnCreate(null);
        internal void Destroy() => OnDestroy();
        internal void ActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnBackPressed() => Finish();

        public void SetContentView(int layoutResID) => content = LayoutInflater.From(this).Inflate(layoutResID, null);

        public T FindViewById<T>(int id) where T : View => content?.FindViewById<T>(id);

        /// <summary>Runs at once on the UI thread, otherwise posts to it, as on Android.</summary>
        public void RunOnUiThread(Action action)
        {
            if (AndroidSystem.IsUiThread) action(); else AndroidSystem.Post(action);
        }

        public override void StartActivity(Intent intent) => StartActivityForResult(intent, -1);

        public virtual void StartActivityForResult(Intent intent, int requestCode) => AndroidSystem.Post(() => AndroidSystem.Launch(this, intent, requestCode));

        public void SetResult(Result resultCode) => SetResult(resultCode, null);

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void Finish()
        {
            AndroidSystem.Post(() => AndroidSystem.Close(this));
        }
    }

    public class Dialog : Java.Lang.Object
    {
        public Context Context { get; protected set; }
    }

    public class AlertDialog : Dialog
    {
        internal string Title, Message;
        internal View View;
        internal Action Canceled;
        internal (string Text, EventHandler<DialogClickEventArgs> Handler) Positive, Negative;

        public void Show()
        {
            // Nothing is drawn: the dialog is only recorded in AndroidSystem.Dialogs and logged,
            // unlike Android, which displays it on screen.
            AndroidSystem.Dialogs.Add(this);
            AndroidSystem.Log($"[dialog] {Title}{(Title != null && Message != null ? ": " : "")}{Message} (ok: {Positive.Text ?? "-"}, cancel: {Negative.Text ?? "-"})");
        }

        public void Dismiss() => AndroidSystem.Dialogs.Remove(this);

        /// <summary>Dismisses the dialog, then runs the button's handler.</summary>
        internal void Answer(bool ok)
        {
            Dismiss();
            var handler = ok ? Positive.Handler : Negative.Handler;
            handler?.Invoke(this, new DialogClickEventArgs(ok ? -1 : -2));
        }

        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context) => dialog.Context = context;

            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }
            public Builder SetView(View view) { dialog.View = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Positive = (text, handler); return this; }
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetPositiveButton(Res.GetString(textId), handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Negative = (text, handler); return this; }
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetNegativeButton(Res.GetString(textId), handler);
            public AlertDialog Show() { dialog.Show(); return dialog; }
        }
    }
}
