// Part of the host stand-in, not rebuilt from Android: does Android's part for the app. It makes
// the app data folder, creates the [Application], starts the MainLauncher activity and lets a
// person (or a test) use the screen by typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using CommonServiceLocator;
using DorvaRa.Core.Services;
using DorvaRa.Core.Services.Settings;

namespace DorvaRa.DroidHost
{
    public sealed class Host : IDisposable
    {
        public const string Usage = "options: --data DIR (./droid-data) --site URL --bluetooth on|off (on) --printer NAME (Printer58)";
        public const string Commands = "commands: screen | tap ID | type ID TEXT | set ID VALUE | menu | dialog ok|cancel | back | wait SECONDS | quit";
        const string LocalSite = "http://127.0.0.1:61234";

        static Host running;

        readonly Action<string> echo;
        readonly List<string> output = new List<string>();
        readonly List<string> printerLines = new List<string>();

        Host(Action<string> echo) => this.echo = echo;

        public bool Running => running == this;
        public string LastScreen { get; private set; } = string.Empty;
        public BluetoothDevice Printer { get; private set; }
        public IReadOnlyList<string> Output { get { lock (output) return output.ToArray(); } }
        public IReadOnlyList<string> PrinterLines { get { lock (output) return printerLines.ToArray(); } }
        public IReadOnlyList<string> Toasts { get { lock (AndroidSystem.Toasts) return AndroidSystem.Toasts.ToArray(); } }

        /// <summary>
        /// Starts the app with the command line's options; --site is written to the settings
        /// before the app starts, as a user would in Settings (a new data folder gets the local
        /// server's address, never the code's default).
        /// </summary>
        public static Host Start(string[] args, Action<string> echo = null)
        {
            if (running != null) throw new InvalidOperationException("a host is already running");
            string data = "droid-data", site = null, printer = "Printer58";
            bool bluetooth = true;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value. {Usage}");
                switch (args[i - 1])
                {
                    case "--data": data = value; break;
                    case "--site": site = new Uri(value).ToString(); break;
                    case "--bluetooth": bluetooth = value == "on" || (value == "off" ? false : throw new ArgumentException(Usage)); break;
                    case "--printer": printer = value; break;
                    default: throw new ArgumentException($"unknown option {args[i - 1]}. {Usage}");
                }
            }

            // DataStoragePlatform's folder is Environment.SpecialFolder.ApplicationData.
            string dir = Path.GetFullPath(data);
            Directory.CreateDirectory(dir);
            // On Unix systems .NET takes Environment.SpecialFolder.ApplicationData from
            // XDG_CONFIG_HOME, so this points the app's data at dir; on Windows the variable has
            // no effect on that folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);

            var host = running = new Host(echo);
            AndroidSystem.Log = host.Write;
            lock (AndroidSystem.Toasts) AndroidSystem.Toasts.Clear();
            host.Printer = BluetoothAdapter.Setup(bluetooth, printer);
            host.Printer.Written += new EscPosPrinter(host.Write).Feed;

            var types = typeof(Host).Assembly.GetTypes();
            AndroidSystem.StartLoop();
            AndroidSystem.Send(() =>
            {
                var appType = types.Single(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
                var app = (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                AndroidSystem.Application = app;
                app.OnCreate();

                var settingsService = ServiceLocator.Current.GetInstance<IGlobalSettingsService>();
                if (site != null || GlobalSettingsLogic.LoadSettingsCore(ServiceLocator.Current.GetInstance<IDbSession>()).SiteAddress == null)
                {
                    var settings = settingsService.LoadSettings();
                    settings.SiteAddress = new Uri(site ?? LocalSite);
                    settingsService.SaveSettings(settings);
                }

                var main = types.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                AndroidSystem.Launch(null, new Intent(app, main), -1);
            });
            AndroidSystem.Flush();
            return host;
        }

        void Write(string line)
        {
            lock (output)
            {
                output.Add(line);
                if (line.StartsWith("[printer] ")) printerLines.Add(line.Substring(10));
            }
            echo?.Invoke(line);
        }

        /// <summary>Runs one command line; returns what was printed meanwhile.</summary>
        public string Execute(string commandLine)
        {
            int start = Output.Count;
            var words = commandLine.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string Arg(int i) => words.Length > i ? words[i] : throw new ArgumentException($"{words[0]} needs more. {Commands}");
            try
            {
                if (!Running && words.Length > 0) throw new InvalidOperationException("the app has stopped");
                switch (words.FirstOrDefault())
                {
                    case null: break;
                    case "screen": AndroidSystem.Send(() => Write(LastScreen = Screen())); break;
                    case "tap": Ui(() => Tap(Arg(1))); break;
                    case "type": case "set": Ui(() => Set(Arg(1), words.Length > 2 ? words[2] : string.Empty)); break;
                    case "menu": AndroidSystem.Send(() => Write(string.Join(Environment.NewLine, AndroidSystem.Top?.Menu?.Items.Select(m => $"{Res.Name(m.ItemId)} \"{m.Title}\"") ?? new[] { "(no menu)" }))); break;
                    case "dialog": Ui(() => (AndroidSystem.Dialogs.LastOrDefault() ?? throw new InvalidOperationException("no dialog is open")).Answer(Arg(1) == "ok")); break;
                    case "back": Ui(() => { if (AndroidSystem.Dialogs.Count > 0) { var d = AndroidSystem.Dialogs.Last(); d.Dismiss(); d.Canceled?.Invoke(); } else AndroidSystem.Top?.OnBackPressed(); }); break;
                    case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg(1), CultureInfo.InvariantCulture))); AndroidSystem.Flush(); break;
                    case "quit": Stop(); break;
                    default: Write($"unknown command. {Commands}"); break;
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                Write($"error: {ex.GetBaseException().Message}");
            }
            return string.Join(Environment.NewLine, Output.Skip(start));
        }

