/*
 * Adds massage session control to a BLE device: mode, level, work, pause and battery state, each
 * raising PropertyChanged. Start and Stop bracket a session and tell massageListener, while
 * subclasses do the device work through doStart, doStop, doPause, doResume and applyChange.
 * Changing Mode or Level during a session resends the settings through applyChange.
 */
using System;

namespace Massage.BLE {
	public class MassageDevice : BLEDeviceBase {

		public static string[] modes = new string[7]{"自动","刮痧","推拿","针灸","按摩","火罐","捶击"};
		/// <summary>
		/// Maps a mode name to its index in modes; an unknown name falls back to 0, the first
		/// entry.
		/// </summary>
		static public int GetMode(string m) {
			int index = Array.IndexOf (modes, m);
			if (index >= 0)
				return index;
			return 0;
		}

		public interface MassageListener {
			void OnStart (MassageDevice device);
			void OnStop (MassageDevice device);
		}

		protected Schedule.ScheduleObject timerHandler;
		protected Schedule.ScheduleObject tickHandle;

		public MassageListener massageListener;

		private int _mode;
		private int _level;
		private int _battery = 56;
		private bool _isWorking;
		private int _beat;
		private bool _onSkin;

		public MassageDevice () : base() {
		}

		public override string ToString() {
			return string.Format ("{7}\n[MassageDevice: Mode={0}, Level={1}, Battery={2}, IsWorking={3}, Beat={4}, OnSkin={5}, IsPause={6}]", Mode, Level, Battery, IsWorking, Beat, OnSkin,IsPause,base.ToString());
		}

		public int Mode {
			get {
				return _mode;
			}
			set {
				// Assigning the same value does nothing. A real change reaches the device at once
				// only while working; otherwise it is applied by doStart at the next Start.
				if (_mode != value) {
					_mode = value;
					OnPropertyChanged ("Mode");
					if (IsWorking) {
						applyChange ();
					}
				}
			}
		}
		public int Level {
			get {
				return _level;
			}
			set {
				if (_level != value) {
					_level = value;
					OnPropertyChanged ("Level");
					if (IsWorking) {
						applyChange ();
					}
				}	
			}
		}

		protected virtual void applyChange() {
		}

		public int Battery {
			get {
				return _battery;
			}		
			protected set {
				_battery = value;
				OnPropertyChanged ("Battery");
			}
		}
		public bool IsWorking {
			get  {
				return _isWorking;
			}		
			protected set {
				_isWorking = value;
				OnPropertyChanged ("IsWorking");
			}
		}

		public int Beat {
			get  {
				return _beat;
			}	
			protected set {
				_beat = value;
				OnPropertyChanged ("Beat");
			}
		}
		public bool OnSkin {
			get {
				return _onSkin;
			}		
			protected set {
				_onSkin = value;
				OnPropertyChanged ("OnSkin");
				Debug.Log ("OnSkin   "+value);
			}
		}

		/// <summary>
		/// Restarting ends the running session first, so the listener gets OnStop before the new
		/// OnStart.
		/// </summary>
		public void Start() {
			if (IsWorking)
				Stop ();
			doStart (onStart);
		}

		/// <summary>
		/// The listener hears OnStop before doStop runs, and IsWorking is cleared last; a second
		/// Stop does nothing.
		/// </summary>
		public void Stop() {
			if (IsWorking) {
				if (massageListener != null) {
					massageListener.OnStop (this);
				}
				doStop ();
				IsWorking = false;
			}
		}

		/// <summary>
		/// The listener's OnStart runs while IsWorking is still false.
		/// </summary>
		void onStart() {
			if (massageListener != null) {
				massageListener.OnStart (this);
			}
			IsWorking = true;
		}

		/// <summary>
		/// The base version starts at once and then applies Mode and Level; an override can call
		/// onStart whenever the session actually begins.
		/// </summary>
		protected virtual void doStart(Action onStart) {
			if (onStart != null)
				onStart ();
			applyChange ();
		}

		protected virtual void doStop() {
		}

		bool _doStop(object data) {
			Stop ();
			return false;
		}

		private bool _isPause = false;
		public bool IsPause {
			get {
				return _isPause;
			}
			protected set {
				_isPause = value;
				OnPropertyChanged ("IsPause");
			}
		}

		/// <summary>
		/// Sets the pause flag on both schedule entries, which freezes their countdown in Schedule
		/// without removing them; it does nothing unless working.
		/// </summary>
		public void Pause() {
			if (IsWorking) {
				IsPause = true;
				timerHandler.pause = true;
				tickHandle.pause = true;
				doPause ();
			}
		}

		/// <summary>
		/// Reverses Pause in the opposite order, so the device resumes before the timers count down
		/// again.
		/// </summary>
		public void Resume() {
			if (IsWorking) {
				doResume ();
				timerHandler.pause = false;
				tickHandle.pause = false;
				IsPause = false;
			}
		}

		protected virtual void doPause() {			
		}

		protected virtual void doResume() {			
		}
	}
}
