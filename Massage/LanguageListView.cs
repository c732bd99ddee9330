/*
 * Shows a scrollable, single-select list of language strings. Setting ItemsSource subscribes to
 * the collection, so any change rebuilds every cell. Each cell gets its own ItemClickHelper. On
 * tap it records the language in currSelect, highlights its row and resets the row highlighted
 * before, which is tracked through lastCurr.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Massage {
	public class LanguageListView : ContentView {

		private ObservableCollection<string> _itemDataSource;

		StackLayout list;
		public string currSelect;

		/// <summary>
		/// Per-cell tap handler that keeps references to its row's layout and label so it can
		/// restyle them on selection and deselection.
		/// </summary>
		public class ItemClickHelper {
			LanguageListView parent;
			Label label;
			RelativeLayout layout;
			string language = string.Empty;
			public ItemClickHelper(string language, LanguageListView p, RelativeLayout r, Label l) {
				parent = p;
				this.language = language;
				label = l;
				layout = r;
			}

			public void onItemClick(Xamarin.Forms.View sender,Object arg2) {
				parent.currSelect = language;
				layout.BackgroundColor = Color.FromHex ("cce6d6");
				label.TextColor = Color.White;
				// Tapping the row that is already selected keeps it highlighted; only a different
				// previous row is reset.
				if (parent.lastCurr != null && parent.lastCurr != this) {
					parent.lastCurr.layout.BackgroundColor = Color.White;
					parent.lastCurr.label.TextColor = Color.Black;
				}
				parent.lastCurr = this;
			}
		}
		/// <summary>
		/// Helper of the currently highlighted row, null until the first tap.
		/// </summary>
		ItemClickHelper lastCurr;

		/// <summary>
		/// Height of each cell in layout units. It is read when cells are created, so a change
		/// shows at the next rebuild.
		/// </summary>
		public int CellHeight ;


		public LanguageListView () {
			currSelect = string.Empty;
			CellHeight = 50;
			ScrollView scrollView = new ScrollView ();
			StackLayout layout = new StackLayout ();
			layout.Orientation = Xamarin.Forms.StackOrientation.Vertical;
			layout.Spacing = 0;
			layout.BackgroundColor = Color.Transparent;
			list = layout;
			scrollView.Content = layout;

			this.Content = scrollView;
		}

		public ObservableCollection<string> ItemsSource {
			get {
				return _itemDataSource;
			}
			set {
				// Unhooks the old collection so its changes no longer rebuild this list.
				if (_itemDataSource != null) {
					_itemDataSource.CollectionChanged -= onDataChange;
				}
				_itemDataSource = value;
				_itemDataSource.CollectionChanged += onDataChange;
				UpdateItem ();
			}
		}
		void onDataChange (object sender, NotifyCollectionChangedEventArgs e) {
			UpdateItem ();
		}

		public void ClearItem() {
			list.Children.Clear ();
		}

		/// <summary>
		/// Rebuilt cells start unhighlighted, while currSelect keeps the last tapped value.
		/// </summary>
		public void UpdateItem() {
			ClearItem ();
			foreach (var s in _itemDataSource){
				list.Children.Add (CreateCell (s));
			}
		}

		Xamarin.Forms.View CreateCell(string language) {
			ContentView v = new ContentView ();
			v.BackgroundColor = Color.Gray;
			v.HeightRequest = CellHeight;
			v.Padding = new Thickness (0, 0, 0, 0);

			RelativeLayout layout = new RelativeLayout ();
			layout.HeightRequest = CellHeight-1;
			layout.BackgroundColor = Color.White;
			BoxView line = new BoxView ();
			line.Color = Color.FromHex ("d7d7d7");
			// Divider 90% of the row wide, offset 5% from the left and 1 high at the bottom edge;
			// a 400 wide row puts it at x 20 with width 360.
			layout.Children.Add (line,
				Constraint.RelativeToParent((parent) => {
					return parent.Width*0.05f;
				}),
				Constraint.RelativeToParent((parent) => {
					return parent.Height-1;
				}),
				Constraint.RelativeToParent((parent) => {
					return parent.Width*0.9f;
				}),
				Constraint.RelativeToParent((parent) => {
					return 1;
				})
			);
			
			// InputTransparent lets taps on the text reach the row's TapGestureRecognizer.
			Label label = new Label () {
				Text = language,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center,
				InputTransparent = true,
			};
			// The text is indented 20 from the left and fills the remaining width and the full
			// height.
			layout.Children.Add (label,
				Constraint.RelativeToParent((parent) => {
					return 20;
				}),
				Constraint.RelativeToParent((parent) => {
					return 0;
				}),
				Constraint.RelativeToParent((parent) => {
					return parent.Width-20;
				}),
				Constraint.RelativeToParent((parent) => {
					return parent.Height;
				})
			);

			v.Content = layout;
			ItemClickHelper helper = new ItemClickHelper (language, this, layout, label);
			layout.GestureRecognizers.Add (new TapGestureRecognizer (helper.onItemClick));
			return v;
		}

	}
}
