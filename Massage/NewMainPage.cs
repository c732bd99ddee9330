/*
 * Runs a massage session from the page. A slide-in menu picks a mode, whose HTML animation is
 * loaded into the web view and cached. Buttons or a pan gesture set the intensity level (0 to 9),
 * and a minute picker sets the duration. Starting needs a nonzero time and a connected device. It
 * then records an end time, starts every connected device, pushes the mode and level to them, and
 * schedules a stop plus a half-second countdown tick. Stopping reverses all of this. workMode,
 * workLevel, workTime and isWorking are shared by every path.
 */
using System;
using System.Collections.Generic;

using Acr.UserDialogs;
using Massage.BLE;
using Xamarin.Forms;
using Massage.Resx;
using Newtonsoft.Json;
using System.ComponentModel;

namespace Massage {
	public partial class NewMainPage : ContentPage , MassageDevice.MassageListener, ILanguage {

		/// <summary>
		/// 打开模式列表
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void OpenModeList(object sender, EventArgs e) {
			// A TranslationX of 0 means the menu is shown. That case slides it out to 600 and lets
			// touches pass through; otherwise it is placed at 600 and slid in. Calling it with
			// nulls simply toggles.
			if (ModeMenu.TranslationX == 0) {
				modeBack.IsVisible = false;
				ModeMenu.InputTransparent = true;
				ModeMenu.TranslationX = 0;
				ModeMenu.TranslateTo(600, 0);
			} else {
				modeBack.IsVisible = true;
				ModeMenu.InputTransparent = false;
				ModeMenu.TranslationX = 600;
				ModeMenu.TranslateTo(0, 0);
			}
		}
		/// <summary>
		/// 切换模式
		/// </summary>
		void SetMode(object sender, EventArgs e) {
			// A null sender selects mode 0 and highlights mode0. Otherwise the button's
			// CommandParameter is the index into htmls and htmlSrc.
			int index = sender == null ? 0 : int.Parse((sender as ImageButton).CommandParameter);
			if (sender != null) {
				if (lastModeButton != null)
					lastModeButton.Toggled = false;
				lastModeButton = sender as ImageButton;
				lastModeButton.Toggled = true;
			} else {
				mode0.Toggled = true;
				lastModeButton = mode0;
			}

			// Picking the current mode only moves the highlight; the level, page and devices stay
			// as they are.
			if (index == workMode) return;

			// Each mode's HTML source is built on first use and cached by index.
			HtmlWebViewSource src = htmlSrc[index];
			if (src == null) {
				src = new HtmlWebViewSource();
				src.BaseUrl = DependencyService.Get<IBaseUrl>().Get();
				src.Html = DependencyService.Get<IFileLoader>().Load(htmls[index]);
				htmlSrc[index] = src;
			}
			webView.Source = src;

			// On platform 1, doPlayAni runs once after 0.3 s and sends play() or stop() to the new
			// page according to isWorking.
			if (platform == 1) {
				Schedule.Start(
					delayPlayAni,
					null,
					0.3f,
					1
				);
			}
			// A new mode resets the level to 0, pushes both values to the devices, then toggles
			// the menu closed.
			workLevel = 0;
			workMode = index;
			updateDeviceParam();
			OpenModeList(null, null);
		}
		bool delayPlayAni(object d) {
			doPlayAni(null, null);
			return false;
		}
		
		void doPlayAni(object sender, EventArgs e) {
			webView.Eval(isWorking ? "play();" : "stop();");
		}

		void onLeftMenuSlide(object sender, PanUpdatedEventArgs e) {
			double dx = 0;
			// On platform 0, sx is set to the menu's current offset, so TranslationX += dx leaves
			// the menu at TotalX. On platform 1, TotalX is added on each update.
			if (platform == 0) {
				if (e.StatusType == GestureStatus.Started) {
					sx = 0;
				}
				
				if (e.StatusType == GestureStatus.Running) {
					sx = (float)Menu.TranslationX;
					dx = e.TotalX - sx;
				}
			}

			if (platform == 1) {
				dx = e.TotalX;
			}

			if (e.StatusType == GestureStatus.Running) {
				Menu.TranslationX += dx;
				// Clamped so the menu never moves right of its open position.
				if (Menu.TranslationX > 0) {
					Menu.TranslationX = 0;
				}
			}

			if (e.StatusType == GestureStatus.Completed) {
				// On release the menu snaps closed to -400 if dragged past an eighth of its width.
				// For example, a width of 320 gives 40, so an offset of -50 closes it.
				float left = (float)(Menu.Bounds.Width * 0.125);
				Menu.TranslateTo(Menu.TranslationX < -left ? -400 : 0, 0);
			}
		}

