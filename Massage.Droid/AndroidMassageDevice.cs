/*
 * Drives a Bluetooth LE massage device through Android's GATT API and turns the base class's mode,
 * level, stop, pause and resume requests into short ASCII commands written to one characteristic.
 * GattCallback hands each GATT callback it overrides to the matching public method here. A
 * successful connect starts service discovery, which picks out the battery and massage
 * characteristics, reads the battery and turns on massage notifications. Any GATT request the
 * stack refuses goes into a descriptor or characteristic queue. The queues are drained by a
 * background thread every 300 ms and by the read and write completion callbacks, with the
 * descriptor queue served first and a shared isLock flag guarding each drain step.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.Bluetooth;
using Android.Content;
using Java.Util;
using Massage.BLE;
using System.Threading;
using Xamarin.Forms;

namespace Massage.Droid
{
    public class AndroidMassageDevice : MassageDevice
    {
        /// <summary>
        /// A pending characteristic operation: when write is true, value is set on the
        /// characteristic and written, otherwise the characteristic is read.
        /// </summary>
        public class CharacteristicQueueItem : Object
        {
            public BluetoothGattCharacteristic characteristic;
            public byte[] value;
            public bool write;
            public int timeOut;
        }

        /// <summary>
        /// A pending descriptor operation, named by its characteristic plus the descriptor UUID
        /// string; the descriptor itself is looked up only when the item is run.
        /// </summary>
        public class GattDescriptorQueueItem : Object
        {
            public BluetoothGattCharacteristic characteristic;
            public string uuid;
            public byte[] value;
            public bool write;
            public int timeOut;
        }

        /// <summary>
        /// Created once in the constructor and reused for every ConnectGatt call, so all callbacks
        /// of every session land on the same AndroidMassageDevice.
        /// </summary>
        public class GattCallback : BluetoothGattCallback
        {
            AndroidMassageDevice device;
            public GattCallback(AndroidMassageDevice device)
            {
                this.device = device;
            }

            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            {
                device.OnConnectionStateChange(gatt, status, newState);
            }

            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            {
                device.OnCharacteristicChanged(gatt, characteristic);
            }

            public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            {
                device.OnCharacteristicRead(gatt, characteristic, status);
            }

            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            {
                device.OnCharacteristicWrite(gatt, characteristic, status);
            }

            public override void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
            {
                device.OnDescriptorRead(gatt, descriptor, status);
            }

            public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
            {
                device.OnDescriptorWrite(gatt, descriptor, status);
            }

            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
            {
                device.OnServicesDiscovered(gatt, status);
            }
        }

        private MainActivity mainActivity;
        private BluetoothDevice device;
        private Context context;
        private BluetoothGatt gatt = null;
        private AndroidBleManager bleManager;

        private GattCallback gattCallback = null;
        /// <summary>
        /// Compared against the lowercased string form of each discovered characteristic UUID, so
        /// these constants must stay lowercase.
        /// </summary>
        private static string batteryUUID = "00002a19-0000-1000-8000-00805f9b34fb";
        private static string massageUUID = "0000fff6-0000-1000-8000-00805f9b34fb";

        public AndroidMassageDevice(MainActivity mainActivity, BluetoothDevice device, int rssi, byte[] scanRecord, Context context, AndroidBleManager bleManager)
        {
            this.mainActivity = mainActivity;
            this.device = device;
            this.context = context;
            this.bleManager = bleManager;
            DeviceName = device.Name;
            DeviceAddress = device.Address;
            RSSI = rssi;
            gattCallback = new GattCallback(this);
        }

        /// <summary>
        /// Runs update; ConnectImpl replaces it on each connect and DisconnectImpl aborts it.
        /// </summary>
        private Thread updateThread;
        private BluetoothGattCharacteristic batteryCharacteristic = null;
        private BluetoothGattCharacteristic massageCharacteristic = null;

        /// <summary>
        /// Lookups by characteristic (and UUID for descriptors) mean that queueing the same target
        /// again overwrites the existing item rather than adding a second one.
        /// </summary>
        private List<GattDescriptorQueueItem> descriptorQueue = new List<GattDescriptorQueueItem>();
        private List<CharacteristicQueueItem> characteristicQueue = new List<CharacteristicQueueItem>();
        /// <summary>
        /// Descriptor UUID written with EnableNotificationValue in ProcessGattService to turn on
        /// massage notifications.
        /// </summary>
        private string ClientCharacteristicConfig = "00002902-0000-1000-8000-00805f9b34fb";

        /// <summary>
        /// Set while doNextDescriptorOp or doNextCharacteristicOp runs; either method returns
        /// without doing anything if it is already set.
        /// </summary>
        private bool isLock = false;
        /// <summary>
        /// Background drain loop: each pass runs at most one queued operation, descriptors before
        /// characteristics, then sleeps 300 ms. Any exception, including the one raised when the
        /// thread is aborted, ends the loop and the thread.
        /// </summary>
        private void update(object o)
        {
            try
            {
                while (true)
                {
                    if (descriptorQueue.Count != 0)
                    {
                        this.doNextDescriptorOp();
                    }
                    else if (characteristicQueue.Count != 0)
                    {
                        this.doNextCharacteristicOp();
                    }

                    Thread.Sleep(300);
                }
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Empties both queues first so nothing left from an earlier session is replayed; the
        /// connection result arrives later in OnConnectionStateChange.
        /// </summary>
        protected override void ConnectImpl()
        {
            this.descriptorQueue.Clear();
            this.characteristicQueue.Clear();
            this.gatt = this.device.ConnectGatt(this.context, false, gattCallback);
            this.gatt.RequestMtu(32);

            // The old loop is aborted before a new one starts so two threads never drain the same
            // queues.
            if (updateThread != null)
            {
                if (updateThread.IsAlive) updateThread.Abort();
                updateThread = null;
            }
            updateThread = new Thread(this.update);
            updateThread.Start();
        }

        /// <summary>
        /// Closing the GATT connection and reporting the disconnect happen only when a connection
        /// was opened; the queues and the update thread are cleared in either case.
        /// </summary>
        protected override void DisconnectImpl()
        {
            if (this.gatt != null)
            {
                this.gatt.Close();
                this.OnDisconnect(BLEDeviceError.None);
                this.bleManager.onDeviceDisconnect(this.bleManager, this, BLEDeviceError.None);
            }
            this.descriptorQueue.Clear();
            this.characteristicQueue.Clear();

            if (updateThread != null && updateThread.IsAlive)
            {
                updateThread.Abort();
            }
        }

        /// <summary>
        /// Builds a five-character command when Mode and Level are single digits, e.g. Mode 2 and
        /// Level 5 give "b2500". A refused write is queued by WriteCharacteristic rather than lost.
        /// </summary>
        protected override void applyChange()
        {
            string op = string.Format("b{0}{1}00", Mode.ToString(), Level.ToString());
            WriteCharacteristic(this.massageCharacteristic, Encoding.Default.GetBytes(op));
        }

        protected override void doStop()
        {
            string op = "s0000";
            WriteCharacteristic(this.massageCharacteristic, Encoding.Default.GetBytes(op));
        }
        /// <summary>
        /// Pause sends the same stop command; resume re-sends the current Mode and Level through
        /// applyChange.
        /// </summary>
        protected override void doPause()
        {
            doStop();
        }
        protected override void doResume()
        {
            applyChange();

        }

        /// <summary>
        /// A successful connect while Connecting notifies the manager and starts service discovery.
        /// A failure reported as Connected or Connecting becomes a connect error. A disconnect is
        /// then judged by the current Status: Ready gives a clean disconnect on Success or status
        /// 22, Disconnecting with status 133 only closes the connection, and Connected reports an
        /// unknown error. Any other combination is only logged.
        /// </summary>
        public void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
            Debug.Log("OnConnectionStateChange   " + gatt + "   " + status + "    " + newState);
            if (this.Status == BLEDeviceState.Connecting && status == GattStatus.Success && newState == ProfileState.Connected)
            {
                bleManager.OnDeviceConnect(this, BLEDeviceError.None);
                this.gatt.DiscoverServices();
            }
            else if (status == GattStatus.Failure)
            {
                if (newState == ProfileState.Connected || newState == ProfileState.Connecting)
                {
                    bleManager.OnDeviceConnect(this, BLEDeviceError.Unknown);
                    return;
                }
            }

            if (newState == ProfileState.Disconnected)
            {

                // Cast to int so raw status codes can be compared by number.
                int iStatus = (int)status;
                if (this.Status == BLEDeviceState.Ready)
                {
                    // Status 22 with a disconnect, seen while already Ready, is still
                    // reported as a clean disconnect.
                    if (status == GattStatus.Success || iStatus == 22)
                    {
                        bleManager.OnDeviceDisconnect(this, BLEDeviceError.None);
                        return;
                    }
                }
                else if (this.Status == BLEDeviceState.Disconnecting && iStatus == 133)
                {
                    gatt.Close();
                    return;
                }
                else if (this.Status == BLEDeviceState.Connected)
                {
                    bleManager.OnDeviceDisconnect(this, BLEDeviceError.Unknown);
                }
            }
        }

        /// <summary>
        /// Only notifications from the massage characteristic are acted on; others are ignored.
        /// </summary>
        public void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            if (characteristic.Uuid == this.massageCharacteristic.Uuid)
            {
                this.onStatusUpdate(this.massageCharacteristic);
            }
        }

        /// <summary>
        /// A finished read frees the GATT stack for the next request, so the next queued operation
        /// is started right away, descriptors first.
        /// </summary>
        public void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            if (characteristic.Uuid == this.batteryCharacteristic.Uuid)
            {
                this.onBatteryUpdate(this.batteryCharacteristic);
            }

            if (this.descriptorQueue.Count != 0)
            {
                this.doNextDescriptorOp();
            }
            else
            {
                this.doNextCharacteristicOp();
            }
        }

        /// <summary>
        /// Same chaining as OnCharacteristicRead: a finished write lets the next queued operation
        /// start.
        /// </summary>
        public void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
            if (this.descriptorQueue.Count != 0)
            {
                this.doNextDescriptorOp();
            }
            else
            {
                this.doNextCharacteristicOp();
            }
        }

        /// <summary>
        /// Descriptor completions drain only the descriptor queue; once it is empty, queued
        /// characteristic items wait for the update thread or a characteristic completion.
        /// </summary>
        public void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
            this.doNextDescriptorOp();
        }

        public void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
            this.doNextDescriptorOp();
        }

        /// <summary>
        /// If discovery fails, both characteristics stay null, and WriteCharacteristic's null check
        /// then drops the commands sent by applyChange and doStop.
        /// </summary>
        public void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
            if (status == GattStatus.Success)
            {
                this.ProcessGattService(gatt);
            }
        }

        /// <summary>
        /// The notification text is read from offset 0 and uppercased, then tested for OK, ERR, DRP
        /// and "&gt;" in that order, and the first match wins; e.g. "OK&gt;" sets OnSkin but does
        /// not count a beat. ERR re-sends the current setting while working and the stop command
        /// otherwise.
        /// </summary>
        private void onStatusUpdate(BluetoothGattCharacteristic characteristic)
        {
            try
            {
                string str = characteristic.GetStringValue(0).ToUpper();
                if (str.Contains("OK"))
                {
                    this.OnSkin = true;
                }
                else if (str.Contains("ERR"))
                {
                    if (this.IsWorking) this.applyChange();

                    else this.doStop();
                }
                else if (str.Contains("DRP"))
                {
                    this.OnSkin = false;
                }
                else if (str.Contains(">"))
                {
                    this.Beat++;
                }
            }
            catch (Exception e)
            {
                Debug.Log(e.Message + "\n" + e.StackTrace);
            }

        }

        /// <summary>
        /// The first byte is read as unsigned 8-bit, e.g. 0x4B gives Battery 75, and then the
        /// listener, if any, is told.
        /// </summary>
        private void onBatteryUpdate(BluetoothGattCharacteristic characteristic)
        {
            try
            {
                this.Battery = characteristic.GetIntValue(GattFormat.Uint8, 0).IntValue();

                if (listener != null) listener.OnUpdate(this);
            }
            catch (Exception e)
            {
                Debug.Log(e.Message + "\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Walks every service and characteristic on this.gatt. The battery characteristic is read
        /// at once. For the massage characteristic, local notification delivery is switched on and
        /// then the notification descriptor is written. Both requests go out back to back, so if
        /// the stack refuses the second one it lands in a queue.
        /// </summary>
        private void ProcessGattService(BluetoothGatt gatt)
        {
            foreach (BluetoothGattService service in this.gatt.Services)
            {
                foreach (BluetoothGattCharacteristic characteristic in service.Characteristics)
                {
                    string uuid = characteristic.Uuid.ToString().ToLower();

                    if (uuid == batteryUUID)
                    {
                        this.batteryCharacteristic = characteristic;
                        this.ReadCharacteristic(this.batteryCharacteristic);
                    }
                    else if (uuid == massageUUID)
                    {
                        this.massageCharacteristic = characteristic;

                        gatt.SetCharacteristicNotification(this.massageCharacteristic, true);
                        this.WriteDescriptor(characteristic, ClientCharacteristicConfig, BluetoothGattDescriptor.EnableNotificationValue);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the head item, resolves its descriptor and issues the read or write. The item is
        /// removed only when the stack accepts the request; a refused item, or one whose descriptor
        /// is not found, stays at the head and is tried again on the next call.
        /// </summary>
        private void doNextDescriptorOp()
        {
            if (isLock) return;
            isLock = true;
            if (this.descriptorQueue.Count > 0)
            {
                GattDescriptorQueueItem item = this.descriptorQueue[0];
                bool isSuccess = false;

                BluetoothGattDescriptor descriptor = item.characteristic.GetDescriptor(Java.Util.UUID.FromString(item.uuid));
                if (descriptor != null)
                {
                    Thread.Sleep(200);
                    if (item.write)
                    {
                        if (descriptor.SetValue(item.value))
                        {
                            Thread.Sleep(200);
                            isSuccess = this.gatt.WriteDescriptor(descriptor);
                        }
                        Debug.Log("doNextDescriptorOp====== write " + item.uuid + "    " + isSuccess);
                    }
                    else
                    {
                        isSuccess = this.gatt.ReadDescriptor(descriptor);
                        Debug.Log("doNextDescriptorOp====== read " + item.uuid + "    " + isSuccess);
                    }
                }

                if (isSuccess)
                {
                    this.descriptorQueue.RemoveAt(0);
                }
            }

            isLock = false;
        }

        /// <summary>
        /// Tries the read at once; if the descriptor is missing or the read is refused, it records
        /// or overwrites a read item in descriptorQueue.
        /// </summary>
        private void ReadDescriptor(BluetoothGattCharacteristic c, string uuid)
        {
            BluetoothGattDescriptor descriptor = c.GetDescriptor(Java.Util.UUID.FromString(uuid));
            bool isSuccess = false;
            if (descriptor != null)
            {
                Thread.Sleep(200);
                isSuccess = this.gatt.ReadDescriptor(descriptor);
            }
            if ((!isSuccess) || (descriptor == null))
            {
                GattDescriptorQueueItem queueItem = this.descriptorQueue.Find(obj => obj.characteristic == c && obj.uuid == uuid);
                if (queueItem == null)
                {
                    queueItem = new GattDescriptorQueueItem();
                    this.descriptorQueue.Add(queueItem);
                }
                queueItem.characteristic = c;
                queueItem.uuid = uuid;
                queueItem.value = null;
                queueItem.write = false;
            }
            Debug.Log("ReadDescriptor   " + uuid + "    " + isSuccess);
        }

        /// <summary>
        /// Copies data into a byte array and writes it. When data is null, isSuccess stays false
        /// and an item with an empty array is queued. When the descriptor is missing or there is no
        /// connection, nothing is sent and nothing is queued.
        /// </summary>
        private void WriteDescriptor(BluetoothGattCharacteristic c, string uuid, IList<byte> data)
        {
            BluetoothGattDescriptor descriptor = c.GetDescriptor(Java.Util.UUID.FromString(uuid));
            if (descriptor != null && null != this.gatt)
            {
                Thread.Sleep(200);
                bool isSuccess = false;
                int length = 0;
                byte[] b = new byte[0];
                if (null != data)
                {
                    length = data.Count;
                    b = new byte[length];
                    for (int i = 0; i < length; i++)
                    {
                        b[i] = data[i];
                    }

                    isSuccess = descriptor.SetValue(b);
                    Thread.Sleep(200);
                }
                // The && skips the GATT write when SetValue failed, so that item is queued
                // instead.
                isSuccess = isSuccess && this.gatt.WriteDescriptor(descriptor);

                if (!isSuccess)
                {
                    GattDescriptorQueueItem queueItem = this.descriptorQueue.Find(obj => obj.characteristic == c && obj.uuid == uuid);
                    if (queueItem == null)
                    {
                        queueItem = new GattDescriptorQueueItem();
                        this.descriptorQueue.Add(queueItem);
                    }

                    queueItem.characteristic = c;
                    queueItem.uuid = uuid;
                    queueItem.value = b;
                    queueItem.write = true;
                }
                Debug.Log("WriteDescriptor   " + descriptor.Uuid + "    " + isSuccess);
            }
        }

        /// <summary>
        /// Issues the read at once; if it is refused, it records a read item for this
        /// characteristic, overwriting any pending item for it.
        /// </summary>
        private void ReadCharacteristic(BluetoothGattCharacteristic c)
        {
            bool isSuccess = this.gatt.ReadCharacteristic(c);
            if (!isSuccess)
            {
                CharacteristicQueueItem queueItem = this.characteristicQueue.Find(obj => obj.characteristic == c);
                if (queueItem == null)
                {
                    queueItem = new CharacteristicQueueItem();
                    this.characteristicQueue.Add(queueItem);
                }

                queueItem.characteristic = c;
                queueItem.value = null;
                queueItem.write = false;
            }
            Debug.Log("ReadCharacteristic   " + c.Uuid + "    " + isSuccess);
        }

        /// <summary>
        /// Because the queue is keyed by characteristic, only the newest refused value is kept,
        /// e.g. a refused "b2500" followed by a refused "s0000" leaves one item holding "s0000". A
        /// pending read for the same characteristic is turned into this write.
        /// </summary>
        private void WriteCharacteristic(BluetoothGattCharacteristic c, byte[] value)
        {
            if (null != this.gatt && c != null)
            {
                bool isSuccess = c.SetValue(value);
                if (isSuccess)
                {
                    Thread.Sleep(200);
                    isSuccess = this.gatt.WriteCharacteristic(c);
                }

                if (!isSuccess)
                {
                    CharacteristicQueueItem queueItem = this.characteristicQueue.Find(obj => obj.characteristic == c);
                    if (queueItem == null)
                    {
                        queueItem = new CharacteristicQueueItem();
                        this.characteristicQueue.Add(queueItem);
                    }

                    queueItem.characteristic = c;
                    queueItem.value = value;
                    queueItem.write = true;
                }
                if (value != null)
                {
                    // The logged command text is decoded as UTF-8.
                    Debug.Log("WriteCharacteristic   " + c.Uuid + "    " + System.Text.Encoding.UTF8.GetString(value) + "    " + isSuccess);
                }
                else
                {
                    Debug.Log("WriteCharacteristic   " + c.Uuid + "    " + isSuccess);
                }
            }
        }
        /// <summary>
        /// Mirrors doNextDescriptorOp for characteristics: the head item is removed only once the
        /// stack accepts its read or write; otherwise it waits at the head for the next call.
        /// </summary>
        private void doNextCharacteristicOp()
        {
            if (isLock) return;
            isLock = true;
            if (this.characteristicQueue.Count > 0)
            {
                CharacteristicQueueItem item = this.characteristicQueue[0];
                bool isSuccess = false;

                if (item.write)
                {
                    if (item.characteristic.SetValue(item.value))
                    {
                        Thread.Sleep(200);
                        isSuccess = this.gatt.WriteCharacteristic(item.characteristic);
                    }

                    Debug.Log("doNextCharacteristicOp====== write " + item.characteristic.Uuid + "    " + isSuccess);
                }
                else
                {
                    isSuccess = this.gatt.ReadCharacteristic(item.characteristic);
                    Debug.Log("doNextCharacteristicOp====== read " + item.characteristic.Uuid + "    " + isSuccess);
                }

                if (isSuccess)
                {
                    this.characteristicQueue.RemoveAt(0);
                }
            }

            isLock = false;
        }

    }
}
