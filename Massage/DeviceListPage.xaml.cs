/*
 * A Xamarin.Forms page that lists massage devices held by a shared BLEManager, scans for them and
 * connects or disconnects one when its item button is tapped. Appearing subscribes to the
 * manager's state changes and starts a scan. Disappearing stops any running scan and unsubscribes.
 * An empty 15-second scan, or Bluetooth staying off for 15 seconds, leads to a confirm dialog that
 * offers a rescan. The page makes itself each device's listener before connecting, so connect
 * results either fade in a success banner or offer a retry. One timeout handle is shared by scan
 * warnings, state changes and leaving the page.
 */
using Acr.UserDialogs;
using Massage.BLE;
using Massage.Resx;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Massage
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DeviceListPage : ContentPage,BLE.IBLEDeviceBaseListener,ILanguage
	{
        /// <summary>
        /// The manager's own collection is bound directly as the list's ItemsSource, so the list
        /// follows whatever the manager adds or removes.
        /// </summary>
        public ObservableCollection<MassageDevice> devices
        {
            get;
            set;
        }
        public BLEManager<MassageDevice> bleManager;
        public bool autoScan = false;
        private bool show = false;
		/// <summary>
		/// Device.OnPlatform maps the current platform to 0 for iOS, 1 for Android and 2 for
		/// WinPhone. ScanDevice only compares it against 1.
		/// </summary>
		private int platform = Device.OnPlatform<int>(
			iOS:0,
			Android:1,
			WinPhone:2
		);
        /// <summary>
        /// Handle of the pending warning, kept so it can be stopped when Bluetooth comes back or
        /// the page is left.
        /// </summary>
        private Schedule.ScheduleObject timeout;

		public DeviceListPage()
		{
            InitializeComponent();
        }

		private void ReturnMainPage(object sender,EventArgs e) {
            // Cancelling the pending warning keeps it from firing after the page has been popped.
            if (timeout != null)
            {
                Schedule.Stop(timeout);
                timeout = null;
            }
            SetScanVisible(false);
            Navigation.PopAsync(true);
        }
		public DeviceListPage(BLEManager<MassageDevice> manager) {
			InitializeComponent ();
			this.bleManager = manager;
            this.devices = bleManager.devices;
			DeviceList.ItemsSource = this.devices;
			DeviceList.OnItemButtonClick += doDeviceAction;

            DeviceList.deviceList = this;

            // Loads md.html (the path depends on the platform) into the scanning web view. Banner
            // and scanning views start hidden.
            Scanning.Source = new HtmlWebViewSource
			{
				BaseUrl = DependencyService.Get<IBaseUrl>().Get(),
				Html = DependencyService.Get<IFileLoader>().Load( Device.OnPlatform<string>(
                    iOS: "html/md.html",
                    Android: "md.html",
                    WinPhone: string.Empty))
			};
			Success.IsVisible = false;
			Result.IsVisible = false;
			Success.Opacity = 0;
			Result.Opacity = 0;
			SetScanVisible(false);
		}

		protected override void OnAppearing() {
			base.OnAppearing();
			App.statusBar.SetStatusBar(Color.FromHex("679E84"));
            show = true;
            bleManager.onStateChanged += onBLEStateChanged;
            ScanDevice();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            show = false;
            if (bleManager.isEnable && bleManager.isScanning)
            {
                bleManager.StopScanDevice();
            }
            bleManager.onStateChanged -= onBLEStateChanged;
        }

        /// <summary>
        /// Only the list refresh is sent to the main thread. When Bluetooth turns on, the pending
        /// warning is cancelled and a scan starts if none is running. When it turns off, a warning
        /// is armed for 15 seconds.
        /// </summary>
        private void onBLEStateChanged(BLEManager<MassageDevice> manager) {
            Device.BeginInvokeOnMainThread(delegate
            {
                DeviceList.updateItem();
            });
            if (manager.isEnable)
            {
                if (timeout != null)
                {
                    Schedule.Stop(timeout);
                    timeout = null;
                }
                if (!manager.isScanning)
                {
                    ScanDevice();
                }
            }
            else if (!manager.isEnable)
            {
                ShowWarningTimeout(15);
            }
        }

		private void doDeviceAction(MassageDevice d){
			if (d.IsConnected) {
				//断连
				d.Disconnect();
			} else {
				//连接
                // Only one device stays connected: every other connected device is stopped and
                // disconnected before this one connects.
                StopAndDisconnectExcept(d);
                d.SetListener(this);
                d.Connect();
			}
		}
		/// <summary>
		/// Each time the scanning view is shown, its source is rebuilt, so the web view loads
		/// md.html again.
		/// </summary>
		public void SetScanVisible(bool v){
            Device.BeginInvokeOnMainThread(delegate
			{
                Scanning.IsVisible = ScanningText.IsVisible = v;
                if (Scanning.IsVisible)
                {
                    Scanning.Source = new HtmlWebViewSource
                    {
                        BaseUrl = DependencyService.Get<IBaseUrl>().Get(),
                        Html = DependencyService.Get<IFileLoader>().Load(Device.OnPlatform<string>(
                        iOS: "html/md.html",
                        Android: "md.html",
                        WinPhone: string.Empty))
                    };
                }
			});
		}
        /// <summary>
        /// Scheduled form of ShowWarning. It hides the scanning view first and returns false, like
        /// the page's other Schedule callbacks.
        /// </summary>
        bool showWarning(object d)
        {
            SetScanVisible(false);
            ShowWarning();
            return false;
        }

        private void ShowWarning()
        {
            // The dialog is skipped while the page is hidden or the app is inactive, so warnings
            // that fire in the background are dropped.
            if(!show || !App.instance.isActive)
            {
                return;
            }
            Device.BeginInvokeOnMainThread(delegate ()
            {
                UserDialogs.Instance.Confirm(new ConfirmConfig
                {
                    Title = Resx.Resources.Device_Timeout,
                    Message = Resx.Resources.Device_Check,
                    OkText = Resx.Resources.Device_Reconnect,
                    CancelText = Resx.Resources.Device_Cancel,
                    OnAction = (c) =>
                    {
                        if (c)
                        {
                            ScanDevice();
                        }
                    }
                });
            });

        }
        /// <summary>
        /// Passed to StartScanDevice as the end-of-scan callback. The warning appears only when the
        /// scan found no devices.
        /// </summary>
        private void OnStopScanDevice()
        {
            SetScanVisible(false);
            if (devices.Count == 0)
            {
                ShowWarning();
            }
        }

		public void ScanDevice(){
            SetScanVisible(false);
            if (!bleManager.isEnable)
			{
				// With Bluetooth off, Android is asked to enable it, and the resulting state
				// change restarts the scan. On other platforms the list is cleared and the
				// animation shown, and the warning follows in 15 seconds.
				if (platform == 1)
				{
					bleManager.EnableBT();
				}else{
                    DeviceList.ClearItem();
                    SetScanVisible(true);
                    ShowWarningTimeout(15);
                }
			}
			else {
                SetScanVisible(true);
                bleManager.StartScanDevice(15, OnStopScanDevice, this.OnDeviceFound);
                // Refreshes the list items one second after the scan starts.
                Schedule.Start(updateItem, null, 1);
			}
		}
        bool updateItem(object d)
        {
            Device.BeginInvokeOnMainThread(DeviceList.updateItem);
            return false;
        }
        void ClearWarningTimeout()
        {
            if (timeout != null)
            {
                Schedule.Stop(timeout);
            }
            timeout = null;
        }
        void ShowWarningTimeout(float time)
        {
            ClearWarningTimeout();
            // Only one warning is pending at a time: any earlier one is stopped before the new one
            // is scheduled.
            timeout = Schedule.Start(showWarning, null, time);
        }
        private void OnDeviceFound(MassageDevice d)
        {
        }
		/// <summary>
		/// The banner fades in over 250 ms, and closeSuccess fades it out after 2 seconds. It stays
		/// IsVisible with opacity 0 afterwards.
		/// </summary>
		void showSuccess(bool success){
			Success.IsVisible = true;
			Result.IsVisible = true;
			Success.FadeTo (1, 250);
			Result.FadeTo (1, 250);
			Schedule.Start (closeSuccess, null, 2);
		}
		bool closeSuccess(object d){
			Success.FadeTo (0, 250);
			Result.FadeTo (0, 250);
			return false;
		}
		/// <summary>
		/// Devices are compared by reference, so only the given instance is left connected.
		/// </summary>
		void StopAndDisconnectExcept(BLEDeviceBase d){
			for (int i = 0; i < bleManager.connectDevices.Count; i++) {
				var t = bleManager.connectDevices [i];
				if (t != d) {
					t.Stop ();
					t.Disconnect ();
				}
			}
		}
		public void OnConnect(BLEDeviceBase t,BLEDeviceError error){
            // Results that arrive while the page is hidden or the app is inactive are ignored,
            // including timeouts.
            if (!show || !App.instance.isActive)
            {
                return;
            }
			if (error == BLEDeviceError.None) {
					Device.BeginInvokeOnMainThread(delegate {
						DeviceList.updateItem();
                        showSuccess(true);
                    });
			} else if(error == BLEDeviceError.TimeOut){
				// Accepting retries doDeviceAction, which connects again because the device is not
				// connected. Errors other than None and TimeOut are not shown.
				UserDialogs.Instance.Confirm(new ConfirmConfig
					{
						Title = Resx.Resources.Device_Timeout,
						Message = Resx.Resources.Device_Check,
						OkText = Resx.Resources.Device_Reconnect,
						CancelText = Resx.Resources.Device_Cancel,
						OnAction = (c) => { if (c) { doDeviceAction(t as MassageDevice); } }
					});
			}
		}
        public void OnUpdate(BLEDeviceBase t)
        {
        }
        public void OnDisconnect(BLEDeviceBase t, BLEDeviceError error)
        {
            // Even while hidden, the page skips the refresh. The list is refreshed again when the
            // page reappears and scans.
            if (!show)
            {
                return;
            }
            Device.BeginInvokeOnMainThread(delegate {
                DeviceList.updateItem();
            });
        }
		void OnScanDevice(object sender,EventArgs e){
			ScanDevice ();
		}
		/// <summary>
		/// Reapplies the localized strings to the title, scanning text and banner, then redraws the
		/// items so they pick up the new language.
		/// </summary>
		public void OnLanguageChanged()
		{
			Title.Text = Resx.Resources.Device_Title;
			ScanningText.Text = Resx.Resources.Device_ScanText;
            Result.Text = Resx.Resources.Main_ConnectSuccess;
            DeviceList.updateItem();
		}
	}
}