		/// <summary>
		/// 关闭菜单
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void closeMenu(object sender, EventArgs e) {
			OpenMenu(null, null);
		}
		/// <summary>
		/// 调整力度
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void AddLevel(object sender, EventArgs e) {
			workLevel++;
			// Level stays within 0 to 9 and is shown as 1 to 10.
			if (workLevel >= 10) {
				workLevel = 9;
			}
			updateDeviceParam();
			Debug.Log("AddLevel");
		}
		void SubLevel(object sender, EventArgs e) {
			workLevel--;
			if (workLevel <= 0) {
				workLevel = 0;
			}
			updateDeviceParam();
			Debug.Log("SubLevel");
		}
		/// <summary>
		/// 开始或停止
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void TogglePlay(object sender, EventArgs e) {
			// Alerts appear only while the app is active. A zero time is checked before
			// connection.
			if (!isWorking) {
				if ((int)workTime == 0) {
					if (App.instance.isActive) {
						UserDialogs.Instance.Alert(new AlertConfig {
							Message = Massage.Resx.Resources.Main_NeedSetTime,
							OkText = Massage.Resx.Resources.Main_Confirm,
							OnAction = App.OnAction
						});
					}
				} else if (!HasConnectDevice()) {
					if (App.instance.isActive) {
						UserDialogs.Instance.Alert(new AlertConfig {
							Message = Massage.Resx.Resources.Main_NeedConnectDevice,
							OkText = Massage.Resx.Resources.Main_Confirm,
							OnAction = App.OnAction
						});
					}
				} else {
					StartMassage();
				}
			} else {
				StopMassage();
			}
		}
		bool HasConnectDevice() {
			if (manager.connectDevices.Count != 0) {
				// Null entries are skipped. One connected device is enough.
				foreach (var d in manager.connectDevices) {
					if (d == null) continue;
					if (d.IsConnected) return true;
				}
			}

			return false;
		}

