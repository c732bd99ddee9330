// Stand-in of the Android host: the activity task, services, broadcasts, dialogs, notifications,
// and what a user does to the phone (the launcher's commands).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    public static class Host
    {
        public const string PackageName = "massage.droid";

        static readonly List<Activity> task = new List<Activity>();
        static readonly List<Tuple<Context, BroadcastReceiver, IntentFilter>> receivers = new List<Tuple<Context, BroadcastReceiver, IntentFilter>>();
        static readonly BlockingCollection<Action> serviceWork = new BlockingCollection<Action>();
        static readonly Dictionary<string, object> systemServices = new Dictionary<string, object> {
            { Context.AlarmService, new AlarmManager() },
            { Context.ActivityService, new ActivityManager() },
            { Context.NotificationService, new NotificationManager() },
        };

        public static readonly List<Exception> Crashes = new List<Exception>();
        public static readonly List<Dialog> Dialogs = new List<Dialog>();
        public static readonly List<string> Notifications = new List<string>();
        public static Android.Graphics.Color StatusBarColor { get; internal set; }
        public static bool InForeground { get; private set; }
        public static Activity TopActivity { get { lock (task) return task.LastOrDefault(); } }

        public class Dialog : IDisposable
        {
            public string Title, Message, Ok, Cancel;
            internal Action<bool> result;
            public void Dispose() { lock (Dialogs) Dialogs.Remove(this); }
            public override string ToString()
            {
                return (string.IsNullOrEmpty(Title) ? "" : Title + ": ") + "\"" + Message + "\" [" + Ok + "]" + (Cancel == null ? "" : " [" + Cancel + "]");
            }
        }

        /// <summary>Starts the app as the phone's launcher does: the activity marked MainLauncher.</summary>
        public static void Launch(Assembly app)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) => HockeyApp.Android.CrashManager.Report((Exception)e.ExceptionObject);
            new Thread(() => { foreach (var work in serviceWork.GetConsumingEnumerable()) try { work(); } catch (Exception e) { HockeyApp.Android.CrashManager.Report(e); } }) { IsBackground = true, Name = "services" }.Start();
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || certificate.GetRawCertData().SequenceEqual(installedCertificate());
            System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            Looper.Start();
            var launcher = app.GetTypes().First(t => t.GetCustomAttributes<ActivityAttribute>().Any(a => a.MainLauncher));
            StartActivity(new Intent(null, launcher));
        }

        /// <summary>The SMTP stand-in's certificate (stubs/smtp/cert.pem), installed on this phone as a user would.</summary>
        static byte[] installedCertificate()
        {
            for (var dir = new System.IO.DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent) {
                var pem = System.IO.Path.Combine(dir.FullName, "stubs", "smtp", "cert.pem");
                if (!System.IO.File.Exists(pem)) continue;
                var text = System.IO.File.ReadAllText(pem);
                int a = text.IndexOf("-----\n") + 6, b = text.IndexOf("-----END");
                return Convert.FromBase64String(text.Substring(a, b - a));
            }
            return new byte[0];
        }

        internal static void StartActivity(Intent intent)
        {
            if (intent.Action == BluetoothAdapter.ActionRequestEnable) {
                ShowDialog(TopActivity, null, "An app wants to turn on Bluetooth", "Allow", "Deny", ok => { if (ok) BluetoothAdapter.DefaultAdapter.Switch(true); });
                return;
            }
            // Each intent adds a new instance on top of the task, whatever its flags, and this
            // method does not pause or stop the activity below, as Android does when a full-screen
            // activity covers it.
            Looper.Post(() => {
                var activity = (Activity)Activator.CreateInstance(intent.Component);
                lock (task) task.Add(activity);
                InForeground = true;
                Console.WriteLine("[system] " + intent.Component.Name + " started");
                activity.PerformCreate();
                activity.PerformStart();
                activity.PerformResume();
            });
        }

        internal static bool IsTaskRoot(Activity activity) { lock (task) return task.IndexOf(activity) == 0; }

        internal static void Finish(Activity activity)
        {
            // This method calls nothing on the activity that becomes top, where Android brings it
            // back through onRestart, onStart and onResume.
            Looper.Post(() => {
                lock (task) if (!task.Remove(activity)) return;
                activity.PerformPause();
                activity.PerformStop();
                activity.PerformDestroy();
                if (TopActivity == null) InForeground = false;
            });
        }

        internal static void MoveTaskToBack()
        {
            Looper.Post(() => {
                if (!InForeground) return;
                InForeground = false;
                Console.WriteLine("[system] app in the background");
                TopActivity.PerformPause();
                TopActivity.PerformStop();
            });
        }

        static void bringToFront()
        {
            Looper.Post(() => {
                if (InForeground || TopActivity == null) return;
                InForeground = true;
                Console.WriteLine("[system] app in the foreground");
                TopActivity.PerformRestart();
                TopActivity.PerformStart();
                TopActivity.PerformResume();
            });
        }

        internal static void StartService(Intent intent)
        {
            // A new service object per intent, with all services sharing the one services thread;
            // Android keeps one IntentService instance while work remains and gives each service
            // its own worker thread.
            serviceWork.Add(() => ((IntentService)Activator.CreateInstance(intent.Component)).Handle(intent));
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary, where Android's
        /// getSystemService returns null.
        /// </summary>
        internal static object GetSystemService(string name) { return systemServices[name]; }

        internal static void RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers) receivers.Add(Tuple.Create(context, receiver, filter));
        }

        internal static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers) receivers.RemoveAll(r => r.Item2 == receiver);
        }

        /// <summary>On the main thread: to the intent's receiver class, or to each registered receiver whose filter takes it.</summary>
        internal static void DeliverBroadcast(Intent intent)
        {
            if (intent.Component != null) {
                ((BroadcastReceiver)Activator.CreateInstance(intent.Component)).OnReceive(new Context(), intent);
                return;
            }
            Tuple<Context, BroadcastReceiver, IntentFilter>[] targets;
            // Only the action string is matched, where Android's IntentFilter also checks
            // categories and data.
            lock (receivers) targets = receivers.Where(r => r.Item3.action == intent.Action).ToArray();
            foreach (var r in targets) r.Item2.OnReceive(r.Item1, intent);
        }

        internal static void ShowNotification(string text)
        {
            lock (Notifications) Notifications.Add(text);
            Console.WriteLine("[notification] " + text);
        }

        internal static IDisposable ShowDialog(Activity activity, string title, string message, string ok, string cancel, Action<bool> result)
        {
            var dialog = new Dialog { Title = title, Message = message, Ok = ok, Cancel = cancel, result = result };
            lock (Dialogs) Dialogs.Add(dialog);
            Console.WriteLine("[dialog] " + dialog);
            return dialog;
        }

        /// <summary>A button of the open dialog, its action run on the main thread.</summary>
        static void answer(bool ok)
        {
            Dialog dialog;
            lock (Dialogs) {
                dialog = Dialogs.LastOrDefault();
                if (dialog == null) throw new InvalidOperationException("no dialog is open");
                Dialogs.Remove(dialog);
            }
            Looper.Post(() => dialog.result(ok && dialog.Ok != null));
        }

        /// <summary>One of the launcher's commands: what a user does to the phone.</summary>
        public static void Execute(string line)
        {
            var words = split(line);
            if (words.Count == 0 || words[0].StartsWith("#")) return;
            Looper.Invoke(Platform.Relayout);
            switch (words[0]) {
            case "screen": Looper.Invoke(() => Console.Write(Platform.Screen())); break;
            case "tap": Looper.Invoke(() => tap(find(words[1]))); break;
            case "drag": drag(words[1], double.Parse(words[2]), double.Parse(words[3]), 10, 60); break;
            case "swipe": drag(words[1], 0, words[2] == "up" ? -120 : 120, 2, 20); break;
            case "type": Looper.Invoke(() => ((InputView)find(words[1])).Text = string.Join(" ", words.Skip(2))); break;
            case "toggle": Looper.Invoke(() => { var s = (Switch)find(words[1]); s.IsToggled = !s.IsToggled; }); break;
            case "ok": answer(true); break;
            case "cancel": answer(false); break;
            case "back": Looper.Invoke(back); break;
            case "home": MoveTaskToBack(); break;
            case "open": bringToFront(); break;
            case "bt": BluetoothAdapter.DefaultAdapter.Switch(words[1] == "on"); break;
            case "pad": SimulatedPad.Get(int.Parse(words[1])).Do(words[2]); break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture))); break;
            default: throw new ArgumentException("unknown command: " + words[0]);
            }
            // A user's next touch comes after the screen has answered this one.
            if (new[] { "tap", "drag", "swipe", "ok", "cancel", "back" }.Contains(words[0])) Thread.Sleep(300);
        }

        static List<string> split(string line)
        {
            var words = new List<string>();
            var m = System.Text.RegularExpressions.Regex.Matches(line.Trim(), "\"([^\"]*)\"|(\\S+)");
            foreach (System.Text.RegularExpressions.Match w in m) words.Add(w.Groups[1].Success ? "\"" + w.Groups[1].Value + "\"" : w.Value);
            return words;
        }

        /// <summary>The element of the top page with that x:Name, or the first visible one showing
        /// that text or, unquoted, that picture.</summary>
        static VisualElement find(string key)
        {
            var page = Platform.CurrentPage;
            bool quoted = key.StartsWith("\"");
            var text = quoted ? key.Trim('"') : key;
            var names = Platform.Names(page);
            var visible = Platform.Visible(page).ToList();
            var shown = quoted ? null : visible.FirstOrDefault(v => names.ContainsKey(v) && names[v] == key);
            shown = shown ?? visible.FirstOrDefault(v => Platform.TextOf(v) == text || (!quoted && Platform.ImageOf(v) == text));
            if (shown == null) throw new ArgumentException("nothing on the screen is called " + key);
            return shown;
        }

        /// <summary>A finger's event on the view, at a point in Forms units, as Android gives it in pixels.</summary>
        static void touch(Android.Views.View view, MotionEventActions action, double x, double y)
        {
            float density = Android.Content.Res.Resources.System.DisplayMetrics.Density;
            view.DispatchTouchEvent(new MotionEvent(action, (float)(x * density), (float)(y * density)));
        }

        static Android.Views.View touchable(Element e)
        {
            var view = Platform.RendererOf(e) as Android.Views.View;
            return view != null && view.HasTouchHandlers ? view : null;
        }

        /// <summary>A finger down and up on the element, delivered as Android would.</summary>
        static void tap(VisualElement element)
        {
            for (Element e = element; e != null; e = e.Parent) {
                var view = touchable(e);
                var visual = e as VisualElement;
                if (view != null) {
                    touch(view, MotionEventActions.Down, visual.Width / 2, visual.Height / 2);
                    touch(view, MotionEventActions.Up, visual.Width / 2, visual.Height / 2);
                    return;
                }
                if (e is Xamarin.Forms.Button) { ((Xamarin.Forms.Button)e).SendClicked(); return; }
                var tapper = (e as Xamarin.Forms.View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tapper != null) { tapper.SendTapped((Xamarin.Forms.View)e); return; }
            }
            throw new ArgumentException("nothing to tap there");
        }

        /// <summary>A pan on an element with a PanGestureRecognizer, or a finger moved on its renderer, in steps.</summary>
        static void drag(string key, double dx, double dy, int steps, int stepMs)
        {
            VisualElement element = null;
            Looper.Invoke(() => element = find(key));
            Android.Views.View view = null;
            PanGestureRecognizer pan = null;
            for (Element e = element; e != null && view == null && pan == null; e = e.Parent) {
                view = touchable(e);
                pan = (e as Xamarin.Forms.View)?.GestureRecognizers.OfType<PanGestureRecognizer>().FirstOrDefault();
                element = (VisualElement)e;
            }
            if (view == null && pan == null) throw new ArgumentException("nothing to drag there");
            double x0 = element.Width / 2, y0 = element.Height / 2;
            Looper.Invoke(() => { if (view != null) touch(view, MotionEventActions.Down, x0, y0); else pan.SendPanStarted(element, 1); });
            for (int i = 1; i <= steps; i++) {
                Thread.Sleep(stepMs);
                double tx = dx * i / steps, ty = dy * i / steps;
                Looper.Invoke(() => { if (view != null) touch(view, MotionEventActions.Move, x0 + tx, y0 + ty); else pan.SendPan(element, tx, ty, 1); });
            }
            Looper.Invoke(() => { if (view != null) touch(view, MotionEventActions.Up, x0 + dx, y0 + dy); else pan.SendPanCompleted(element, 1); });
        }

        /// <summary>The hardware back key: closes a dialog, else goes to the page; unhandled, it finishes the activity.</summary>
        static void back()
        {
            lock (Dialogs) if (Dialogs.Count > 0) { answer(false); return; }
            if (!Platform.Application.MainPage.SendBackButtonPressed() && TopActivity != null) TopActivity.Finish();
        }
    }
}
