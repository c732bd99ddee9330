// Stand-in of Acr.UserDialogs' Android part and Acr.Support.Android, and of HockeyApp.Android (a
// crash-reporting service, not rebuilt): only the members that the app calls. Dialogs are shown by
// the host on the top activity; a crash prints the report that would go out.
using System;
using Android.App;
using AndroidHost;

namespace Acr.UserDialogs
{
    public class UserDialogsImpl : IUserDialogs
    {
        readonly Func<Activity> getTopActivity;
        public UserDialogsImpl(Func<Activity> getTopActivity) { this.getTopActivity = getTopActivity; }

        public virtual IDisposable Alert(AlertConfig config)
        {
            return Host.ShowDialog(getTopActivity(), config.Title, config.Message, config.OkText, null, ok => { if (config.OnAction != null) config.OnAction(); });
        }

        public virtual IDisposable Confirm(ConfirmConfig config)
        {
            return Host.ShowDialog(getTopActivity(), config.Title, config.Message, config.OkText, config.CancelText, ok => { if (config.OnAction != null) config.OnAction(ok); });
        }
    }
}

namespace Acr.Support.Android
{
    public static class ActivityLifecycleCallbacks
    {
        public static void Register(Activity activity) { }
        public static Activity CurrentTopActivity { get { return Host.TopActivity; } }
    }
}

namespace HockeyApp.Android
{
    public abstract class CrashManagerListener
    {
        public virtual string Description { get { return null; } }
        public virtual bool ShouldAutoUploadCrashes() { return false; }
    }

    public static class CrashManager
    {
        static CrashManagerListener listener;

        public static void Register(global::Android.Content.Context context, string appIdentifier, CrashManagerListener crashListener)
        {
            listener = crashListener;
        }

        /// <summary>An unhandled exception: prints the report that the service would receive.</summary>
        internal static void Report(Exception e)
        {
            if (e is System.Threading.ThreadAbortException) return;
            Host.Crashes.Add(e);
            Console.WriteLine("[crash report] " + e);
            if (listener != null) Console.WriteLine("[crash report] description:\n" + listener.Description);
        }
    }
}
