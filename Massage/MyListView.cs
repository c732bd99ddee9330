/*
 * Shows a scrollable list of MassageDevice items in two sections, connected first and not
 * connected second, each with a header row, one row per device and a blank spacer. Assigning
 * ItemsSource subscribes to the collection's change events, and every change rebuilds the whole
 * view through updateItem, which first empties both the stack and the grouping dictionary. Each
 * device row binds its battery and status labels to the device. A tap goes through an
 * ItemClickHelper, which asks for confirmation before raising OnItemButtonClick for a connected
 * device. The converters at the end map connection flags or BLE states to colors and localized
 * text.
 */
using System;
using System.Collections.ObjectModel;
using Massage.BLE;
using Xamarin.Forms;
using System.Collections.Generic;
using Massage.Resx;
using System.Globalization;
using Xamarin;
using Acr.UserDialogs;

namespace Massage
{
	public class MyListView : ContentView
	{
		private ObservableCollection<MassageDevice> _itemDataSource;
		public DeviceListPage deviceList;
		StackLayout list;
		/// <summary>
		/// Maps a localized section title to its devices, in source order; it is rebuilt from
		/// scratch on every updateItem.
		/// </summary>
		Dictionary<String, List<MassageDevice>> groups = new Dictionary<string, List<MassageDevice>>();

		static Color lineColor = Color.FromHex("d7d7d7");

		/// <summary>
		/// Device.OnPlatform yields the same file on every platform, and all rows share this one
		/// source.
		/// </summary>
		public FileImageSource btImgSrc = ImageSource.FromFile (Device.OnPlatform ("icon_torrilio.png", "icon_torrilio.png", "icon_torrilio.png")) as FileImageSource;
		public FileImageSource tickImgSrc = ImageSource.FromFile (Device.OnPlatform ("icon_tick.png", "icon_tick.png", "icon_tick.png")) as FileImageSource;
		
		public MyListView()
		{
			list = new StackLayout 
			{ 
				Orientation = StackOrientation.Vertical, 
				Spacing=0,
				BackgroundColor=Color.Transparent
			};

			ScrollView scrollView = new ScrollView
			{
				Content = list
			};
			this.Content = scrollView;
		}

		public ObservableCollection<MassageDevice>  ItemsSource {
			// The old collection is unsubscribed so its changes no longer trigger rebuilds. The
			// new value must be non-null, since the handler is attached to it without a check.
			set {
				if (_itemDataSource != null) {
					_itemDataSource.CollectionChanged -= onDataChange;
				}
				_itemDataSource = value;
				_itemDataSource.CollectionChanged +=onDataChange;
				updateItem ();
			}
			get { 
				return _itemDataSource;
			}
		}

		/// <summary>
		/// Every change kind (add, remove, replace, reset) leads to a full rebuild rather than an
		/// incremental edit.
		/// </summary>
		void onDataChange(object sender,System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			updateItem ();
		}

		/// <summary>
		/// groups must be emptied together with the views, or updateItem's TryGetValue would append
		/// devices to stale lists from the previous build.
		/// </summary>
		public void ClearItem(){
			list.Children.Clear ();
			groups.Clear ();
		}

		public void updateItem()
		{
			ClearItem ();

			// When the owning page's BLE manager is disabled, the list is left empty. A null
			// deviceList skips this check and the scan toggle.
			if (deviceList != null && !deviceList.bleManager.isEnable) {
				return;
			}

			// Requires ItemsSource to be set already; with one or more devices the page's scan
			// indicator is hidden.
			if (this.ItemsSource.Count > 0 && deviceList != null) {
				deviceList.SetScanVisible (false);
			}

			// Index 0 is the connected title and index 1 the not-connected title; this order also
			// sets the render order of the sections.
			string[] titles = {Resx.Resources.Device_Connected,Resx.Resources.Device_NotConnected};

			// Example: source [A not connected, B connected, C not connected] gives connected [B]
			// and not connected [A, C], rendered as header, B, spacer, header, A, C, spacer.
			foreach (MassageDevice d in this.ItemsSource) {
				List<MassageDevice> group = null;
				string groupString = titles[d.IsConnected ? 0 : 1];
				if (!groups.TryGetValue (groupString, out group)) {
					groups.Add (groupString, group = new List<MassageDevice> ());
				}
				group.Add (d);
			}


			// A section with no devices has no dictionary entry, so it gets no header and no
			// spacer.
			for (int i = 0; i < 2; i++) {
				string groupString = titles [i];
				List<MassageDevice> group = null;
				if (groups.TryGetValue (groupString, out group)) {
					list.Children.Add (CreateGroup(groupString));

					foreach (MassageDevice d in group) {
						list.Children.Add (CreateCell (d));
					}

					list.Children.Add (CreateSpace());
				}
			}
		}

		/// <summary>
		/// The gap after each section is one full CellHeight tall (50 by default).
		/// </summary>
		View CreateSpace()
		{
			return new ContentView {
				HeightRequest=CellHeight,
				BackgroundColor=Color.Transparent
			};
		}
		
