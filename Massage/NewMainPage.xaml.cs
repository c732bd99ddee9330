/*
 * Main screen of the massage app: it ties BLE manager events to the UI, recovers lost device
 * connections, and navigates to the sub-pages it creates once and reuses. The manager constructor
 * subscribes to state, connect and disconnect events, and OnAppearing does the first-time setup.
 * An unexpected disconnect takes one of two paths: an immediate Connect retried through
 * OnBLEConnect while an Android screen is off, or a 30-second poll of doReconnect driven by
 * Schedule with on-screen feedback. Both paths share isWorking, isReconnecting, currReconnect and
 * isShow.
 */
using Acr.UserDialogs;
using Massage.BLE;
using Massage.Resx;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Massage.BLE.MassageDevice;
using static Massage.Schedule;

namespace Massage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewMainPage : ContentPage, MassageListener, ILanguage
    {
        /// <summary>
        /// Assigned only by the constructor that takes a manager; the parameterless constructor
        /// leaves it null.
        /// </summary>
        private BLEManager<MassageDevice> manager;
        /// <summary>
        /// When onBackButtonPressed is set, its return value replaces the default back handling in
        /// OnBackButtonPressed.
        /// </summary>
        public delegate bool OnBackButtonPressedCallback();
        public OnBackButtonPressedCallback onBackButtonPressed;

        /// <summary>
        /// Both arrays are filled in the constructor with the ten Dot images (white) and the ten
        /// Dotw images (red), using the same index in each.
        /// </summary>
        Image[] white = new Image[10];
        Image[] red = new Image[10];

        /// <summary>
        /// Makes the SetMode(null, null) call in OnAppearing run only on the first appearance.
        /// </summary>
        private bool init = true;

        /// <summary>
        /// Cleared by the delayed callback in OnAppearing after it opens the device list;
        /// onBLEManagerChanged also reads it to decide how the Bluetooth prompt is shown.
        /// </summary>
        public bool needGoDevice = false;//启动后是否自动打开设备扫描窗口
        /// <summary>
        /// These two are set only by the Android screen-off path in OnBLEDisconnect; OnBLEConnect
        /// acts only while both are set.
        /// </summary>
        private bool isReconnecting = false;
        private ReconnectDeviceInfo currReconnect = null;
        /// <summary>
        /// Keeps the reconnect-timeout dialog from being shown more than once at a time; the
        /// dialog's action resets it.
        /// </summary>
        private bool isShow = false;
        /// <summary>
        /// Static, so its value outlives this page. It starts from manager.isEnable on Android and
        /// false elsewhere, and becomes true once the manager reports Bluetooth enabled.
        /// </summary>
        public static bool BLEalreadyActive = false;
        public static NewMainPage instance;

        /// <summary>
        /// Device.OnPlatform takes iOS, Android and Windows Phone values in that order, so iOS gets
        /// an "html/" prefix, Android the bare file name, and the third platform an empty path.
        /// </summary>
        private string[] htmls = new string[]{
            Xamarin.Forms.Device.OnPlatform("html/auto.html", "auto.html", string.Empty),
            Xamarin.Forms.Device.OnPlatform("html/kr.html", "kr.html", string.Empty),
            Xamarin.Forms.Device.OnPlatform("html/ch.html", "ch.html", string.Empty),
            Xamarin.Forms.Device.OnPlatform("html/jp.html", "jp.html", string.Empty),
            Xamarin.Forms.Device.OnPlatform("html/tai.html", "tai.html", string.Empty),
            Xamarin.Forms.Device.OnPlatform("html/fr.html", "fr.html", string.Empty),
            Xamarin.Forms.Device.OnPlatform("html/us.html", "us.html", string.Empty)
        };
        /// <summary>
        /// Runs parallel to htmls; a null entry means that page has not been loaded yet.
        /// OnAppearing fills only entry 0.
        /// </summary>
        private HtmlWebViewSource[] htmlSrc = new HtmlWebViewSource[] { null, null, null, null, null, null, null };

        private DeviceListPage deviceList;
        private FAQPage faq;
        private AboutPage about;
        private LanguageSetting lang;
        private Feedback feedback;
        private ImageButton lastModeButton;
        private Schedule.ScheduleObject working;
        private Schedule.ScheduleObject tick;
        public bool isWorking;

        private int workMode = 0;
        private int workLevel = 0;

        /// <summary>
        /// 900 equals 15 × 60, which matches the picker item 15 that OnAppearing selects.
        /// </summary>
        public float workTime = 900f;
        private float sx;
        private DateTime endTime = DateTime.Now;

        /// <summary>
        /// Holds 0 on iOS, 1 on Android and 2 on Windows Phone; the reconnect code branches on it.
        /// </summary>
        private int platform = Xamarin.Forms.Device.OnPlatform(0, 1, 2);

        /// <summary>
        /// Builds only the XAML and the static instance, with no manager subscriptions and no
        /// sub-pages.
        /// </summary>
        public NewMainPage()
        {
            InitializeComponent();
            instance = this;
        }

        public NewMainPage(BLEManager<MassageDevice> manager)
        {
            InitializeComponent();

            instance = this;

            this.manager = manager;
            // These subscriptions drive the whole reconnect flow.
            manager.onStateChanged += onBLEManagerChanged;
            manager.onDeviceDisconnect += OnBLEDisconnect;
            manager.onDeviceConnect += OnBLEConnect;

            {
                IDisplaySettings ds = DependencyService.Get<IDisplaySettings>(); 
                // Compares width/height with 2/3 within 0.0001. For example, 1000/1500 gives
                // 0.66667, which keeps the iPad layout. Any other ratio moves Controls into
                // iPhoneParent and hides and disables the iPad container.
                float r = ((float)ds.GetWidth()) / ds.GetHeight();
                Debug.Log(ds.GetWidth() + "/" + ds.GetHeight() + "   " + r);
                if (Math.Abs(r - (2f/3)) < 0.0001)
                {
                    //2比3是ipad
                }
                else {
                    iPhoneParent.Content = Controls;
                    iPadParent.IsVisible = false;
                    iPadParent.IsEnabled = false;
                }
            }

            // The mask is visible and enabled only on Android.
            AndroidInputMask.IsEnabled = AndroidInputMask.IsVisible = Xamarin.Forms.Device.OnPlatform(false, true, false);

            white[0] = Dot0;
            white[1] = Dot1;
            white[2] = Dot2;
            white[3] = Dot3;
            white[4] = Dot4;
            white[5] = Dot5;
            white[6] = Dot6;
            white[7] = Dot7;
            white[8] = Dot8;
            white[9] = Dot9;

            red[0] = Dot0w;
            red[1] = Dot1w;
            red[2] = Dot2w;
            red[3] = Dot3w;
            red[4] = Dot4w;
            red[5] = Dot5w;
            red[6] = Dot6w;
            red[7] = Dot7w;
            red[8] = Dot8w;
            red[9] = Dot9w;
            
            MintuePicker.onItemChanged += OnTimeChanged;
            MintuePicker.onItemDragStart += OnTimeDragStart;
            // These overlays start hidden; reconnectDevice, showResult and doReconnect toggle them
            // later.
            ReconnectSuccess.IsVisible = false;
            ReconnectResult.IsVisible = false;
            SendActivity.IsVisible = false;
            BLEalreadyActive = Xamarin.Forms.Device.OnPlatform(false, manager.isEnable, false);

            // Each sub-page is created once here and the same instance is pushed every time it is
            // opened.
            deviceList = new DeviceListPage(manager);
            faq = new FAQPage();
            about = new AboutPage();
            lang = new LanguageSetting();
            feedback = new Feedback();
        }

        protected override bool OnBackButtonPressed()
        {
            if(onBackButtonPressed != null)
                return onBackButtonPressed();
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Runs on every appearance, including when the user returns from a sub-page, so everything
        /// below except the guarded blocks repeats each time.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if(init)
            {
                SetMode(null, null);
                init = false;
            }
            

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasNavigationBar(deviceList, false);
            NavigationPage.SetHasNavigationBar(faq, false);
            NavigationPage.SetHasNavigationBar(feedback, false);
            NavigationPage.SetHasNavigationBar(lang, false);
            NavigationPage.SetHasNavigationBar(about, false);

            // The guard loads the web page once and subscribes doPlayAni to Navigated only once.
            if (htmlSrc[0] == null)
            {
                htmlSrc[0] = new HtmlWebViewSource();
                htmlSrc[0].BaseUrl = DependencyService.Get<IBaseUrl>().Get();
                htmlSrc[0].Html = DependencyService.Get<IFileLoader>().Load(htmls[0]);
                webView.Source = htmlSrc[0];
                webView.Navigated += doPlayAni;
            }

            RightInner.TranslationX = -RightInner.Bounds.Width;

            // The time picker is reset to 15 and the parameters and time text are refreshed on
            // every appearance.
            MintuePicker.SelectItem(15);
            updateDeviceParam();
            updateTimeText();

            // The status bar colour and the automatic opening of the device list happen only when
            // this page is the sole page on the navigation stack.
            if(Navigation.NavigationStack.Count > 1)
                return;

            App.statusBar.SetStatusBar(Color.FromHex("E9516C"));

            if(needGoDevice)
            {
                // A one-shot delayed callback: it returns false so Schedule does not repeat it. It
                // sets autoScan on the device list before pushing it and clears needGoDevice so
                // later appearances skip this step.
                Schedule.Start(delegate (object data)
                {
                    deviceList.autoScan = true;
                    GoDevice(null, null);
                    needGoDevice = false;
                    return false;
                }, null, 1.5f);
            }
        }

        /// <summary>
        /// Passes the language change to the five sub-pages, then reloads every label on this page
        /// from the resources. A label added to the page has to be added here as well.
        /// </summary>
        public void OnLanguageChanged()
        {
            deviceList.OnLanguageChanged();
            faq.OnLanguageChanged();
            about.OnLanguageChanged();
            lang.OnLanguageChanged();
            feedback.OnLanguageChanged();

            Device.Text = Resx.Resources.Main_Connect;
            FAQ.Text = Resx.Resources.Main_FAQ;
            Feedback.Text = Resx.Resources.Main_Feedback;
            About.Text = Resx.Resources.Main_About;
            Lang.Text = Resx.Resources.Main_Language;
            ModeButton.Text = Resx.Resources.Main_Mode;
            TimeText.Text = Resx.Resources.Main_Time;
            LevelText.Text = Resx.Resources.Main_Level;
            mode0.Text = Resx.Resources.Main_Mode0;
            mode1.Text = Resx.Resources.Main_Mode1;
            mode2.Text = Resx.Resources.Main_Mode2;
            mode3.Text = Resx.Resources.Main_Mode3;
            mode4.Text = Resx.Resources.Main_Mode4;
            mode5.Text = Resx.Resources.Main_Mode5;
            mode6.Text = Resx.Resources.Main_Mode6;
            ReconnectResult.Text = Resx.Resources.Main_ConnectSuccess;
        }

        /// <summary>
        /// Acts only on the screen-off reconnect that OnBLEDisconnect starts; the polling path
        /// never sets isReconnecting, so this handler ignores it. On error, each failed Connect
        /// leads back here until the 60-second endTime passes, and then the reconnect is dropped
        /// with no prompt. On success, the session restarts if it was running, and the state is
        /// cleared.
        /// </summary>
        private void OnBLEConnect(BLE.BLEManager<MassageDevice> manager, BLEDeviceBase device, BLEDeviceError err)
        {
            if (err != BLEDeviceError.None)
            {
                if (AppSettingData.setting.UseNewReconnectCode && isReconnecting && currReconnect != null)
                {
                    if (DateTime.Now > currReconnect.endTime)
                    {
                        Debug.Log("reconnect fail, time out, stop reconnect, because can not tip when screen lock.\n" + device);
                        isReconnecting = false;
                        currReconnect = null;
                    } else {
                        Debug.Log("reconnect fail on screen lock, try again" + device);
                        device.Connect();//锁屏时的重连
                    }
                }
            }else{
                if(AppSettingData.setting.UseNewReconnectCode && isReconnecting && currReconnect != null)
                {
                    Debug.Log("reconnect success   on screen lock" + device);

                    if (currReconnect.resumeWorkingAfterConnect)
                        StartMassage();
                    

                    isReconnecting = false;
                    currReconnect = null;
                }
            }  
        }

       

        /// <summary>
        /// Only the Lost status counts as an unexpected drop and starts a reconnect; any other
        /// disconnect just stops the session.
        /// </summary>
        private void OnBLEDisconnect(BLE.BLEManager<MassageDevice> manager, BLEDeviceBase device, BLEDeviceError err)
        {
            if(device.Status == BLEDeviceState.Lost)//意外断开
            {
                Debug.Log("ble device lost platform="+ platform + " isActive=" + App.instance.isActive);
                //被动时断开，以Android下屏幕关闭为例
                if (AppSettingData.setting.UseNewReconnectCode && platform == 1 && !App.instance.isActive)//Android下屏幕未激活时直接重连
                {
                    // isReconnecting and currReconnect must be set before Connect so that the
                    // resulting OnBLEConnect callback finds them.
                    isReconnecting = true;
                    currReconnect = new ReconnectDeviceInfo()
                    {
                        device = device,
                        resumeWorkingAfterConnect = isWorking,
                        endTime = DateTime.Now.Add(TimeSpan.FromSeconds(60))//锁屏情况下默认断开后重连1分钟
                    };
                    device.Connect();
                }else{
                    // Any other case, such as an active app, iOS, or the setting turned off, uses
                    // the polling reconnect with its UI.
                    reconnectDevice(device, isWorking);
                }
            }

            // Runs after the reconnect has been set up. Both reconnect branches read isWorking
            // before this call, so the resume flag reflects whether a session was running before
            // the stop.
            StopMassage();
        }

        /// <summary>
        /// Builds a 30-second reconnect window. It shows the reconnecting overlay and starts
        /// polling doReconnect only while the app is active; otherwise the reconnect is not
        /// attempted. Schedule keeps calling doReconnect until it returns false.
        /// </summary>
        private void reconnectDevice(BLEDeviceBase device, bool resumeWorkingAfterConnect)
        {
            var info = new ReconnectDeviceInfo()
            {
                device = device,
                endTime = DateTime.Now.Add(TimeSpan.FromSeconds(30)),
                resumeWorkingAfterConnect = resumeWorkingAfterConnect
            };
            if (App.instance.isActive)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(delegate ()
                {
                    ReconnectSuccess.IsVisible = false;
                    ReconnectResult.IsVisible = false;
                    SendActivity.IsVisible = true;
                    SendActivityLabel.Text = Resx.Resources.Main_Reconnecting;
                });
                Schedule.Start(doReconnect, info, 1, -1);
            }
        }

        /// <summary>
        /// Swaps the spinner for the success overlay and fades it in, then schedules closeResult to
        /// fade it out.
        /// </summary>
        private void showResult()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(delegate ()
            {
                SendActivity.IsVisible = false;
                ReconnectSuccess.IsVisible = true;
                ReconnectResult.IsVisible = true;
                ReconnectResult.Text = Resx.Resources.Main_ConnectSuccess;
                ReconnectSuccess.FadeTo(1);
                ReconnectResult.FadeTo(1);
            });
            Schedule.Start(closeResult, null, 2, 1);
        }

        /// <summary>
        /// Returns false so it runs once. The overlays keep IsVisible true and are hidden only
        /// through opacity.
        /// </summary>
        private bool closeResult(object d)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(delegate ()
            {
                ReconnectSuccess.FadeTo(0);
                ReconnectResult.FadeTo(0);
            });
            return false;
        }

        /// <summary>
        /// Polling step for a reconnect. Returns true to keep polling and false to stop. Branch
        /// order matters: a connected device wins first, then Lost and Ready states keep
        /// retrying, and the timeout check is only reached for any other state.
        /// </summary>
        private bool doReconnect(object d)
        {
            // d must be the ReconnectDeviceInfo that reconnectDevice passes to Schedule.Start.
            ReconnectDeviceInfo i = d as ReconnectDeviceInfo;
            MassageDevice device = i.device as MassageDevice;
            if(device.IsConnected && device.Status == BLEDeviceState.Connected)
            {
                showResult();
                Debug.Log("reconnect success  " + device);
                if (i.resumeWorkingAfterConnect)
                    StartMassage();
                return false;
            }

            if (!device.IsConnected && device.Status == BLEDeviceState.Lost)
            {
                Debug.Log("start reconnect   " + device);
                // Connect is dispatched to the main thread and the method returns true, so the
                // next tick checks the result.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(device.Connect);
                return true;
            }
            
            if (!device.IsConnected && device.Status == BLEDeviceState.Ready)
            {
                Debug.Log("reconnect fail, try again  " + device);
                // On iOS, Connect is called directly from the scheduler callback and on Android
                // through the main thread. On the third platform nothing is called, but polling
                // continues until another branch ends it.
                if (platform == 0)
                {
                    device.Connect();
                }
                else if (platform == 1)
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(device.Connect);
                return true;
            }

            if (DateTime.Now > i.endTime)
            {
                Debug.Log("reconnect fail, time out" + device);
                // If the device connected in the meantime, no dialog is shown. Confirming starts a
                // fresh 30-second reconnectDevice with the same resume flag, and cancelling leaves
                // the device disconnected.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(delegate ()
                {
                    SendActivity.IsVisible = false;
                    if (device.IsConnected)
                        return;
                    
                    if (!isShow && App.instance.isActive)
                    {
                        isShow = true;
                        UserDialogs.Instance.Confirm(new ConfirmConfig()
                        {
                            Title = Resx.Resources.Device_Timeout,
                            Message = Resx.Resources.Device_Check,
                            OkText = Resx.Resources.Device_Reconnect,
                            CancelText = Resx.Resources.Device_Cancel,
                            OnAction = delegate (bool c)
                            {
                                if (c)
                                {
                                    reconnectDevice(device, i.resumeWorkingAfterConnect);
                                }
                                isShow = false;
                            }
                        });
                    }
                });
                // Ends this poll whatever the user later chooses; the reconnect choice starts a
                // new poll.
                return false;
            }
            return true;
        }

        private void onBLEManagerChanged(BLEManager<MassageDevice> manager)
        {
            // When Bluetooth is turned off, any running session is stopped. The enable prompt is
            // shown only if Bluetooth had been seen on at least once (BLEalreadyActive), and only
            // while the app is active.
            if (!manager.isEnable)
            {
                if (isWorking)
                    StopMassage();
                if (!BLEalreadyActive)
                    return;
                Action callback = delegate
                {
                    if (!App.instance.isActive)
                        return;
                    UserDialogs.Instance.Confirm(new ConfirmConfig()
                    {
                        Message = Resx.Resources.Device_EnableBT,
                        OkText = Resx.Resources.Main_Confirm,
                        CancelText = Resx.Resources.Device_Denial,
                        OnAction = App.OnAction
                    });
                };
                // While the automatic device-list opening is still pending, the prompt is deferred
                // through Schedule instead of depending on this page being on top of the
                // navigation stack.
                if(needGoDevice)
                {
                    Schedule.Start(delegate(object data)
                    {
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(callback);
                        return false;
                    }, null);
                }
                else
                {
                    // Otherwise the prompt appears only when this page is on top, so it does not
                    // pop up over a sub-page.
                    if (IsPageTopInStack(this))
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(callback);
                }
            }else{
                BLEalreadyActive = true;
            }
        }

        /// <summary>
        /// A linear scan that compares references.
        /// </summary>
        private bool IsPageInStack(Page page)
        {
            foreach (var e in Navigation.NavigationStack)
                if (e == page)
                    return true;
            return false;
        }

        /// <summary>
        /// Checks the last stack entry, which is the visible page, and logs every page on the
        /// stack.
        /// </summary>
        private bool IsPageTopInStack(Page page)
        {
            bool gotIt = Navigation.NavigationStack[Navigation.NavigationStack.Count - 1] == page;

            foreach (var e in Navigation.NavigationStack)
                Debug.Log(e);

            return gotIt;
        }

        /// <summary>
        /// Runs on the main thread because the OnAppearing schedule callback also calls it. Any
        /// earlier copy of the reused deviceList is removed from the stack and its Parent cleared,
        /// so it is pushed once, on top.
        /// </summary>
        public void GoDevice(object sender, EventArgs e)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(delegate () {
            
                if (IsPageInStack(deviceList))
                    Navigation.RemovePage(deviceList);
                deviceList.Parent = null;
                Navigation.PushAsync(deviceList, true);
            });
        }

        /// <summary>
        /// The FAQ, About, Language and Feedback handlers each push the single instance created in
        /// the constructor.
        /// </summary>
        void GoFAQ(object sender, EventArgs e)
        {
            Navigation.PushAsync(faq, true);
        }

        void GoAbout(object sender, EventArgs e)
        {
            Navigation.PushAsync(about, true);
        }

        void GoLanguage(object sender, EventArgs e)
        {
            Navigation.PushAsync(lang, true);
        }

        void GoFeedback(object sender, EventArgs e)
        {
            Navigation.PushAsync(feedback, true);
        }

        /// <summary>
        /// OnTick, OnStart and OnStop are required by MassageListener; this page does nothing in
        /// them.
        /// </summary>
        public void OnTick(MassageDevice device, int time)
        {
        }

        public void OnStart(MassageDevice device)
        {
            
        }

        public void OnStop(MassageDevice device)
        {
            
        }

        /// <summary>
        /// A TranslationX of 0 means the menu is open. Opening makes the menu take input, jumps it
        /// to -400 and animates it to 0. Closing animates it to -400 and makes it
        /// input-transparent, so taps reach the page beneath.
        /// </summary>
        void OpenMenu(object sender, EventArgs e)
        {
            if(Menu.TranslationX == 0.0)
            {
                Menu.InputTransparent = true;
                Menu.TranslationX = 0.0;
                Menu.TranslateTo(-400, 0);
            }else{
                Menu.InputTransparent = false;
                Menu.TranslationX = -400;
                Menu.TranslateTo(0, 0);
            }
        }
        
       
    }
    

}
