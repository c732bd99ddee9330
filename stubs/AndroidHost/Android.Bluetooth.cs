// Stand-in of the Android host: Android.Bluetooth and Android.Bluetooth.LE, with only the members
// that the app calls. The adapter, the scanner and the GATT client talk to the simulated devices
// in SimulatedPad.cs; callbacks come on a binder thread, one GATT operation at a time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Bluetooth.LE;
using AndroidHost;
using Java.Util;

namespace Android.Bluetooth
{
    public enum State { Off = 10, TurningOn = 11, On = 12, TurningOff = 13 }
    public enum GattStatus { Success = 0, Failure = 257 }
    public enum ProfileState { Disconnected = 0, Connecting = 1, Connected = 2, Disconnecting = 3 }
    public enum GattFormat { Uint8 = 17 }

    public class BluetoothAdapter
    {
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";

        public interface ILeScanCallback
        {
            void OnLeScan(BluetoothDevice device, int rssi, byte[] scanRecord);
        }

        /// <summary>
        /// This is never null here, while Android gives null on a device without Bluetooth.
        /// </summary>
        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        readonly Dictionary<ILeScanCallback, ScanCallback> legacyScans = new Dictionary<ILeScanCallback, ScanCallback>();

        public bool IsEnabled { get; private set; } = true;
        public BluetoothLeScanner BluetoothLeScanner { get; } = new BluetoothLeScanner();

        public bool StartLeScan(ILeScanCallback callback)
        {
            var scan = new LegacyScan(callback);
            legacyScans[callback] = scan;
            BluetoothLeScanner.StartScan(scan);
            return IsEnabled;
        }

        public void StopLeScan(ILeScanCallback callback)
        {
            ScanCallback scan;
            if (legacyScans.TryGetValue(callback, out scan)) BluetoothLeScanner.StopScan(scan);
        }

        /// <summary>Bluetooth switched in the system settings: scans stop, and the change is broadcast.</summary>
        internal void Switch(bool on)
        {
            if (IsEnabled == on) return;
            IsEnabled = on;
            // Open GATT links stay connected here, while turning Bluetooth off on Android drops
            // them.
            if (!on) BluetoothLeScanner.StopAll();
            Console.WriteLine("[system] Bluetooth " + (on ? "on" : "off"));
            var intent = new Content.Intent(ActionStateChanged);
            intent.PutExtra(ExtraState, (int)(on ? State.On : State.Off));
            Looper.Post(() => Host.DeliverBroadcast(intent));
        }

        class LegacyScan : ScanCallback
        {
            readonly ILeScanCallback callback;
            public LegacyScan(ILeScanCallback callback) { this.callback = callback; }
            public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
            {
                callback.OnLeScan(result.Device, result.Rssi, result.ScanRecord.GetBytes());
            }
        }
    }

    public class BluetoothDevice
    {
        internal readonly SimulatedPad pad;
        internal BluetoothDevice(string name, string address, SimulatedPad pad) { Name = name; Address = address; this.pad = pad; }

        public string Name { get; private set; }
        public string Address { get; private set; }

        public BluetoothGatt ConnectGatt(Content.Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            var gatt = new BluetoothGatt(this, callback);
            // autoConnect is ignored here.
            if (pad != null) pad.Connect(gatt);
            return gatt;
        }
    }