        static void Ui(Action action)
        {
            AndroidSystem.Send(action);
            AndroidSystem.Flush();
        }

        static View Find(string name)
        {
            int id = Res.Id("Id", name);
            return AndroidSystem.Dialogs.AsEnumerable().Reverse().Select(d => d.View?.FindViewById<View>(id)).FirstOrDefault(v => v != null)
                ?? AndroidSystem.Top?.FindViewById<View>(id);
        }

        static void Tap(string name)
        {
            var view = Find(name);
            if (view != null)
            {
                if (view.Visibility != ViewStates.Visible) throw new InvalidOperationException($"{name} is {view.Visibility}");
                view.PerformClick();
                return;
            }
            var item = AndroidSystem.Top?.Menu?.FindItem(Res.Id("Id", name)) ?? throw new InvalidOperationException($"no {name} on this screen");
            AndroidSystem.Top.OnOptionsItemSelected(item);
        }

        static void Set(string name, string value)
        {
            switch (Find(name) ?? throw new InvalidOperationException($"no {name} on this screen"))
            {
                // Assigns Checked directly, so no Click is raised; the tap command goes through
                // PerformClick, which toggles the box and raises Click, as a touch does on
                // Android.
                case CheckBox check: check.Checked = bool.Parse(value); break;
                case TextView text: text.Text = value; break;
                case DatePicker date: date.DateTime = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture); break;
                case Spinner spinner:
                    int index = Enumerable.Range(0, spinner.Adapter?.Count ?? 0).FirstOrDefault(i => ItemText(spinner.Adapter, i, spinner) == value, -1);
                    spinner.SetSelection(index >= 0 ? index : throw new InvalidOperationException($"{name} has no item {value}"));
                    break;
                default: throw new InvalidOperationException($"{name} takes no value");
            }
        }

        static string ItemText(IAdapter adapter, int position, ViewGroup parent) => Texts(adapter.GetView(position, null, parent));

        static string Texts(View view) => view is TextView text ? text.Text
            : view is ViewGroup group ? string.Join(" | ", Enumerable.Range(0, group.ChildCount).Select(i => Texts(group.GetChildAt(i))))
            : string.Empty;

        /// <summary>The top activity's title and views (id, kind, text, visibility) and open dialogs.</summary>
        static string Screen()
        {
            var activity = AndroidSystem.Top;
            if (activity == null) return "(no activity)";
            var screen = new StringBuilder($"# {activity.Title ?? activity.GetType().Name}\n");
            Render(activity.ContentView, 0, screen);
            foreach (var dialog in AndroidSystem.Dialogs)
            {
                screen.Append($"[dialog] {dialog.Title}{(dialog.Title != null && dialog.Message != null ? ": " : "")}{dialog.Message} (ok: {dialog.Positive.Text ?? "-"}, cancel: {dialog.Negative.Text ?? "-"})\n");
                Render(dialog.View, 1, screen);
            }
            return screen.ToString().TrimEnd();
        }

        static void Render(View view, int depth, StringBuilder screen)
        {
            if (view == null) return;
            string id = view.Id == View.NoId ? null : Res.Name(view.Id);
            string value = view switch
            {
                CheckBox check => $"\"{check.Text}\" {check.Checked.ToString().ToLowerInvariant()}",
                TextView text => $"\"{text.Text}\"{(text.Text.Length == 0 && text.Hint != null ? $" (hint: {text.Hint})" : "")}",
                ImageView image => image.ImageResource == 0 ? "" : $"@drawable/{Res.Name(image.ImageResource)}",
                DatePicker date => date.DateTime.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                Spinner spinner when spinner.Adapter != null => $"\"{(spinner.SelectedItemPosition < spinner.Adapter.Count ? ItemText(spinner.Adapter, spinner.SelectedItemPosition, spinner) : "")}\" of ["
                    + string.Join(", ", Enumerable.Range(0, spinner.Adapter.Count).Select(i => ItemText(spinner.Adapter, i, spinner))) + "]",
                _ => "",
            };
            bool shown = id != null || value.Length > 0;
            string indent = new string(' ', depth * 2);
            if (shown)
                screen.Append($"{indent}{id ?? "-"} {view.Kind ?? view.GetType().Name} {value}{(view.Visibility == ViewStates.Visible ? "" : " " + view.Visibility.ToString().ToLowerInvariant())}".TrimEnd() + "\n");
            if (view is ListView list && list.Adapter != null)
                for (int i = 0; i < list.Adapter.Count; i++)
                    screen.Append($"{indent}  row {i}: {ItemText(list.Adapter, i, list)}\n");
            if (view is ViewGroup group && !(view is ListView) && !(view is Spinner))
                for (int i = 0; i < group.ChildCount; i++)
                    Render(group.GetChildAt(i), shown ? depth + 1 : depth, screen);
        }

        /// <summary>Destroys the activities and stops the UI loop.</summary>
        public void Stop()
        {
            if (!Running) return;
            AndroidSystem.Shutdown();
            AndroidSystem.Log = line => { };
            running = null;
        }

        public void Dispose() => Stop();
    }
}
