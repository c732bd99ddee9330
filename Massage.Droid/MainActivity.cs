/*
 * Android platform layer for a Xamarin.Forms app. The assembly attributes register platform
 * services with DependencyService and custom renderers for WebView, Button and MyLabel.
 * MainActivity starts Forms, crash reporting and dialogs, builds an AndroidBleManager, registers a
 * Bluetooth on/off receiver and hands the manager to the shared App; it also serves as the alarm
 * manager and status-bar setter. BLE scan results come in through MainActivity's legacy callback
 * on API 19–20 or through MyScanCallback on API 21+, and both feed AndroidBleManager.OnLeScan,
 * which filters devices by name and records them on the main thread. SaveAndLoad keeps text files
 * in the personal documents folder, and crash reports attach output.log read through it.
 */
using System;
using HockeyApp.Android;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Provider;
using Android.Graphics;
using Android.Util;

using Acr.UserDialogs;
using Java.IO;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Massage.ViewModel;
using Massage.BLE;

[assembly: Dependency(typeof(Massage.Droid.SaveAndLoad))]
[assembly: Dependency(typeof(Massage.Droid.FileLoader_Android))]
[assembly: Dependency(typeof(Massage.Droid.BaseUrl_Android))]
[assembly: Dependency(typeof(Massage.Droid.EmailSender))]
[assembly: Dependency(typeof(Massage.Droid.AndroidDisplaySettings))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.WebView), typeof(Massage.Droid.TransparentWebViewRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.Button), typeof(Massage.Droid.MyButtonRenderer))]
[assembly: ExportRenderer(typeof(MyLabel), typeof(Massage.Droid.MyLabelRenderer))]

namespace Massage.Droid
{
    /// <summary>
    /// Renderer registered for MyLabel elements; beyond the null-checked cast it draws them exactly
    /// like the base LabelRenderer.
    /// </summary>
    public class MyLabelRenderer : LabelRenderer
    {
        public MyLabelRenderer() : base()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            MyLabel label = this.Element as MyLabel;

