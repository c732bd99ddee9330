/*
 * Android renderer that turns raw touch events on the view into Press and Release calls on the
 * shared ImageButton element, with the handler attached only the first time the renderer gets an
 * element.
 */
using System;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Massage.ImageButton), typeof(Massage.Droid.ImageButtonRenderer))]

namespace Massage.Droid
{
  /// <summary>
  /// 修复ImageButton放置在StackLayout下的点击问题和透明扩展的问题
  /// </summary>
  public class ImageButtonRenderer : VisualElementRenderer<ImageButton>
  {
    protected override void OnElementChanged(ElementChangedEventArgs<ImageButton> e)
    {
      base.OnElementChanged(e);
      if (e.OldElement != null) return;

      Touch += (object sender, TouchEventArgs te) => {
        if (te.Event.Action == MotionEventActions.Down) {
          Element.Press();
        }

        if (te.Event.Action == MotionEventActions.Up) {
          // Touch coordinates are pixels relative to the view; dividing by display density gives
          // Forms units, e.g. 300 px at density 2 becomes 150, which is then checked against the
          // element's width and height so a release outside the button does not count as a press.
          Rectangle suspectedBounds = new Rectangle(te.Event.GetX() / Resources.DisplayMetrics.Density,
            te.Event.GetY() / Resources.DisplayMetrics.Density, 1, 1);
          Rectangle bounds = Element.Bounds;
          var press = suspectedBounds.X >= 0 && suspectedBounds.X <= bounds.Width && suspectedBounds.Y >= 0 && suspectedBounds.Y <= bounds.Height;
          Element.Release(press);
        }

        if (te.Event.Action == MotionEventActions.Cancel) {
          Element.Release(false);
        }
      };
    }
  }
}
