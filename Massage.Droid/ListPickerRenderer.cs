/*
 * Android renderer that converts touches on the view into drag and swipe calls on the ListPicker
 * element. The fields keep gesture state across separate touch events: the Down point and time,
 * the last seen point for drag deltas, and whether a move has already started.
 */
using System;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Massage.ListPicker), typeof(Massage.Droid.ListPickerRenderer))]

namespace Massage.Droid
{
  /// <summary>
  /// 兼容ListView中的ListPicker
  /// </summary>
  public class ListPickerRenderer : VisualElementRenderer<ListPicker>
  {
    float lastX = 0, lastY = 0;
    float startX = 0, startY = 0;
    bool move = false;
    DateTime startTime = DateTime.Now;

    protected override void OnElementChanged(ElementChangedEventArgs<ListPicker> e)
    {
      base.OnElementChanged(e);
      if (e.OldElement != null) return;

      Touch += (object sender, TouchEventArgs te) => {
        Rectangle suspectedBounds = new Rectangle(te.Event.GetX() / Resources.DisplayMetrics.Density,
          te.Event.GetY() / Resources.DisplayMetrics.Density, 1, 1);

        if (te.Event.Action == MotionEventActions.Down) {
          startX = lastX = (float)suspectedBounds.X;
          startY = lastY = (float)suspectedBounds.Y;
          startTime = DateTime.Now;
        }

        if (te.Event.Action == MotionEventActions.Move) {
          // StartDrag runs only on the first move of a gesture; move is reset on Up or Cancel.
          if (!move)
            Element.StartDrag();
          // Drag receives the change since the previous event, not since Down, so lastX and lastY
          // must be updated after each call.
          Element.Drag((float)suspectedBounds.X - lastX, (float)suspectedBounds.Y - lastY);
          lastX = (float)suspectedBounds.X;
          lastY = (float)suspectedBounds.Y;
          move = true;
        }

        if (te.Event.Action == MotionEventActions.Up) {
          move = false;
          float time = (float)(DateTime.Now.Subtract(startTime).TotalMilliseconds / 1000.0);
          // A fast flick takes priority over ending the drag: released 0.2 s after Down with Y at
          // 40 against a start of 120 gives swipe -80, beyond 60, so Swipe(up) is sent and EndDrag
          // is skipped.
          if (time < 0.35f) {
            float swipe = (float)suspectedBounds.Y - startY;
            if (Math.Abs(swipe) > 60) {
              Element.Swipe(swipe < 0 ? ListPicker.SwipeType.up : ListPicker.SwipeType.down);
              return;
            }
          }

          Element.EndDrag();
        }

        if (te.Event.Action == MotionEventActions.Cancel) {
          move = false;
          Element.EndDrag();
        }
      };
    }
  }
}
