/*
 * Starts the application around a BLE manager: the constructor initializes the manager, enables
 * its remote console and hands its OnUpdate to Schedule, then wraps the main page in a navigation
 * page and publishes itself as instance. Lifecycle callbacks keep isActive current, load
 * setting.txt and apply the language on start, and save it on sleep. The static dialog helpers
 * read instance, so the constructor must have run before they are called.
 */
using System;
using Xamarin.Forms;
using Massage.BLE;
using Acr.UserDialogs;

namespace Massage
{
	public class App : Application, IAlarmListener
	{
		public static string Version = "0.0";

		public NewMainPage main;
		RemoteConsole rc;

		public static App instance;

		public bool isActive;

		BLEManager<MassageDevice> bleManager;

		public App (BLEManager<MassageDevice> bleManager)
		{
			// Log caching is switched on only for the duration of construction and is switched off
			// again at its end.
			Debug.cacheLog = true;
			// Device.OnPlatform picks its argument in iOS, Android, Windows Phone order, so 0
			// means iOS; ShowAlert and ShowConfirm branch on this value.
			platform = Device.OnPlatform(0, 1, 2);

			this.bleManager = bleManager;
			this.bleManager.Init ();
			rc = bleManager.CreateConsole ();
			rc.OnEnable ();
			Schedule.Start (rc.OnUpdate, null, 0.1f);

			instance = this;

			main = new NewMainPage (bleManager);

			var navi = new NavigationPage ( main) { BarBackgroundColor = Color.Transparent };
			MainPage = navi;

			main.needGoDevice = true;
			isActive = true;

			Debug.cacheLog = false;
		}


		public static IStatusBar statusBar;
		public static IAlarmManager alarmManager;

		public static void SetStatusBar(IStatusBar sb)
		{
			statusBar = sb;
		}
		public static void SetAlarmManager(IAlarmManager manager)
		{
			alarmManager = manager;
		}

		private static int platform;
		public static async void ShowAlert (string title, string message, string ok, Action onOk)
		{
			if (platform == 0)
            {
				// On iOS the alert is queued on the main thread and the method returns at once;
				// onOk runs later through the dialog's OnAction.
				Device.BeginInvokeOnMainThread (() => UserDialogs.Instance.Alert (new AlertConfig()
				{
					Title = title,
					Message = message,
					OkText = ok,
					OnAction = onOk
				}));
            }
            else
            {
				await instance.MainPage.DisplayAlert (title, message, ok);
				if (onOk != null) onOk ();
            }
		}

		public static async void ShowConfirm (string title, string message, string ok, string cancel, Action<bool> onAction)
		{
			if(platform == 0)
            {
				Device.BeginInvokeOnMainThread ( () => UserDialogs.Instance.Confirm( new ConfirmConfig
				{
					Title = title,
					Message = message,
					OkText = ok,
					CancelText = cancel,
					OnAction = onAction
				}));
            }
            else
            {
				// accept is true when the ok button is chosen and false for cancel.
				var accept = await instance.MainPage.DisplayAlert(title, message, ok, cancel);
				if (onAction != null) onAction (accept);
            }
		}

		public static void OnAction(bool c)
		{
		}
		public static void OnAction()
		{
		}

		protected override void OnStart ()
		{
			DependencyService.Get<ISaveAndLoad>().DeleteFile("output.log");

			isActive = true;

			load ();
			if (Device.OS == TargetPlatform.Android || Device.OS == TargetPlatform.iOS) {
				var localize = DependencyService.Get<ILocalize> ();

				// A stored language wins only when it is non-empty and languageChanged is set;
				// otherwise the device culture's two-letter code is used, e.g. a device set to
				// French yields fr.
				var language = (AppSettingData.setting.language.Length > 0 && AppSettingData.setting.languageChanged) ? AppSettingData.setting.language : localize.GetCurrentCultureInfo ().TwoLetterISOLanguageName;

				Resx.Resources.Culture = new System.Globalization.CultureInfo (language);
				localize.SetLocale(Resx.Resources.Culture);
			}
			ApplyLanguage ();

			Debug.Log ("OnStart==========");
		}

        protected override void OnSleep()
        {
	        isActive = false;
			save ();
			Debug.Log ("OnSleep==========");
        }

        protected override void OnResume()
        {
            isActive = true;
			Debug.Log ("OnResume==========");
		}

		public void ApplyLanguage()
		{
			Debug.Log(DependencyService.Get<ILocalize>().GetCurrentCultureInfo().TwoLetterISOLanguageName + "    " + AppSettingData.setting.language);
			main.OnLanguageChanged ();
		}

		public void save()
		{
			Debug.Log ("save ==================");
			var json = Newtonsoft.Json.JsonConvert.SerializeObject(AppSettingData.setting);
			Debug.Log(json);

			DependencyService.Get<ISaveAndLoad>().SaveText("setting.txt", json);

		}
		void load()
		{
			Debug.Log ("load ==================");
			string str = DependencyService.Get<ISaveAndLoad>().LoadText("setting.txt");
			// Replaces the static settings object with what was saved; properties absent from the
			// JSON keep their initializer defaults.
			AppSettingData.setting = Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettingData>(str);
		}

		public void OnAlarm(string alarmType, string alarmMessage)
        {
			doAlarm(alarmType, alarmMessage, false);
        }

        public void OnAlarmTapped(string alarmType, string alarmMessage)
        {
			doAlarm(alarmType, alarmMessage, true);
        }

		/// <summary>
		/// Both alarm callbacks end here and differ only in the tapped flag, which is logged with
		/// the type and message.
		/// </summary>
		void doAlarm(string alarmType, string alarmMessage, bool tapped)
        {
			Debug.Log(alarmType + "   " + alarmMessage + "   " + tapped);
        }

	}
}
