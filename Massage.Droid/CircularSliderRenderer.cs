/*
 * Custom Android renderer that draws a red circle with a 10-pixel stroke, centred in the view and
 * sized to its shorter side.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Parent = Android.Widget.RelativeLayout;
using Android.Widget;
using Java.Lang;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Massage.Droid
{
    public class CircularSliderRenderer : ViewRenderer
    {
        Paint backgroundPaint = null;
        public CircularSliderRenderer()
        {
            backgroundPaint = new Paint();
            backgroundPaint.Color = Xamarin.Forms.Color.Red.ToAndroid();
            backgroundPaint.SetStyle(Paint.Style.Stroke);
            backgroundPaint.StrokeWidth = 10;
        }

        /// <summary>
        /// The radius is half the shorter side, e.g. 200×100 gives radius 50 centred at (100, 50);
        /// Android centres the stroke on the path, so half the stroke width falls outside the view.
        /// rect is used only in the log line.
        /// </summary>
        protected override void OnDraw(Canvas canvas)
        {

            var rect = new RectF(0, 0, Width, Height);

            var radius = System.Math.Min(Width, Height) * 0.5f;

            canvas.DrawCircle(Width * 0.5f, Height * 0.5f, radius, backgroundPaint);

            Debug.Log("===============   " +rect);
        }

    }
}