    public abstract class BluetoothGattCallback
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) { }
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) { }
        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) { }
    }

    /// <summary>One GATT client link to a simulated pad. Each operation is answered on the link's
    /// binder thread; while one is pending, another returns false.</summary>
    public class BluetoothGatt
    {
        internal readonly BluetoothGattCallback callback;
        internal readonly BluetoothDevice device;
        internal readonly BluetoothGattCharacteristic battery, massage;
        readonly List<BluetoothGattService> services = new List<BluetoothGattService>();
        readonly Binder binder;
        internal bool connected, closed, lost, notifying;
        bool busy, discovered;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            this.device = device;
            this.callback = callback;
            binder = new Binder(() => device.pad.Away && !lost);
            battery = new BluetoothGattCharacteristic("00002a19-0000-1000-8000-00805f9b34fb");
            massage = new BluetoothGattCharacteristic("0000fff6-0000-1000-8000-00805f9b34fb");
            massage.descriptors.Add(new BluetoothGattDescriptor("00002902-0000-1000-8000-00805f9b34fb", massage));
            services.Add(new BluetoothGattService(battery));
            services.Add(new BluetoothGattService(massage));
        }

        public IList<BluetoothGattService> Services { get { return discovered ? services : new List<BluetoothGattService>(); } }

        /// <summary>Runs an action on the binder thread, unless the link has been closed or lost by
        /// then; while the pad is out of range, the answer waits.</summary>
        internal void Answer(Action action, int delayMs)
        {
            binder.Post(() => { if (!closed && !lost) action(); }, delayMs);
        }

        /// <summary>The link is lost: no answer comes any more, and the callback hears of it.</summary>
        internal void Lose()
        {
            lost = true;
            connected = false;
            binder.Post(() => { if (!closed) callback.OnConnectionStateChange(this, (GattStatus)8, ProfileState.Disconnected); }, 0);
        }

        bool begin()
        {
            lock (this) {
                if (closed || !connected || busy) return false;
                busy = true;
                return true;
            }
        }

        void end() { lock (this) busy = false; }

        /// <summary>
        /// This only returns true or false and never answers through the callback, while Android
        /// reports the agreed MTU asynchronously.
        /// </summary>
        public bool RequestMtu(int mtu) { return connected && !closed; }

        public bool DiscoverServices()
        {
            if (!begin()) return false;
            Answer(() => { discovered = true; end(); callback.OnServicesDiscovered(this, GattStatus.Success); }, 100);
            return true;
        }

        /// <summary>
        /// This enables nothing: here notifications start only when the descriptor write below sets
        /// notifying, while Android also needs this local call.
        /// </summary>
        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable) { return connected; }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (!begin()) return false;
            Answer(() => {
                if (characteristic == battery) characteristic.SetValue(new[] { (byte)device.pad.battery });
                end();
                callback.OnCharacteristicRead(this, characteristic, GattStatus.Success);
            }, 50);
            return true;
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (!begin()) return false;
            var value = characteristic.GetValue();
            Answer(() => {
                if (characteristic == massage) device.pad.Receive(System.Text.Encoding.UTF8.GetString(value));
                end();
                callback.OnCharacteristicWrite(this, characteristic, GattStatus.Success);
            }, 50);
            return true;
        }

        public bool ReadDescriptor(BluetoothGattDescriptor descriptor)
        {
            if (!begin()) return false;
            Answer(() => { end(); callback.OnDescriptorRead(this, descriptor, GattStatus.Success); }, 50);
            return true;
        }

        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            if (!begin()) return false;
            var value = descriptor.value;
            Answer(() => {
                if (descriptor.characteristic == massage) notifying = value.Length > 0 && value[0] == 1;
                end();
                callback.OnDescriptorWrite(this, descriptor, GattStatus.Success);
            }, 50);
            return true;
        }

        /// <summary>The pad's notification: the value is the characteristic's while the callback runs.</summary>
        internal void Notify(string text)
        {
            Answer(() => {
                lock (massage) {
                    var old = massage.GetValue();
                    massage.SetValue(System.Text.Encoding.UTF8.GetBytes(text));
                    callback.OnCharacteristicChanged(this, massage);
                    // The old value is put back after the callback, while on Android the
                    // characteristic keeps the notified value.
                    massage.SetValue(old);
                }
            }, 0);
        }

        public void Close()
        {
            closed = true;
            if (device.pad != null) device.pad.Closed(this);
        }
    }

    public class BluetoothGattService
    {
        internal BluetoothGattService(params BluetoothGattCharacteristic[] characteristics) { Characteristics = characteristics; }
        public IList<BluetoothGattCharacteristic> Characteristics { get; private set; }
    }

    public class BluetoothGattCharacteristic
    {
        internal readonly List<BluetoothGattDescriptor> descriptors = new List<BluetoothGattDescriptor>();
        byte[] value = new byte[0];

        internal BluetoothGattCharacteristic(string uuid) { Uuid = UUID.FromString(uuid); }

        public UUID Uuid { get; private set; }

        public bool SetValue(byte[] value) { lock (this) this.value = value; return true; }
        internal byte[] GetValue() { lock (this) return value; }
        public string GetStringValue(int offset) { var v = GetValue(); return System.Text.Encoding.UTF8.GetString(v, offset, v.Length - offset); }
        /// <summary>
        /// The format is ignored, and an offset past the end throws here, while Android returns
        /// null.
        /// </summary>
        public Java.Lang.Integer GetIntValue(GattFormat format, int offset) { return new Java.Lang.Integer(GetValue()[offset]); }
        public BluetoothGattDescriptor GetDescriptor(UUID uuid) { return descriptors.FirstOrDefault(d => d.Uuid.Matches(uuid)); }
    }

    public class BluetoothGattDescriptor
    {
        public static IList<byte> EnableNotificationValue { get { return new byte[] { 1, 0 }; } }

        internal readonly BluetoothGattCharacteristic characteristic;
        internal byte[] value = new byte[0];

        internal BluetoothGattDescriptor(string uuid, BluetoothGattCharacteristic characteristic) { Uuid = UUID.FromString(uuid); this.characteristic = characteristic; }

        public UUID Uuid { get; private set; }
        public bool SetValue(byte[] value) { this.value = value; return true; }
    }

    /// <summary>A binder thread: runs posted callbacks one after another, each after its delay and
    /// not while held.</summary>
    class Binder
    {
        readonly System.Collections.Concurrent.BlockingCollection<Tuple<Action, int>> queue = new System.Collections.Concurrent.BlockingCollection<Tuple<Action, int>>();

        public Binder(Func<bool> held)
        {
            new Thread(() => {
                foreach (var item in queue.GetConsumingEnumerable()) {
                    if (item.Item2 > 0) Thread.Sleep(item.Item2);
                    while (held()) Thread.Sleep(50);
                    try { item.Item1(); }
                    catch (Exception e) { HockeyApp.Android.CrashManager.Report(e); }
                }
            }) { IsBackground = true, Name = "binder" }.Start();
        }

        public void Post(Action action, int delayMs) { queue.Add(Tuple.Create(action, delayMs)); }
    }
}

