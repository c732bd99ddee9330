using System;
using Xamarin.Forms;
using Massage.BLE;
using Massage.Resx;

namespace Massage {
	public partial class App : Application {
		public static App instance;
		public Language LocalisedStrings { get; set; }

		public static String ForeignId;
		public bool isActive = false;

		public App() {
			LocalisedStrings = new Language();
			Log.d(Massage.Resx.Resources.Redirect_Title);
			LocalisedStrings.PropertyChanged += (sender, e) =>
			{
				if (e.PropertyName == "LocalizedAppName")
				{
					LocalisedStrings.AppName = Massage.Resx.Resources.Redirect_Title;
				}
			};
			if (App.instance == null) {
				InitializeComponent();
				App.instance = this;
			} else {
				CloneBase(
					App.instance.Resources,
					this.Resources
				);
			}
			MainPage = new Massage.NewMainPage();//要访问非静态方法，必须要加Massage，否则MainPage指向上层命名空间
		}

		protected override void OnStart() {
			Events.Raise(new AppStart());
			Native.DoEvent("start", "1");
			isActive = true;
		}

		protected override void OnSleep() {
			Events.Raise(new AppSleep());
			Native.DoEvent("stop", "1");
			isActive = false;
		}

		protected override void OnResume() {
			Events.Raise(new AppResume());
			Native.DoEvent("resume", "1");
			isActive = true;
		}

		public static void OnAction() {
		}

		public static double getPromotationHeight() {
#if __ANDROID__
			return 24;
#else
			return GetStatusBarHeight() / DisplayHelper.getScale() / 2;
#endif
		}
	}

	public class AppStart : Event<AppStart> { }
	public class AppSleep : Event<AppSleep> { }
	public class AppResume : Event<AppResume> { }
}