		View CreateGroup (string s)
		{
			// Headers are half a row tall (25 by default), with a 1-unit divider along the bottom
			// and the label filling all but the last 10 units of width.
			var cell = new ContentView { BackgroundColor = Color.White, HeightRequest = CellHeight / 2 };
			var box = new RelativeLayout ();
			var label = new Label{ Text = s, TextColor = Color.Silver, FontSize = 14, BackgroundColor = Color.Transparent ,HorizontalTextAlignment=TextAlignment.Start,VerticalTextAlignment=TextAlignment.Start};
			
			box.Children.Add (new BoxView { Color = lineColor },
			                  Constraint.RelativeToParent ((parent) => {
				return 0;
			}),
			                  Constraint.RelativeToParent ((parent) => {
				return parent.Height - 1;
			}),
			                  Constraint.RelativeToParent ((parent) => {
				return parent.Width;
			}),
			                  Constraint.RelativeToParent ((parent) => {
				return 1;
			}));

			
			box.Children.Add (label,
			                   Constraint.RelativeToParent ((parent) => {
				return 0;
			}),
			                   Constraint.RelativeToParent ((parent) => {
				return 0;
			}),
			                   Constraint.RelativeToParent ((parent) => {
				return parent.Width - 10;
			}),
			                   Constraint.RelativeToParent ((parent) => {
				return parent.Height;
			})
			                   );
			
			cell.Content = box;

			return cell;
		}

		View CreateCell (MassageDevice device)
		{
			// Layout example for a 360 by 50 row: the icon is 28 by 28 at x 10, y (50-28)*0.5 =
			// 11. The name spans x 35 to 265 and the battery line sits under it at y 36. The
			// status spans x 240 to 330 and the tick is at x 310.
			var cell = new ContentView { HeightRequest = CellHeight};

			var box = new RelativeLayout ();
			box.HeightRequest = CellHeight;
			box.BackgroundColor = Color.White;
			// One helper per row captures that row's device, so the shared tap handler knows which
			// device was tapped.
			var itemClick = new ItemClickHelper (device, this.OnItemButtonClick);
			box.GestureRecognizers.Add (new TapGestureRecognizer (
				(sender, arg2) => itemClick.onItemClick (sender, arg2)
			));
				
			// Child views are input-transparent so taps reach the recognizer on the enclosing
			// layout.
			var name = new Label { Text = device.DeviceName, VerticalTextAlignment = TextAlignment.Center, InputTransparent = true };
			var battery = new Label {
				VerticalTextAlignment = TextAlignment.Center,
				InputTransparent=true,
				IsVisible=false
			};
			// Resx.Resources.Device_Battery is the binding string format applied to the Battery value.
			battery.SetBinding (Label.TextProperty, new Binding ("Battery", BindingMode.OneWay, null, null, Resx.Resources.Device_Battery, device));
			// The battery text appears only while the device reports IsConnected, and it follows
			// later changes through the binding.
			battery.SetBinding (Label.IsVisibleProperty, new Binding ("IsConnected", BindingMode.OneWay, null, null, null, device));
			battery.TextColor = Color.Silver;
			battery.FontSize = 9;
			var btimg = new Image { InputTransparent = true };
			btimg.Source = btImgSrc;
			var status = new Label { TextColor = Color.Silver, VerticalTextAlignment = TextAlignment.Center ,HorizontalTextAlignment=TextAlignment.End};
			// The status text tracks the device's Status live, converted to localized text by
			// ConnectStatusTextConverter.
			status.SetBinding (Label.TextProperty, new Binding ("Status", BindingMode.OneWay, new ConnectStatusTextConverter (), null, null, device));
			var tickimg = new Image { InputTransparent = true };
			tickimg.Source = tickImgSrc;

			box.Children.Add (new BoxView { Color = lineColor },
				Constraint.RelativeToParent ((parent) => {
					return 0;
				}),
				Constraint.RelativeToParent ((parent) => {
					return parent.Height - 1;
				}),
				Constraint.RelativeToParent ((parent) => {
					return parent.Width;
				}),
				Constraint.RelativeToParent ((parent) => {
					return 1;
				}));
				
			box.Children.Add (btimg,
				Constraint.RelativeToParent ((parent) => {
					return 10;
				}),
				Constraint.RelativeToParent ((parent) => {
					return (parent.Height-28)*0.5;
				}), 
				Constraint.RelativeToParent ((parent) => {
					return 28;
				}),
				Constraint.RelativeToParent ((parent) => {
					return 28;
				}));
			box.Children.Add (name,
				Constraint.RelativeToParent ((parent) => {
					return 35;
				}),
				Constraint.RelativeToParent ((parent) => {
					return 0;
				}),
				Constraint.RelativeToParent ((parent) => {
					return parent.Width - 130;
				}), 
				Constraint.RelativeToParent ((parent) => {
					return parent.Height;
				})
			);
			box.Children.Add (battery,
				Constraint.RelativeToParent ((parent) => {
					return 35;
				}),
				Constraint.RelativeToParent ((parent) => {
					return 36;
				}), 
				Constraint.RelativeToParent ((parent) => {
					return parent.Width - 130;
				}),
				Constraint.RelativeToParent ((parent) => {
					return 10;
				})
			);

			box.Children.Add (status,
				Constraint.RelativeToParent ((parent) => {
					return parent.Width - 120;
				}),
				Constraint.RelativeToParent ((parent) => {
					return 0;
				}), 
				Constraint.RelativeToParent ((parent) => {
					return 90;
				}),
				Constraint.RelativeToParent ((parent) => {
					return parent.Height;
				})
			);
			box.Children.Add (tickimg,
				Constraint.RelativeToParent ((parent) => {
					return parent.Width - 50;
				}),
				Constraint.RelativeToParent ((parent) => {
					return (parent.Height-28)*0.5;
				}), 
				Constraint.RelativeToParent ((parent) => {
					return 28;
				}),
				Constraint.RelativeToParent ((parent) => {
					return 28;
				})
			);
			// Unlike the bound labels, this is read once. Later IsConnected changes do not move
			// the tick or regroup the row until the list is rebuilt.
			tickimg.IsVisible = device.IsConnected;

			cell.Content = box;

			return cell;
		}