		public void StartMassage() {
			// All UI and device work runs on the main thread, and isWorking becomes true last.
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
				endTime = DateTime.Now.AddSeconds(workTime);

				Debug.Log("start   " + endTime);

				webView.Eval("play();");
				Stop.Opacity = 1;
				Play.Opacity = 0;

				startAll();
				updateDeviceParam();
				startTimeout();

				isWorking = true;
			});
		}
		void startTimeout() {
			// Old schedules are cancelled first, so a restart from OnTimeChanged does not leave a
			// second stop or tick running. The stop fires after workTime+1 seconds; the tick
			// repeats every 0.5 s.
			stopTimeout();
			working = Schedule.Start(
				doStop,
				null,
				workTime + 1,
				0
			);
			tick = Schedule.Start(
				onWorkTick,
				null,
				0.5f,
				-1
			);
		}

		bool onWorkTick(object d) {
			if (!isWorking) return true;

			// The remaining time is recomputed from endTime rather than decremented, and floored
			// at 0. For example, 125.4 s selects minute 2 and shows "02" and "05".
			workTime = (float)endTime.Subtract(DateTime.Now).TotalSeconds;
			if (workTime < 0) workTime = 0;

			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
				int min = (int)workTime / 60;
				MintuePicker.SelectItem(min);
				updateTimeText();
			});

			return true;
		}

		void updateTimeText() {
			int min = (int)workTime / 60;
			int ss = (int)workTime % 60;
			Mintue.Text = string.Format("{0:d2}", min);
			Second.Text = string.Format("{0:d2}", ss);
		}

		bool doStop(object d) {
			StopMassage();
			return false;
		}
		void stopTimeout() {
			if (working != null) {
				Schedule.Stop(working);
				working = null;
			}
			if (tick != null) {
				Schedule.Stop(tick);
				tick = null;
			}
		}

		public void StopMassage() {
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
				webView.Eval("stop();");
				Stop.Opacity = 0;
				Play.Opacity = 1;

				isWorking = false;

				stopAll();
				stopTimeout();
			});
		}

		void onDevicePropertyChanged(object sender, PropertyChangedEventArgs e) {
			MassageDevice device = sender as MassageDevice;
			// Only a device reporting OnSkin false during a session stops it. "Beat" events also
			// refresh the countdown.
			if (e.PropertyName == "OnSkin" &&
				isWorking &&
				!device.OnSkin) {
				StopMassage();
				Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
					UserDialogs.Instance.Alert(new AlertConfig {
						Message = Massage.Resx.Resources.Main_LeaveSkin,
						OkText = Massage.Resx.Resources.Main_Confirm,
						OnAction = App.OnAction
					});
				});
			}
			if (e.PropertyName == "Beat") {
				onWorkTick(null);
			}
		}

		void startAll() {
			// Iterates over a copy of connectDevices. Handlers attached here are detached in
			// stopAll.
			List<MassageDevice> list = new List<MassageDevice>(manager.connectDevices);
			foreach (var d in list) {
				d.PropertyChanged += onDevicePropertyChanged;
				d.Start();
			}
		}

		void stopAll() {
			List<MassageDevice> list = new List<MassageDevice>(manager.connectDevices);
			foreach (var d in list) {
				if (d == null) continue;
				d.PropertyChanged -= onDevicePropertyChanged;
				// Only devices still connected and working are told to stop.
				if (d.IsConnected && d.IsWorking) {
					d.Stop();
				}
			}
		}

		void updateDeviceParam() {
			LevelCursorLabel.Text = (workLevel + 1).ToString();
			// The cursor offset is the level times the spacing of the first two dots. For example,
			// spacing 30 and level 3 give 90. Dots below the level turn red, so level 0 shows
			// none.
			float w = (float)(Dot1.Bounds.X - Dot0.Bounds.X);
			float cx = workLevel * w;

			LevelCursor.TranslationX = cx;
			LevelCursorLabel.TranslationX = cx;

			for (int i = 0; i < 10; i++) {
				red[i].Opacity = 0;
				white[i].Opacity = 1;
			}

			for (int i = 0; i < workLevel; i++) {
				red[i].Opacity = 1;
				white[i].Opacity = 0;
			}

			List<MassageDevice> list = new List<MassageDevice>(manager.connectDevices);
			foreach (var d in list) {
				d.Mode = workMode;
				d.Level = workLevel;
			}
		}

		/// <summary>
		/// The minute label is hidden while dragging; OnTimeChanged shows it again.
		/// </summary>
		void OnTimeDragStart() {
			Mintue.Opacity = 0;
		}
		/// <summary>
		/// 当时间发生更改时，更新timeout()
		/// </summary>
		void OnTimeChanged(ListPicker list, int i) {
			Debug.Log("OnTimeChanged " + i);

			string m = list.items[i];
			float oldTime = workTime;
			//根据滑动的值，更改时间
			workTime = int.Parse(m) * 60;
			Mintue.Opacity = 1;

			if (isWorking) {
				// During a session the seconds of the old remaining time are kept. For example,
				// 185 s with 5 picked gives 305 s, then endTime and the schedules restart.
				workTime += oldTime % 60;
				endTime = DateTime.Now.AddSeconds(workTime);
				startTimeout();
			}

			updateTimeText();
		}

		void DragLevel(Object sender, PanUpdatedEventArgs e) {
			double dx = 0;
			if (platform == 0) {
				if (e.StatusType == GestureStatus.Started) {
					sx = 0;
				}
				if (e.StatusType == GestureStatus.Running) {
					dx = e.TotalX - sx;
				}
			}
			if (platform == 1) {
				dx = e.TotalX;
			}


			if (e.StatusType == GestureStatus.Running) {
				int last = workLevel;
				float w = (float)(Dot1.Bounds.X - Dot0.Bounds.X);

				// At most one step happens per update, once the drag exceeds one dot spacing.
				if (dx < -w) {
					workLevel--;
				} else if (dx > w) {
					workLevel++;
				}

				if (workLevel < 0) {
					workLevel = 0;
				}
				if (workLevel > 9) {
					workLevel = 9;
				}

				// On platform 0, sx advances by one spacing only when the level actually changed.
				// With w=30, TotalX 35 steps up and sets sx=30, and TotalX 65 steps again. At the
				// 0 or 9 limits sx stays put.
				if (platform == 0) {
					if (last != workLevel) {
						if (dx < -w) {
							sx -= w;
						} else if (dx > w) {
							sx += w;
						}
					}
				}

				updateDeviceParam();
			}

		}
	}

}
