/*
 * Holds the observable connection state of one BLE device and runs a connect attempt with a
 * timeout. Connect arms a Schedule one-shot, sets Connecting and calls the ConnectImpl hook.
 * Whoever completes the link reports back through OnConnect or OnDisconnect. These update Status
 * and IsConnected, run the OnConnectImpl or OnDisconnectImpl hook and then notify the listener.
 * Every property setter raises PropertyChanged so bound views refresh, and Status also keeps the
 * prior value in LastStatus.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace Massage.BLE {
	public class BLEDeviceBase : INotifyPropertyChanged {
		/// <summary>
		/// Previous Status value, overwritten on every Status assignment, even when the new value
		/// equals the old one.
		/// </summary>
		public BLEDeviceState LastStatus;
		protected IBLEDeviceBaseListener listener;
		BLEDeviceState _Status;
		bool _isConnect;
		string _deviceAddress = string.Empty;
		string _deviceName = string.Empty;
		int _rssi;
		string _uuid = string.Empty;
		/// <summary>
		/// Seconds Connect waits before reporting TimeOut; passed to Schedule as the interval.
		/// </summary>
		int _timeOut = 15;

		/// <summary>
		/// Handle of the pending connect timeout; stopping it again after it fired or was stopped
		/// only re-flags it in Schedule.
		/// </summary>
		Schedule.ScheduleObject timeout;

		public BLEDeviceBase() {
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged == null)
				return;
			PropertyChanged (this, new PropertyChangedEventArgs (propertyName));
		}

		public void Connect() {
			// Arms a one-shot timeout of TimeOut seconds (15 by default), which a successful
			// OnConnect stops; if IsConnected is not set by then, the device is failed with TimeOut.
			timeout = Schedule.Start (onTimeout, null, TimeOut, 1);
			Status = BLEDeviceState.Connecting;
			ConnectImpl ();
		}

		/// <summary>
		/// Cancels a pending connect timeout so it cannot report TimeOut later, and sets Ready
		/// before the DisconnectImpl hook runs; IsConnected is left for OnDisconnect to clear.
		/// </summary>
		public void Disconnect() {
			if (timeout != null) {
				Schedule.Stop (timeout);
			}
			Status = BLEDeviceState.Ready;
			DisconnectImpl ();
		}

		protected virtual void ConnectImpl () {
		}

		protected virtual void DisconnectImpl(){
		}

		/// <summary>
		/// Runs once after TimeOut seconds, and returning false ends the schedule; a device that
		/// connected in time is left alone.
		/// </summary>
		bool onTimeout (object d) {			
			if (!IsConnected) {
				OnConnect (BLEDeviceError.TimeOut);
			}
			return false;
		}

		public void SetListener(IBLEDeviceBaseListener listener) {
			this.listener = listener;
		}

		/// <summary>
		/// Completion point of a connect attempt. On success the timeout is cancelled; on any
		/// error, including TimeOut from onTimeout, Status drops back to Ready while IsConnected
		/// keeps its value. The subclass hook runs before the listener.
		/// </summary>
		public void OnConnect(BLEDeviceError error) {
			Debug.Log ("OnConnect  "+error);
			if (error == BLEDeviceError.None) {
				Schedule.Stop (timeout);
				Status = BLEDeviceState.Connected;
				IsConnected = true;
			} else {
				Status = BLEDeviceState.Ready;
			}	
			OnConnectImpl (error);
			if (listener != null) {
				listener.OnConnect (this, error);
			}
		}

		public void OnDisconnect(BLEDeviceError error) {
			Debug.Log ("OnDisconnect  "+error);
			IsConnected = false;
			// Unknown marks an unexpected loss as Lost and None is a clean disconnect to Ready;
			// any other error leaves Status as it was.
			if (error == BLEDeviceError.Unknown) {
				Status = BLEDeviceState.Lost;
			} else if(error == BLEDeviceError.None) {
				Status = BLEDeviceState.Ready;
			}	
			OnDisconnectImpl (error);
			if (listener != null) {
				listener.OnDisconnect (this, error);
			}
		}

		public virtual void OnConnectImpl(BLEDeviceError error) {
		}

		public virtual void OnDisconnectImpl(BLEDeviceError error) {
		}

		public BLEDeviceState Status {
			get {
				return _Status;
			}
			protected set {
				// For example, Connect on a Ready device leaves LastStatus Ready and Status
				// Connecting.
				LastStatus = _Status;
				_Status = value;
				OnPropertyChanged ("Status");
			}
		}
		public bool IsConnected {
			get {
				return _isConnect;
			}
			protected set {
				_isConnect = value;
				OnPropertyChanged ("IsConnected");
			}
		}

		public string DeviceAddress {
			get {
				return _deviceAddress;
			}
			protected set {
				_deviceAddress = value;
				OnPropertyChanged ("DeviceAddress");
			}
		}

		public string DeviceName {
			get {
				return _deviceName;
			}
			protected set {
				_deviceName = value;
				OnPropertyChanged ("DeviceName");
			}
		}
		public int RSSI {
			get {
				return _rssi;
			}
			protected set {
				_rssi = value;
				OnPropertyChanged ("RSSI");
			}
		}

		public string UUID {
			get {
				return _uuid;
			}
			protected set {
				_uuid = value;
				OnPropertyChanged ("UUID");
			}
		}

		public int TimeOut {
			get {
				return _timeOut;
			}
			protected set {
				_timeOut = value;
				OnPropertyChanged ("TimeOut");
			}
		}

		public override string ToString() {
			return string.Format ("[BLEDeviceBase: IsConnected={0}, DeviceAddress={1}, DeviceName={2}, RSSI={3}, UUID={4} Status={5}]", IsConnected, DeviceAddress, DeviceName, RSSI, UUID,Status.ToString());
		}
	}
}
