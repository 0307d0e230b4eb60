// A plain stand-in for the Android/Java API, not rebuilt from Android: the part of the system that
// runs an app here. One UI thread with its SynchronizationContext, the activity stack, open dialogs,
// toasts and the app's resources read from the Resources folder beside the program.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Bluetooth;
using Android.Content;

namespace Android.App
{
    public static class AndroidSystem
    {
        public static Action<string> Log = Console.WriteLine;
        public static Application Application { get; internal set; }
        public static readonly List<Activity> Stack = new List<Activity>();
        public static readonly List<AlertDialog> Dialogs = new List<AlertDialog>();
        public static readonly List<string> Toasts = new List<string>();
        public static Activity Top => Stack.LastOrDefault();

        public static void ShowToast(string text)
        {
            lock (Toasts) Toasts.Add(text);
            Log($"[toast] {text}");
        }

        static BlockingCollection<Action> queue;
        static Thread uiThread;

        public static bool IsUiThread => Thread.CurrentThread == uiThread;

        public static void StartLoop()
        {
            var q = queue = new BlockingCollection<Action>();
            uiThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new UiContext(q));
                foreach (var action in q.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception ex) { Log($"[crash] {ex}"); }
                }
            }) { IsBackground = true, Name = "main" };
            uiThread.Start();
        }

        public static void StopLoop()
        {
            queue?.CompleteAdding();
            if (!IsUiThread) uiThread?.Join(5000);
        }

        /// <summary>Posts to the UI loop; after it has stopped, posts are dropped.</summary>
        public static void Post(Action action) => Post(queue, action);

        internal static void Post(BlockingCollection<Action> q, Action action)
        {
            try { q.Add(action); } catch (InvalidOperationException) { }
        }

        /// <summary>Runs on the UI thread and waits; an exception is rethrown to the caller.</summary>
        public static void Send(Action action)
        {
            if (IsUiThread) { action(); return; }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(() => { try { action(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
            if (!done.Wait(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("the UI thread is busy");
            if (error != null) throw error;
        }

        /// <summary>Lets the work already posted (and what it posts in turn) run.</summary>
        public static void Flush()
        {
            for (int i = 0; i < 10; i++)
            {
                Send(() => { });
                if (queue.Count == 0) break;
            }
        }

        /// <summary>Destroys the activities, top first, and stops the UI loop.</summary>
        public static void Shutdown()
        {
            Send(() =>
            {
                Dialogs.Clear();
                while (Stack.Count > 0)
                {
                    var activity = Top;
                    Stack.Remove(activity);
                    try { activity.Destroy(); } catch (Exception ex) { Log($"[crash] {ex}"); }
                }
            });
            StopLoop();
        }

        internal static void Launch(Activity caller, Intent intent, int requestCode)
        {
            // Android answers this request with its own system screen; here it is an ordinary
            // AlertDialog built on the caller, and allowing it sets the stub adapter's IsEnabled
            // directly.
            if (intent.Action == BluetoothAdapter.ActionRequestEnable)
            {
                // The system's own request, answered like any dialog.
                var request = new AlertDialog.Builder(caller)
                    .SetMessage("Приложение запрашивает разрешение на включение Bluetooth")
                    .SetPositiveButton("Разрешить", (s, e) => { BluetoothAdapter.DefaultAdapter.IsEnabled = true; Deliver(caller, requestCode, Result.Ok, null); })
                    .SetNegativeButton("Отклонить", (s, e) => Deliver(caller, requestCode, Result.Canceled, null))
                    .Show();
                request.Canceled = () => Deliver(caller, requestCode, Result.Canceled, null);
                return;
            }

            if (intent.ComponentType == null)
                throw new ActivityNotFoundException($"No Activity found to handle {intent.Action}");

            var activity = (Activity)Activator.CreateInstance(intent.ComponentType);
            activity.Intent = intent;
            activity.Title = intent.ComponentType.GetCustomAttribute<ActivityAttribute>()?.Label;
            activity.Caller = caller;
            activity.RequestCode = requestCode;
            Stack.Add(activity);
            Log($"[start] {intent.ComponentType.Name}");
            // The new activity is created synchronously, inside the caller's start call, while
            // Android creates it later on the main thread, after the caller's code has returned.
            activity.Create();
            var menu = new Android.Views.Menu();
            if (activity.OnCreateOptionsMenu(menu)) activity.Menu = menu;
        }

        internal static void Close(Activity activity)
        {
            if (!Stack.Remove(activity)) return;
            Log($"[finish] {activity.GetType().Name}");
            Dialogs.RemoveAll(d => d.Context == activity);
            activity.Destroy();
            // The result reaches the caller only after the finished activity is destroyed, and
            // only while the caller is still on the stack; Android calls onActivityResult before
            // the finishing activity's onDestroy.
            if (activity.RequestCode >= 0)
                Deliver(activity.Caller, activity.RequestCode, activity.ResultCode, activity.ResultData);
        }

        static void Deliver(Activity caller, int requestCode, Result result, Intent data)
        {
            if (requestCode >= 0 && caller != null && Stack.Contains(caller))
                caller.ActivityResult(requestCode, result, data);
        }
    }

    /// <summary>Posts to the loop that made it, so a stopped app's late work stays in its own, stopped loop.</summary>
    class UiContext : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue;
        public UiContext(BlockingCollection<Action> queue) { this.queue = queue; }
        public override void Post(SendOrPostCallback d, object state) => AndroidSystem.Post(queue, () => d(state));
        public override void Send(SendOrPostCallback d, object state) => AndroidSystem.Send(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>
    /// The app's resources: ids from the generated Resource class, XML from the Resources folder.
    /// </summary>
    public static class Res
    {
        public static string Dir = Path.Combine(AppContext.BaseDirectory, "Resources");

        static readonly Lazy<Dictionary<string, int>> ids = new Lazy<Dictionary<string, int>>(() =>
            Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.DeclaringType?.Name == "Resource" && t.DeclaringType.GetNestedType("Id") != null)
                .SelectMany(t => t.GetFields().Select(f => (key: $"{t.Name}/{f.Name}", id: (int)f.GetRawConstantValue())))
                .ToDictionary(x => x.key, x => x.id));

        static readonly Lazy<Dictionary<string, string>> strings = new Lazy<Dictionary<string, string>>(() =>
            Directory.GetFiles(Path.Combine(Dir, "values"), "*.xml").SelectMany(f => XDocument.Load(f).Root.Elements("string"))
                .ToDictionary(e => (string)e.Attribute("name"), e => e.Value));

        /// <summary>Resource.Kind.name, for example Id("Id", "btnok"); a missing one fails loudly.</summary>
        public static int Id(string kind, string name) => ids.Value.TryGetValue($"{kind}/{name}", out var id) ? id
            : throw new InvalidOperationException($"Resource.{kind}.{name} is not in the Resource class");

        public static string Name(int id) => ids.Value.FirstOrDefault(x => x.Value == id).Key?.Split('/')[1] ?? $"#{id:x}";

        public static XElement Xml(string folder, int id) => XDocument.Load(Path.Combine(Dir, folder, Name(id) + ".xml")).Root;

        /// <summary>
        /// A missing string throws InvalidOperationException here, unlike Android, which throws
        /// Resources.NotFoundException; the two system strings are fixed texts, not read from the
        /// device's locale.
        /// </summary>
        public static string GetString(int id) => id == Android.Resource.String.Ok ? "OK" : id == Android.Resource.String.Cancel ? "Отмена"
            : strings.Value.TryGetValue(Name(id), out var text) ? text : throw new InvalidOperationException($"no string {Name(id)}");

        /// <summary>An attribute's text: "@string/name" is looked up, anything else is literal.</summary>
        public static string Text(string value) => value != null && value.StartsWith("@string/") ? GetString(Id("String", value.Substring(8))) : value;
    }
}
