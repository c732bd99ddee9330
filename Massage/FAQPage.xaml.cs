/*
 * Shows three tabs in one web view: a manual and an FAQ, read as HTML from bundled files, and a
 * log, fetched over HTTP from the device itself. The page field records the open tab (0 manual, 1
 * FAQ, 2 log), so OnAppearing and OnLanguageChanged reopen the same tab, the latter after
 * relabelling. The reconnect switch shows only on the log tab; it is loaded from the settings and
 * written back when the page is popped.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Massage
{
	[XamlCompilation(XamlCompilationOptions.Compile)]	
	public partial class FAQPage : ContentPage,ILanguage
	{
		/// <summary>
		/// Defaults to 0, so the first appearance opens the manual tab.
		/// </summary>
		private int page;
		private Color activeColor = Color.FromHex ("5e8f79");
		private Color deactiveColor = Color.FromHex ("c0c0c0");

		public FAQPage ()
		{
			InitializeComponent ();
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			App.statusBar.SetStatusBar(Color.FromHex("679E84"));
			ReconnectMode.IsToggled = AppSettingData.setting.UseNewReconnectCode;

			if (page == 0) {
				GoManual (null, null);
			} else if (page == 1) {
				GoFAQ (null, null);
			} else if (page == 2) {
				GoLog (null, null);
			}
		}



		private void ReturnMainPage (object sender, EventArgs e)
		{
			// The switch value is written to the settings on leaving, whether or not the log tab
			// was opened; OnAppearing loads it from the settings, so an unopened tab keeps the
			// stored choice.
			AppSettingData.setting.UseNewReconnectCode = ReconnectMode.IsToggled;

			this.Navigation.PopAsync (true);
		}

		#region ILanguage implementation

		public void OnLanguageChanged ()
		{
			Title.Text = Resx.Resources.FAQ_Title;
			FAQ.Text = Resx.Resources.FAQ_FAQ;
			Manual.Text = Resx.Resources.FAQ_Manual;

			if (page == 0) {
				GoManual (null, null);
			} else if (page == 1) {
				GoFAQ (null, null);
			} else if (page == 2) {
				GoLog (null, null);
			}
		}

		#endregion

		private void GoFAQ (object sender, EventArgs e)
		{
			page = 1;
			this.ReconnectMode.IsVisible = false;

			// Device.OnPlatform takes its iOS, Android and Windows Phone values in that order, so
			// only iOS adds the html/ folder prefix and the third platform gets an empty name.
			string url = Device.OnPlatform (
				             "html/" + Resx.Resources.FAQ_FAQ_URL,
				             Resx.Resources.FAQ_FAQ_URL,
				             string.Empty);


			HtmlWebViewSource source = new HtmlWebViewSource ();

			// The base URL lets relative links and images inside the loaded HTML resolve.
			source.BaseUrl = DependencyService.Get<IBaseUrl> ().Get ();
			source.Html = DependencyService.Get<IFileLoader> ().Load (url);

			webview.Source = source;

			FAQ.TextColor = activeColor;
			Manual.TextColor = deactiveColor;
			Log.TextColor = deactiveColor;
		}

		private void GoManual (object sender, EventArgs e)
		{
			page = 0;
			this.ReconnectMode.IsVisible = false;

			string url = Device.OnPlatform (
				             "html/" + Resx.Resources.FAQ_Manual_URL,
				             Resx.Resources.FAQ_Manual_URL,
				             string.Empty);

			HtmlWebViewSource source = new HtmlWebViewSource ();

			source.BaseUrl = DependencyService.Get<IBaseUrl> ().Get ();
			source.Html = DependencyService.Get<IFileLoader> ().Load (url);

			webview.Source = source;

			FAQ.TextColor = deactiveColor;
			Manual.TextColor = activeColor;
			Log.TextColor = deactiveColor;
		}

		private void GoLog (object sender, EventArgs e)
		{
			page = 2;
			this.ReconnectMode.IsVisible = true;
			// Each visit to this tab resets the switch to the stored setting, because the switch
			// value is saved only in ReturnMainPage.
			this.ReconnectMode.IsToggled = AppSettingData.setting.UseNewReconnectCode;


			string url = Device.OnPlatform (
				             "http://127.0.0.1:8080",
				             "http://127.0.0.1:8080",
				             string.Empty);

			webview.Source = new UrlWebViewSource{
				Url = url
			};

			FAQ.TextColor = deactiveColor;
			Manual.TextColor = deactiveColor;
			Log.TextColor = activeColor;
		}
	}
}