		private void onItemClick(View sender,object arg2)
		{

		}

		public class ItemClickHelper
		{
			MassageDevice device = null;
			public ItemClickHelper(MassageDevice device,OnItemButtonClickAction OnItemButtonClick)
			{
				this.device = device;
				this.OnItemButtonClick = OnItemButtonClick;
			}

			/// <summary>
			/// Holds the owner's handler captured at construction; tapping raises it with this
			/// helper's device.
			/// </summary>
			private event MyListView.OnItemButtonClickAction OnItemButtonClick;

			public void onItemClick(View sender,object arg2)
			{
				// A connected device needs the app to be active and the user to confirm through a
				// dialog before the handler runs. A disconnected device raises the handler at
				// once.
				if (device.IsConnected) {
					if (!App.instance.isActive) {return;}
					UserDialogs.Instance.Confirm (new ConfirmConfig () {
						Title=string.Empty,
						Message = Resx.Resources.Device_Disconnect,
						OkText = Resx.Resources.Main_Confirm,
						CancelText = Resx.Resources.Device_Cancel,
						OnAction=(c)=>{
							if(c){
								if (OnItemButtonClick != null) {
									OnItemButtonClick (device);
								}
							}
						}
					});
				} else {
					if (OnItemButtonClick != null) {
						OnItemButtonClick (device);
					}
				}
			}
		}

		public delegate void OnItemButtonClickAction(MassageDevice d);
		public event OnItemButtonClickAction OnItemButtonClick;

		void onButtonClick(object sender,EventArgs e)
		{
			if (OnItemButtonClick != null) {
				// The button's CommandParameter becomes the device argument; a parameter that is
				// not a MassageDevice arrives as null.
				OnItemButtonClick ((sender as Button).CommandParameter as MassageDevice);
			}
		}

		ViewCell _itemDateTemplate;
		public ViewCell ItemDateTemplate
		{
			get{
				return _itemDateTemplate;
			}

			set{
				_itemDateTemplate = value;
			}
		}

		/// <summary>
		/// Shared by headers, rows and spacers, so it must be set before a rebuild to take effect.
		/// </summary>
		public int CellHeight = 50;
	}

	public class ConnectBGColorConverter : IValueConverter
	{
		public ConnectBGColorConverter()
		{
		}
		public object Convert (object value, Type targetType, object parameter, CultureInfo culture)
		{
			// value must be a bool: true gives red and false gives lime.
			var isConnect = (bool)value;
			return isConnect?Color.Red:Color.Lime;
		}
		
		public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Conversion is one-way only; going back always yields null.
			return null;
		}
	}

	public class ConnectTextConverter : IValueConverter
	{
		public ConnectTextConverter()
		{
			
		}
		public object Convert (object value, Type targetType, object parameter, CultureInfo culture)
		{
			var isConnect = (bool)value;
			// true gives the Device_Off text and false gives the Device_On text.
			return isConnect?Resx.Resources.Device_Off:Resx.Resources.Device_On;
		}
		
		public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}

	public class ConnectStatusTextConverter : IValueConverter
	{
		public ConnectStatusTextConverter()
		{
			
		}
		public object Convert (object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Ready gives the not-connected text and Connecting gives the connecting text.
			// Connected, Lost and any other state give an empty string.
			var status = (BLEDeviceState)value;
			if (status == BLEDeviceState.Ready) {
				return Resx.Resources.Device_NotConnect;
			} else if (status == BLEDeviceState.Connecting) {
				return Resx.Resources.Device_Connecting;
			} else if (status == BLEDeviceState.Connected) {
				return string.Empty;
			} else if (status == BLEDeviceState.Lost) {
				return string.Empty;
			}
			return String.Empty;
		}
		
		public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}


}
