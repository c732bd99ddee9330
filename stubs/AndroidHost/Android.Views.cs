// Stand-in of the Android host: Android.Views, Widget, Webkit, Graphics, Runtime and Java.*, with
// only the members that the app calls.
using System;
using AndroidHost;

namespace Android.Views
{
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

    /// <summary>A touch, in pixels relative to the view.</summary>
    public class MotionEvent
    {
        readonly float x, y;
        public MotionEvent(MotionEventActions action, float x, float y) { Action = action; this.x = x; this.y = y; }
        public MotionEventActions Action { get; private set; }
        public float GetX() { return x; }
        public float GetY() { return y; }
    }

    public class Window
    {
        public void SetStatusBarColor(Graphics.Color color) { Host.StatusBarColor = color; }
    }

    public class View
    {
        public interface IOnTouchListener { }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; private set; }
        }

        public event EventHandler<TouchEventArgs> Touch;

        public Content.Res.Resources Resources { get { return Content.Res.Resources.System; } }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public bool HorizontalScrollBarEnabled { get; set; }
        public bool VerticalScrollBarEnabled { get; set; }
        public bool HorizontalFadingEdgeEnabled { get; set; }
        public bool VerticalFadingEdgeEnabled { get; set; }
        /// <summary>
        /// Does nothing in this stub, where Android sets the view's background.
        /// </summary>
        public void SetBackgroundColor(Graphics.Color color) { }

        internal bool HasTouchHandlers { get { return Touch != null; } }

        public bool DispatchTouchEvent(MotionEvent e)
        {
            var handler = Touch;
            if (handler == null) return false;
            var args = new TouchEventArgs(true, e);
            handler(this, args);
            return args.Handled;
        }

        protected virtual void OnDraw(Graphics.Canvas canvas) { }
    }

    public class ViewGroup : View { }
}

namespace Android.Widget
{
    public class TextView : Views.View
    {
        public void SetAllCaps(bool allCaps) { }
    }

    public class Button : TextView { }
    public class SeekBar : Views.View { }
    public class RelativeLayout : Views.ViewGroup { }
}

namespace Android.Webkit
{
    /// <summary>Keeps what it was given to show (an address, or HTML with its base) and the last
    /// script that it ran.</summary>
    public class WebView : Views.View
    {
        public string Url { get; private set; }
        public string Html { get; private set; }
        public string LastScript { get; private set; }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) { Url = baseUrl; Html = data; }
        public void LoadUrl(string url) { Url = url; Html = null; }
        /// <summary>
        /// Only records the script and never calls the callback in this stub, where Android runs it
        /// in the page and passes its result back.
        /// </summary>
        public void EvaluateJavascript(string script, object resultCallback) { LastScript = script; }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public byte R, G, B, A;
        public static Color Transparent { get { return new Color(0, 0, 0, 0); } }
        public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}", R, G, B); }
    }

    public class Paint
    {
        public class Style
        {
            public static readonly Style Stroke = new Style();
        }

        public Color Color { get; set; }
        public float StrokeWidth { get; set; }
        /// <summary>
        /// The style is ignored here, where Android's paint keeps it.
        /// </summary>
        public void SetStyle(Style style) { }
    }

    public class RectF
    {
        readonly float left, top, right, bottom;
        public RectF(float left, float top, float right, float bottom) { this.left = left; this.top = top; this.right = right; this.bottom = bottom; }
        public override string ToString() { return "RectF(" + left + ", " + top + ", " + right + ", " + bottom + ")"; }
    }

    public class Canvas
    {
        /// <summary>
        /// Draws nothing in this stub, unlike Android's canvas.
        /// </summary>
        public void DrawCircle(float cx, float cy, float radius, Paint paint) { }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable { }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public int WidthPixels { get; internal set; }
        public int HeightPixels { get; internal set; }
        public float Density { get; internal set; }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionBluetoothSettings = "android.settings.BLUETOOTH_SETTINGS";
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) { Path = path; }
        public string Path { get; private set; }
    }
}

namespace Java.Lang
{
    public class Integer
    {
        readonly int value;
        public Integer(int value) { this.value = value; }
        public int IntValue() { return value; }
    }
}

namespace Java.Util
{
    public class UUID
    {
        readonly string value;
        UUID(string value) { this.value = value.ToLowerInvariant(); }
        /// <summary>
        /// No format check in this stub, where Java's fromString throws IllegalArgumentException on
        /// a malformed name.
        /// </summary>
        public static UUID FromString(string name) { return new UUID(name); }
        public override string ToString() { return value; }
        internal bool Matches(UUID other) { return other != null && other.value == value; }
    }
}

namespace Java.Util
{
    /// <summary>The device's locale: the machine's LANG, as "zh_CN", or "en_US" where none is set.</summary>
    public class Locale
    {
        readonly string name;
        Locale(string name) { this.name = name; }

        public static Locale Default
        {
            get {
                var lang = (Environment.GetEnvironmentVariable("LANG") ?? "").Split('.')[0];
                return new Locale(lang.Length >= 2 && lang != "C" && lang != "POSIX" ? lang : "en_US");
            }
        }

        public override string ToString() { return name; }
    }
}
