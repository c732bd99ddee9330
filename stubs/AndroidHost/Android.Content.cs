// Stand-in of the Android host: Android.Content, Android.Content.PM, Android.Content.Res and
// Android.OS, with only the members that the app calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using AndroidHost;

namespace Android.OS
{
    public class Bundle
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        /// <summary>
        /// A value of another type throws InvalidCastException here, where Android's getInt returns
        /// 0.
        /// </summary>
        public int GetInt(string key) { object v; return values.TryGetValue(key, out v) ? (int)v : 0; }
    }

    public enum BuildVersionCodes { Kitkat = 19, Lollipop = 21, M = 23 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always M (API 23) in this stub, where Android reports the device's own level.
            /// </summary>
            public static BuildVersionCodes SdkInt { get { return BuildVersionCodes.M; } }
        }
    }

    public static class SystemClock
    {
        static readonly System.Diagnostics.Stopwatch boot = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Counts from this class's first use, not from the device's boot as Android's does.
        /// </summary>
        public static long ElapsedRealtime() { return boot.ElapsedMilliseconds; }
    }
}

namespace Android.Content
{
    using Android.OS;

    public enum ActivityFlags { ClearTop = 0x4000000, NewTask = 0x10000000, SingleTop = 0x20000000 }

    public class Context
    {
        public const string AlarmService = "alarm";
        public const string ActivityService = "activity";
        public const string NotificationService = "notification";

        public string PackageName { get { return Host.PackageName; } }
        public Res.AssetManager Assets { get { return Res.AssetManager.Instance; } }
        public PM.PackageManager PackageManager { get { return PM.PackageManager.Instance; } }

        public object GetSystemService(string name) { return Host.GetSystemService(name); }
        public void StartActivity(Intent intent) { Host.StartActivity(intent); }
        public void StartService(Intent intent) { Host.StartService(intent); }
        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { Host.RegisterReceiver(this, receiver, filter); }
        public void UnregisterReceiver(BroadcastReceiver receiver) { Host.UnregisterReceiver(receiver); }
    }

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        readonly Bundle extras = new Bundle();
        internal readonly List<string> categories = new List<string>();
        internal Type Component;

        public Intent(string action) { Action = action; }
        public Intent(Context context, Type type) { Component = type; }

        public string Action { get; private set; }
        public Bundle Extras { get { return extras; } }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent AddCategory(string category) { categories.Add(category); return this; }
        /// <summary>
        /// The flags are dropped in this stub, where Android keeps them on the intent.
        /// </summary>
        public Intent AddFlags(ActivityFlags flags) { return this; }
        public Intent SetFlags(ActivityFlags flags) { return this; }
        public Intent PutExtra(string name, bool value) { extras.values[name] = value; return this; }
        public Intent PutExtra(string name, int value) { extras.values[name] = value; return this; }
        public Intent PutExtra(string name, string value) { extras.values[name] = value; return this; }

        public bool GetBooleanExtra(string name, bool defaultValue) { object v; return extras.values.TryGetValue(name, out v) ? (bool)v : defaultValue; }
        public int GetIntExtra(string name, int defaultValue) { object v; return extras.values.TryGetValue(name, out v) ? (int)v : defaultValue; }
        public string GetStringExtra(string name) { object v; return extras.values.TryGetValue(name, out v) ? (string)v : null; }

        /// <summary>Android's filterEquals: action, component and categories; extras play no part.</summary>
        internal bool FilterEquals(Intent other)
        {
            // Categories are compared in the order they were added; Android compares them as a set
            // and also compares data, type and package.
            return Action == other.Action && Component == other.Component && string.Join(",", categories) == string.Join(",", other.categories);
        }
    }

    public class IntentFilter
    {
        internal readonly string action;
        public IntentFilter(string action) { this.action = action; }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }
    [Flags] public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400 }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

    public class PackageInfo
    {
        public string VersionName { get; internal set; }
    }

    /// <summary>Reads the version from the app's AndroidManifest.xml, as the phone's installer does.</summary>
    public class PackageManager
    {
        internal static readonly PackageManager Instance = new PackageManager();

        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AndroidManifest.xml"));
            var version = doc.DocumentElement.GetAttribute("versionName", "http://schemas.android.com/apk/res/android");
            return new PackageInfo { VersionName = version };
        }
    }
}

namespace Android.Content.Res
{
    using Android.Util;

    public class Resources
    {
        public static Resources System { get; } = new Resources();
        /// <summary>
        /// Fixed at 1080 by 1920 pixels with density 3 in this stub, where Android reports the
        /// device's screen.
        /// </summary>
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 1920, Density = 3 };
    }

    /// <summary>The app's assets: the Assets folder that the build copies beside the program.</summary>
    public class AssetManager
    {
        internal static readonly AssetManager Instance = new AssetManager();

        public Stream Open(string fileName)
        {
            return File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", fileName));
        }
    }
}
