/*
 * Tracks the devices a scan has found and those currently connected, and runs timed scans.
 * Subclasses supply the platform work through the do* hooks, and platform code reports results
 * through OnDeviceFound, OnDeviceConnect and OnDeviceDisconnect. These update the two collections,
 * forward the event to the device itself and then raise the manager callbacks. StartScanDevice
 * arms a Schedule timer that calls StopScanDevice after scanTime seconds, and StopScanDevice fires
 * onStopScan and calls doStopScan.
 */
using System;
using System.Collections.ObjectModel;
using Acr.UserDialogs; 
using Xamarin.Forms;

namespace Massage.BLE
{
	public class BLEManager<T> where T : BLEDeviceBase {
		public delegate void OnManagerStateChanged(BLEManager<T> manager);
		/// <summary>
		/// Callbacks default to no-op statics so they can be invoked without a subscriber.
		/// </summary>
		public OnManagerStateChanged onStateChanged = dummyChange;

		public delegate void OnDeviceStateChanged(BLEManager<T> manager, BLEDeviceBase device,BLEDeviceError err);
		public OnDeviceStateChanged onDeviceConnect = dummyDeviceChange;
		public OnDeviceStateChanged onDeviceDisconnect = dummyDeviceChange;

		public delegate void OnDeviceFoundHandle(T t);
		protected OnDeviceFoundHandle onDeviceFound;
		protected Action onStopScan;

		protected Schedule.ScheduleObject timerHandler;

		protected ObservableCollection<T> _devices = new ObservableCollection<T>();
		protected ObservableCollection<T> _connectDevices = new ObservableCollection<T>();

		public BLEManager () {
		}

		public virtual RemoteConsole CreateConsole() {
			return null;
		}

		static void dummyChange(BLEManager<T> manager) {
		}

		static void dummyDeviceChange(BLEManager<T> manager, BLEDeviceBase device,BLEDeviceError err) {
		}

		/// <summary>
		/// Only a successful connect not yet recorded is added, so repeated reports don't duplicate
		/// it. The device is updated before onDeviceConnect, so handlers see its new Status.
		/// </summary>
		public void OnDeviceConnect(T device,BLEDeviceError err) {
			if (err == BLEDeviceError.None && !connectDevices.Contains (device)) {
				connectDevices.Add (device);
			}
			if(device!=null)
				device.OnConnect (err);
			if (onDeviceConnect != null) {
				onDeviceConnect (this, device, err);
			}
		}

		/// <summary>
		/// The device runs OnDisconnect first because the Lost check below reads the Status it
		/// sets.
		/// </summary>
		public void OnDeviceDisconnect(T device, BLEDeviceError err) {
			if (device != null) {
				device.OnDisconnect (err);
			}
			if (err == BLEDeviceError.None && connectDevices.Contains (device)) {
				connectDevices.Remove (device);
			}
			// With an Unknown error the device is dropped only if it ended up Lost; other errors
			// keep it in connectDevices.
			if( err == BLEDeviceError.Unknown && device != null && device.Status == BLEDeviceState.Lost && connectDevices.Contains(device) ){
				connectDevices.Remove (device);
			}
			if (onDeviceDisconnect != null) {
				onDeviceDisconnect (this, device, err);
			}
		}
		public void OnDeviceFound(T d) {
			// A duplicate report adds nothing but still reaches onDeviceFound.
			if (!devices.Contains (d)) {
				devices.Add (d);
			}
			Debug.Log ("OnDeviceFound=========="+d+"    "+devices.Count);
			if (onDeviceFound != null) {
				onDeviceFound (d);
			}
		}

		private bool _isScanning = false;
		public bool isScanning {
			get {
				return _isScanning;
			}
			protected set {
				_isScanning = value;
			}
		}

		/// <summary>
		/// A running scan is stopped first, which fires its onStopScan. The found list is then
		/// reset to just the connected devices, so they stay listed while new ones are reported.
		/// </summary>
		public void StartScanDevice(float scanTime,Action onStopScan ,OnDeviceFoundHandle onDeviceFound) {
			Debug.Log ("StartScanDevice  "+scanTime+"    "+devices.Count+"      "+connectDevices.Count);
			if (isScanning) {
				StopScanDevice ();
			}
			this.onDeviceFound = onDeviceFound;
			this.onStopScan = onStopScan;
			isScanning = true;
			devices.Clear ();
			foreach (var d in connectDevices) {
				devices.Add (d);
			}
			// Count 0 sets no repeat limit, but doStopScanDevice returns false, so the timer fires
			// once after scanTime seconds.
			timerHandler = Schedule.Start (doStopScanDevice, null, scanTime, 0);
			doStartScan (scanTime,onStopScan,onDeviceFound);
		}

		bool doStopScanDevice(object data) {
			StopScanDevice ();
			return false;
		}

		public void StopScanDevice() {
			Debug.Log ("StopScanDevice "+devices.Count);
			Schedule.Stop (timerHandler);
			timerHandler = null;
			// onStopScan and doStopScan run only while a scan is active, so repeated calls fire
			// them once.
			if (isScanning) {
				if (onStopScan != null) {
					onStopScan ();
				}
				doStopScan ();
			}
			isScanning = false;
		}

		public void Init() {
			doInit ();
		}

		public void Fini() {
			doFini ();
		}

		protected virtual void doInit() {
		}

		protected virtual void doFini() {
		}

		protected virtual void doStartScan(float scanTime,Action onStopScan,OnDeviceFoundHandle onDeviceFound) {
		}

		protected virtual void doStopScan() {
		}

		public virtual bool isEnable { 
			get {
				return false;
			}
		}

		public virtual void EnableBT() {
		}

		/// <summary>
		/// Counts over devices, not connectDevices.
		/// </summary>
		public int CountDeviceByState(BLEDeviceState s) {
			int count = 0;
			for (int i = 0; i < _devices.Count;i++) {
				if (_devices [i].Status == s)
					count++;
			}
			return count;
		}

		public ObservableCollection<T> devices {
			get {
				return _devices;
			}
		}

		public ObservableCollection<T> connectDevices {
			get {
				return _connectDevices;
			}
		}

		/// <summary>
		/// Linear search by exact address over the found list; the first match wins, and null is
		/// returned if none matches.
		/// </summary>
		public T FindDevice(string address) {
			foreach (var d in devices) {
				if (d.DeviceAddress == address)
					return d;
			}
			return null;
		}
	}
}
