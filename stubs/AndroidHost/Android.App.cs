// Stand-in of the Android host: Android.App, with only the members that the app calls. The host
// (Host.cs) drives the activities' lifecycle, runs the services and delivers the alarms.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using AndroidHost;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.LaunchMode LaunchMode { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute { }

    public enum Result { Canceled = 0, Ok = -1 }

    public class Activity : Context
    {
        readonly Views.Window window = new Views.Window();

        public Views.Window Window { get { return window; } }
        public bool IsTaskRoot { get { return Host.IsTaskRoot(this); } }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public void Finish() { Host.Finish(this); }
        /// <summary>
        /// nonRoot is ignored and the result is always true, while Android moves a non-root
        /// activity's task only when nonRoot is true and otherwise returns false.
        /// </summary>
        public bool MoveTaskToBack(bool nonRoot) { Host.MoveTaskToBack(); return true; }

        /// <summary>
        /// OnCreate always gets a null bundle here, while Android passes the saved state when it
        /// recreates an activity.
        /// </summary>
        internal void PerformCreate() { OnCreate(null); }
        internal void PerformStart() { OnStart(); }
        internal void PerformRestart() { OnRestart(); }
        internal void PerformResume() { OnResume(); }
        internal void PerformPause() { OnPause(); }
        internal void PerformStop() { OnStop(); }
        internal void PerformDestroy() { OnDestroy(); }
    }

    public abstract class Service : Context { }

    /// <summary>OnHandleIntent runs on the services' worker thread, one intent after another.</summary>
    public abstract class IntentService : Service
    {
        protected IntentService(string name) { }
        protected abstract void OnHandleIntent(Intent intent);
        internal void Handle(Intent intent) { OnHandleIntent(intent); }
    }

    public enum AlarmType { RealtimeWakeup = 0, Rtc = 1, ElapsedRealtimeWakeup = 2, ElapsedRealtime = 3 }

    [Flags]
    public enum PendingIntentFlags { OneShot = 0x40000000, NoCreate = 0x20000000, CancelCurrent = 0x10000000, UpdateCurrent = 0x8000000 }

    /// <summary>Identified, as on Android, by its kind, request code and intent filter.</summary>
    public class PendingIntent
    {
        internal bool broadcast;
        internal int requestCode;
        internal Intent intent;

        /// <summary>
        /// The flags are ignored, so NoCreate never gives null and UpdateCurrent or CancelCurrent
        /// change nothing, unlike on Android.
        /// </summary>
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent { broadcast = true, requestCode = requestCode, intent = intent };
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent { requestCode = requestCode, intent = intent };
        }

        internal bool Same(PendingIntent other)
        {
            return broadcast == other.broadcast && requestCode == other.requestCode && intent.FilterEquals(other.intent);
        }
    }

    /// <summary>Keeps the pending broadcasts and delivers each to its receiver on the main thread
    /// when SystemClock.ElapsedRealtime reaches it.</summary>
    public class AlarmManager
    {
        class Alarm { public PendingIntent pending; public long at; public long interval; }

        readonly List<Alarm> alarms = new List<Alarm>();
        System.Threading.Timer timer;

        /// <summary>
        /// The alarm type is ignored: every trigger time is read as SystemClock.ElapsedRealtime,
        /// while Android reads the Rtc types as wall-clock time.
        /// </summary>
        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation)
        {
            SetRepeating(type, triggerAtMillis, 0, operation);
        }

        public void SetRepeating(AlarmType type, long triggerAtMillis, long intervalMillis, PendingIntent operation)
        {
            lock (alarms) {
                alarms.RemoveAll(a => a.pending.Same(operation));
                alarms.Add(new Alarm { pending = operation, at = triggerAtMillis, interval = intervalMillis });
                if (timer == null) timer = new System.Threading.Timer(check, null, 100, 100);
            }
        }

        public void Cancel(PendingIntent operation)
        {
            lock (alarms) alarms.RemoveAll(a => a.pending.Same(operation));
        }

        void check(object state)
        {
            lock (alarms) {
                long now = SystemClock.ElapsedRealtime();
                foreach (var a in alarms.ToArray()) {
                    if (a.at > now) continue;
                    if (a.interval > 0) a.at += a.interval; else alarms.Remove(a);
                    var intent = a.pending.intent;
                    Looper.Post(() => Host.DeliverBroadcast(intent));
                }
            }
        }
    }

    public enum Importance { Foreground = 100, Visible = 200, Service = 300, Background = 400 }

    public class ActivityManager
    {
        public class RunningAppProcessInfo
        {
            public string ProcessName { get; internal set; }
            public Importance Importance { get; internal set; }
        }

        public IList<RunningAppProcessInfo> RunningAppProcesses
        {
            get {
                return new[] { new RunningAppProcessInfo { ProcessName = Host.PackageName, Importance = Host.InForeground ? Importance.Foreground : Importance.Background } };
            }
        }
    }

    [Flags] public enum NotificationDefaults { Sound = 1, Vibrate = 2, Lights = 4 }

    public class Notification
    {
        internal string title, text;
        public NotificationDefaults Defaults { get; set; }

        public class Builder
        {
            readonly Notification n = new Notification();
            public Builder(Context context) { }
            public Builder SetContentIntent(PendingIntent intent) { return this; }
            public Builder SetContentTitle(string title) { n.title = title; return this; }
            public Builder SetContentText(string text) { n.text = text; return this; }
            public Builder SetSmallIcon(int icon) { return this; }
            public Notification Build() { return n; }
        }
    }

    public class NotificationManager
    {
        /// <summary>
        /// The id is ignored, while on Android a later notification with the same id replaces the
        /// earlier one.
        /// </summary>
        public void Notify(int id, Notification notification)
        {
            Host.ShowNotification(notification.title + ": " + notification.text);
        }
    }
}