            if (label != null)
            {
            }
        }
    }


    /// <summary>
    /// UserDialogs implementation installed in OnCreate, so every Confirm call in the app passes
    /// through the override below.
    /// </summary>
    public class MyUserDialogImpl : UserDialogsImpl
    {
        public MyUserDialogImpl(Func<Activity> getTopActivity) : base(getTopActivity)
        {
        }

        public override IDisposable Confirm(Acr.UserDialogs.ConfirmConfig config)
        {
            // Strips each "@<<" occurrence from the message before showing it, so text carrying
            // that marker is displayed without it; a null Message would throw here.
            config.Message = config.Message.Replace("@<<", string.Empty);
            return base.Confirm(config);
        }
    }


    public class MyButtonRenderer : ButtonRenderer
    {
        public MyButtonRenderer() : base ()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
        {
            base.OnElementChanged(e);

            // Android button styles upper-case text by default; turning this off shows Forms
            // button text as written.
            Control.SetAllCaps(false);
        }
    }
        

    public class AndroidDisplaySettings : IDisplaySettings
    {
        public AndroidDisplaySettings()
        {
        }

        /// <summary>
        /// Converts physical pixels to density-independent units and truncates toward zero, e.g.
        /// 1920 px at density 3.0 gives 640, and 1280 px at density 1.5 gives 853.
        /// </summary>
        public int GetHeight()
        {
            return (int)(Android.Content.Res.Resources.System.DisplayMetrics.HeightPixels / Android.Content.Res.Resources.System.DisplayMetrics.Density);
        }

        public int GetWidth()
        {
            // Same conversion as GetHeight, applied to the width.
            return (int)(Android.Content.Res.Resources.System.DisplayMetrics.WidthPixels / Android.Content.Res.Resources.System.DisplayMetrics.Density);
        }
    }

    public class AndroidStackTrace : Debug.IStackTrace
    {
        public AndroidStackTrace()
        {
        }

        public string StackTrace()
        {
            // Returns the current managed call stack as one string, taken at the moment of the
            // call.
            return System.Environment.StackTrace;
        }
    }

    /// <summary>
    /// Replaces the default renderer for every Xamarin.Forms WebView in the app, not just selected
    /// ones.
    /// </summary>
    public class TransparentWebViewRenderer : WebViewRenderer, global::Android.Views.View.IOnTouchListener
    {
        public TransparentWebViewRenderer() : base()
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            // A transparent background lets the page behind the WebView show through wherever the
            // HTML leaves areas unpainted.
            Control.SetBackgroundColor(global::Android.Graphics.Color.Transparent);
            Control.HorizontalScrollBarEnabled = false;
            Control.VerticalScrollBarEnabled = false;
            Control.HorizontalFadingEdgeEnabled = false;
            Control.VerticalFadingEdgeEnabled = false;
        }
    }

    /// <summary>
    /// All methods resolve a bare file name against the same documents folder, so a name saved here
    /// can be loaded, appended or deleted by the others.
    /// </summary>
    public class SaveAndLoad : ISaveAndLoad
    {
        public SaveAndLoad ()
        {
        }

        public void SaveText(string filename, string text)
        {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            string filePath = System.IO.Path.Combine(path, filename);
            // WriteAllText creates the file or overwrites it completely.
            System.IO.File.WriteAllText(filePath, text);

            Debug.Log(filePath);
            Debug.Log(text);
        }

        public string LoadText(string filename)
        {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            string filePath = System.IO.Path.Combine(path, filename);
            if (!System.IO.File.Exists(filePath))
            {
                // A missing file is first created holding "{}", so the first load returns that
                // text instead of throwing. filePath is already rooted, and Path.Combine returns a
                // rooted second argument unchanged, so SaveText writes to the same place.
                SaveText(filePath, "{}");
            }
            var text = System.IO.File.ReadAllText(filePath);

            Debug.Log(filePath);
            Debug.Log(text);
            return text;
        }

        public void SaveTextAppend(string filename, string text)
        {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            string filePath = System.IO.Path.Combine(path, filename);

            // AppendText creates the file if it does not exist; each call adds the text followed
            // by one newline.
            var w = System.IO.File.AppendText(filePath);
            w.Write(text + "\n");
            w.Flush();
            w.Close();
            w.Dispose();
        }

        public void DeleteFile(string filename)
        {
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            string filePath = System.IO.Path.Combine(path, filename);
            // Deleting a missing name is a quiet no-op.
            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
        }
    }

    public class BaseUrl_Android : IBaseUrl
    {
        public BaseUrl_Android()
        {
        }

        public string Get()
        {
            // Root URL under which Android serves files packaged in the APK's assets folder, for
            // use as a WebView base URL.
            return "file:///android_asset/";
        }
    }

    public class FileLoader_Android : IFileLoader
    {
        public FileLoader_Android()
        {
        }

        public string Load(string file)
        {
            // Reads from the APK's assets, so file is a path relative to the assets folder;
            // disposing the reader also closes the asset stream.
            var assets = Forms.Context.Assets;
            using (System.IO.StreamReader sr = new System.IO.StreamReader(assets.Open(file)))
            {
                return sr.ReadToEnd();
            }
        }
    }

    public class EmailSender : IEmailSender
    {
        public EmailSender()
        {
        }

        /// <summary>
        /// Reports the outcome through callback exactly once: from the catch block on the calling
        /// thread if setup throws, otherwise from SendCompleted, marshalled to the UI thread.
        /// </summary>
        public void Send(string usr, string pwd, string smtp, int port, string title, string body, string from, string to, Action<bool> callback)
        {
            try
            {
                var mailMessage = new System.Net.Mail.MailMessage(from, to, title, body);
                mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                // Asks the server for a delivery status notification only when delivery fails.
                mailMessage.DeliveryNotificationOptions = System.Net.Mail.DeliveryNotificationOptions.OnFailure;

                System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(smtp, port);
                smtpClient.UseDefaultCredentials = false;
                smtpClient.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                smtpClient.Credentials = new System.Net.NetworkCredential(usr, pwd);
                // Connects over TLS with explicit credentials, not the default ones.
                smtpClient.EnableSsl = true;

                smtpClient.SendCompleted += delegate(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
                    {
                        Debug.Log(e.Error);
                        // Only a send that finished without cancellation and without an error
                        // counts as success.
                        if (!e.Cancelled && e.Error == null)
                        {
                            //正确发送
                            Device.BeginInvokeOnMainThread(() =>
                                {
                                    callback(true);
                                });
                        }
                        else
                        {
                            //发送失败
                            Device.BeginInvokeOnMainThread(() =>
                                {
                                    callback(false);
                                });
                        }
                    };

                // Returns right away; the result comes later through the SendCompleted handler
                // above.
                smtpClient.SendAsync(mailMessage, null);

                Debug.Log(string.Format("usr:{0}\n stmp:{1}\n port:{2}\n subject:{3} \n body:{4}\n from:{5}\n to:{6}", usr, smtp, port.ToString(), title, body, from, to));
            }
            catch (Exception e)
            {
                // Exceptions thrown before the send starts (bad addresses, bad host or port) end
                // up here.
                callback(false);
                Debug.Log(e.Message);
            }
        }
    }

    [Activity(Label = "脉萌", LaunchMode = LaunchMode.SingleTask/* SingleTask*/, ConfigurationChanges = ConfigChanges.ScreenSize /*不重新创建活动*/, Icon = "@drawable/icon", Theme = "@style/MyTheme")]
    public class MainActivity : FormsAppCompatActivity, global::Android.Bluetooth.BluetoothAdapter.ILeScanCallback, IAlarmManager, IStatusBar
    { 
        private AndroidBleManager.BLEBroadcastReceiver receiver;
        private AndroidBleManager manager;
        private IAlarmListener listener;

        public MainActivity()
        {
        }

        public void SetStatusBar(Xamarin.Forms.Color color)
        {
            // SetStatusBarColor exists only from API 21, so on older devices this call does
            // nothing.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
            {
                Window.SetStatusBarColor(color.ToAndroid());
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            // Forms is initialised first so that Device, DependencyService and the renderers are
            // available to the code below.
            Xamarin.Forms.Forms.Init(this, bundle);

            base.OnCreate(bundle);

            AppConstant.Init();

            // Registers crash reporting with a listener that attaches output.log to each report
            // and uploads without asking the user.
            HockeyApp.Android.CrashManager.Register(this,
                                                    "YOUR_HOCKEYAPP_APP_ID",
                                                    new testCrashManagerListener());

            Acr.Support.Android.ActivityLifecycleCallbacks.Register(this);
            // Dialogs are shown on whichever activity is on top, as tracked by the lifecycle
            // callbacks registered just above.
            UserDialogs.Instance = new MyUserDialogImpl(() => Acr.Support.Android.ActivityLifecycleCallbacks.CurrentTopActivity);

            manager = new AndroidBleManager(this);

            var filter = new IntentFilter(BluetoothAdapter.ActionStateChanged); // 蓝牙开关状态
            receiver = new AndroidBleManager.BLEBroadcastReceiver(manager);
            // Forwards Bluetooth on/off changes to the manager; OnDestroy unregisters this same
            // receiver.
            RegisterReceiver(receiver, filter);
        
            // The static App settings are filled in before App is built with the BLE manager.
            App.Version = getVersion();
            App.SetAlarmManager(this);
            App.SetStatusBar(this);
            App app = new App(manager);
            // Back presses in the main page are routed to OnBackButtonPressed below.
            app.main.onBackButtonPressed = OnBackButtonPressed;

            LoadApplication(app);
        }

        bool OnBackButtonPressed()
        {
            // Sends the whole task to the background instead of finishing the activity, so the app
            // keeps its state; with false this only happens when the activity is the task root.
            this.MoveTaskToBack(false);
            return true;
        }

        protected override void OnDestroy()
        {
            UnregisterReceiver(receiver);
            base.OnDestroy();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // data is null when an activity returns with no result intent.
            Debug.Log(data?.Action);
        }

        public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
        {
            // Legacy BLE callback used by StartLeScan on API 19–20; it simply delegates to the
            // manager.
            manager.OnLeScan(device, rssi, scanRecord);
        }

        public void SetAlarmListener(IAlarmListener l)
        {
            this.listener = l;
        }

        public void CreateAlarm(DateTime alarmTime, string title, string msg, bool repeat, TimeSpan repeatTime)
        {
            // The notification id comes from the title's hash, so CancelAlarm with the same title
            // reaches the same notifications; a null title throws.
            int id = title.GetHashCode();

            if (repeat)
            {
                TimeAlarmManager.ScheduleRepeatingNotification(this, title, msg, alarmTime, repeatTime, id);
            }
            else
            {
                TimeAlarmManager.FireNotification(this, title, msg, alarmTime, id);
            }
        }

        public void CancelAlarm(string title)
        {
            int id = title.GetHashCode();

            // Both the one-off and the repeating form are cancelled, since the caller does not say
            // which kind was created.
            TimeAlarmManager.CancelNotification(this, id);
            TimeAlarmManager.CancelRepeatingNotification(this, id);
        }

        public string getVersion()
        {
            var info = PackageManager.GetPackageInfo(PackageName, 0);
            // Prefixes the manifest version name, e.g. "1.2" becomes "V1.2".
            return "V" + info.VersionName;
        }

        class testCrashManagerListener : CrashManagerListener
        {
            public override string Description
            {
                get
                {
                    // Each crash report description is the current contents of output.log;
                    // LoadText creates it as "{}" if it does not exist.
                    return new SaveAndLoad().LoadText("output.log");
                }
            }

            public override bool ShouldAutoUploadCrashes()
            {
                return true;
            }
        }
    }

    /// <summary>
    /// RemoteConsole whose hooks all do nothing; OnUpdate always returns false.
    /// </summary>
    public class CUDLRServer : RemoteConsole
    {
        public CUDLRServer()
        {

        }
        public override void OnEnable()
        {
        }
        public override void OnDisable()
        {
        }
        public override bool OnUpdate(object data)
        {
            return false;
        }

    }

    public class AndroidBleManager : BLEManager<MassageDevice>
    {
        private BluetoothAdapter adapter;
        private MainActivity mainActivity;
        private MyScanCallback scanCallback;

        public AndroidBleManager(MainActivity mainActivity)
        {
            this.mainActivity = mainActivity;
            // DefaultAdapter is null on hardware without Bluetooth; isEnable guards for this.
            adapter = BluetoothAdapter.DefaultAdapter;
        }

        public override RemoteConsole CreateConsole()
        {
            return new CUDLR.Server(mainActivity.Assets);
        }

        protected override void doStartScan(float scanTime, Action onStopScan, OnDeviceFoundHandle onDeviceFound)
        {
            // API 19–20 uses the legacy adapter scan with MainActivity as callback, API 21+ uses
            // BluetoothLeScanner, and below API 19 nothing starts and isScanning stays unchanged.
            if(Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat && Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
            {
                isScanning = adapter.StartLeScan(mainActivity);
            }
            else if(Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                // The callback is created once and reused so that doStopScan passes StopScan the
                // same instance that started the scan.
                if(scanCallback == null)
                    scanCallback = new MyScanCallback(this);
                adapter.BluetoothLeScanner.StartScan(scanCallback);
                isScanning = true;
            }
        }

        public override void EnableBT()
        {
            Intent enableIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
            // Opens the system prompt to turn Bluetooth on; it is started without a request code,
            // so no result comes back through OnActivityResult.
            mainActivity.StartActivity(enableIntent);
        }

        protected override void doStopScan()
        {
            if(isScanning)
            {
                // Mirrors the version split in doStartScan so the stop call matches the API that
                // started the scan.
                if (Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.Lollipop && Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
                {
                    adapter.StopLeScan(mainActivity);
                }
                else if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    adapter.BluetoothLeScanner.StopScan(scanCallback);
                }
            }
        }

        public void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord)
        {
            // Devices without an advertised name are ignored.
            if (device == null || device.Name == null)
            {
                return;
            }


            String str = "@TouchRob".ToLower();
            // Keeps only devices whose name contains the fixed marker, compared
            // case-insensitively: a name with "@TouchRob" in any letter case passes.
            if (!device.Name.ToLower().Contains(str))
                return;
                
            // The device list and the found callback are touched only on the UI thread, because
            // scan callbacks arrive on a Bluetooth thread.
            Device.BeginInvokeOnMainThread(() =>
                {
                    MassageDevice bleDevice = FindDevice(device.Address);
                    // Devices are matched by address, so repeated sightings reuse the first
                    // object, which keeps the rssi and scan record it was created with.
                    if (bleDevice == null)
                    {
                        bleDevice = new AndroidMassageDevice(mainActivity, device, rssi, scanRecord, mainActivity, this);
                        devices.Add(bleDevice);
                    }

                    // Fires for every matching sighting, including devices already in the list.
                    if (onDeviceFound != null)
                        onDeviceFound(bleDevice);
                });
        }

        public override bool isEnable
        {
            get
            {
                // False both when there is no Bluetooth adapter and when it is switched off.
                return adapter != null && adapter.IsEnabled;
            }
        }

        public class BLEBroadcastReceiver : BroadcastReceiver
        {
            private AndroidBleManager manager;

            public BLEBroadcastReceiver(AndroidBleManager manager)
            {
                this.manager = manager;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                string action = intent.Action;
                if (action == BluetoothAdapter.ActionStateChanged)
                {
                    Android.Bluetooth.State state = (Android.Bluetooth.State)intent.Extras.GetInt(BluetoothAdapter.ExtraState);
                    // The transitional TurningOn and TurningOff states are ignored; the manager is
                    // told only about the final On or Off state.
                    if (state == global::Android.Bluetooth.State.On || state == global::Android.Bluetooth.State.Off)
                    {
                        manager.onStateChanged(manager);
                    }
                }
            }
        }

        public class MyScanCallback : ScanCallback
        {
            private AndroidBleManager manager;

            public MyScanCallback(AndroidBleManager manager)
            {
                this.manager = manager;
            }

            public override void OnBatchScanResults(IList<ScanResult> results)
            {
                
            }

            public override void OnScanFailed([GeneratedEnum] ScanFailure errorCode)
            {
                Debug.Log(errorCode);
                // A failed scan is logged and the manager's stop path runs, so its scanning state
                // is reset.
                manager.StopScanDevice();
            }

            public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
            {
                // Converts the API 21+ result into the legacy form, raw advertisement bytes
                // included, so both scan paths share one handler.
                manager.OnLeScan(result.Device, result.Rssi, result.ScanRecord.GetBytes());
            }
        }
    }
}
