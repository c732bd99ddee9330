/*
 * Platform effect whose attach step casts the native control to SeekBar, which throws if the
 * control is of another type; detaching does nothing.
 */
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Content.Res;
using Xamarin.Forms.Platform.Android.FastRenderers;
using Massage.Droid;
using Math = System.Math;

namespace Massage.Droid
{
    public class RedSliderEffect : PlatformEffect
    {
        public RedSliderEffect()
        {
        }

        protected override void OnAttached()
        {
            var thumb = (SeekBar)Control;

        }

        protected override void OnDetached()
        {
        }

    }
}