namespace Android.Bluetooth.LE
{
    public enum ScanCallbackType { AllMatches = 1 }
    public enum ScanFailure { AlreadyStarted = 1, ApplicationRegistrationFailed = 2, InternalError = 3, FeatureUnsupported = 4 }

    public class ScanRecord
    {
        readonly byte[] bytes;
        internal ScanRecord(byte[] bytes) { this.bytes = bytes; }
        public byte[] GetBytes() { return bytes; }
    }

    public class ScanResult
    {
        internal ScanResult(BluetoothDevice device, int rssi, ScanRecord record) { Device = device; Rssi = rssi; ScanRecord = record; }
        public BluetoothDevice Device { get; private set; }
        public int Rssi { get; private set; }
        public ScanRecord ScanRecord { get; private set; }
    }

    public abstract class ScanCallback
    {
        public virtual void OnBatchScanResults(IList<ScanResult> results) { }
        public virtual void OnScanFailed(ScanFailure errorCode) { }
        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
    }

    /// <summary>While a scan runs, each nearby device is reported about once a second on a binder thread.</summary>
    public class BluetoothLeScanner
    {
        readonly Dictionary<ScanCallback, Timer> scans = new Dictionary<ScanCallback, Timer>();

        public void StartScan(ScanCallback callback)
        {
            lock (scans) {
                // A second start with the same callback, or a start while Bluetooth is off,
                // silently does nothing. Android reports the first through OnScanFailed with
                // AlreadyStarted and throws for the second.
                if (scans.ContainsKey(callback) || !BluetoothAdapter.DefaultAdapter.IsEnabled) return;
                scans[callback] = new Timer(_ => report(callback), null, 1000, 1000);
            }
        }

        public void StopScan(ScanCallback callback)
        {
            lock (scans) {
                Timer timer;
                if (scans.TryGetValue(callback, out timer)) { timer.Dispose(); scans.Remove(callback); }
            }
        }

        internal void StopAll()
        {
            lock (scans) foreach (var callback in scans.Keys.ToArray()) StopScan(callback);
        }

        void report(ScanCallback callback)
        {
            foreach (var device in SimulatedPad.Nearby) {
                lock (scans) if (!scans.ContainsKey(callback)) return;
                // Every result has RSSI -60 and the same fixed three-byte record, while Android
                // reports each device's measured signal and its own advertising data.
                try { callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(device, -60, new ScanRecord(new byte[] { 2, 1, 6 }))); }
                catch (Exception e) { HockeyApp.Android.CrashManager.Report(e); }
            }
        }
    }
}
