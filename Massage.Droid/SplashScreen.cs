/*
 * Portrait launcher activity that starts MainActivity when it is the root of its task and then
 * finishes; the static instance lets other code close it later through Close.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Massage.Droid
{
  // 启动页不强制横向显示
  [Activity(Label = "脉萌按摩机器人", Icon = "@drawable/icon", LaunchMode = LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, MainLauncher = true, Theme = "@style/Theme.Splash")]
  public class SplashScreen : Activity
  {
    public static SplashScreen instance;

    public SplashScreen() {
    }

    protected override void OnCreate(Bundle bundle)
    {
      instance = this;

      base.OnCreate(bundle);

      if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop) {
      } else if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat) {
      }

      // When this activity is not the task root, the app's task already exists, so finishing
      // brings that task back instead of starting another MainActivity.
      if (IsTaskRoot)
        LoadMain();
      else
        Finish();
    }

    private void LoadMain()
    {
      var intent = new Intent(this, typeof(MainActivity));
      intent.AddFlags(ActivityFlags.ClearTop);
      StartActivity(intent);
      Finish();
    }

    public void Close()
    {
      instance = null;
      Xamarin.Forms.Device.BeginInvokeOnMainThread(() => Finish());
    }
  }
}
