using System;
using Xamarin.Forms;

namespace Massage
{
	/// <summary>
	/// A vertical list of minutes, item i holding minute i; the selected item sits in the middle
	/// with its neighbours above and below. A drag moves one item per ItemHeight of travel, a swipe
	/// SwipeStep items; onItemChanged is raised when the user's gesture ends.
	/// </summary>
	public class ListPicker : ContentView
	{
		public enum SwipeType { up, down }

		public delegate void OnItemChanged(ListPicker picker, int index);
		public event OnItemChanged onItemChanged;
		public event Action onItemDragStart;

		public string[] items = new string[61];
		const double ItemHeight = 30;
		const int SwipeStep = 5;

		int selected;
		int dragStartItem;
		float dragY;
		Label[] labels = new Label[3];

		public ListPicker()
		{
			for (int i = 0; i < items.Length; i++)
				items[i] = i.ToString();

			var list = new StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
			for (int i = 0; i < labels.Length; i++) {
				labels[i] = new Label {
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Center,
					HeightRequest = ItemHeight,
					TextColor = i == 1 ? Color.White : Color.FromHex("F4B6C1"),
					InputTransparent = true
				};
				list.Children.Add(labels[i]);
			}
			Content = list;
			show();
		}

		/// <summary>
		/// Moves to the item without raising onItemChanged.
		/// </summary>
		public void SelectItem(int index)
		{
			selected = Math.Max(0, Math.Min(items.Length - 1, index));
			show();
		}

		public void StartDrag()
		{
			dragStartItem = selected;
			dragY = 0;
			if (onItemDragStart != null)
				onItemDragStart();
		}

		/// <summary>
		/// dy is the finger's move since the last call; moving up shows later minutes.
		/// </summary>
		public void Drag(float dx, float dy)
		{
			dragY += dy;
			SelectItem(dragStartItem - (int)Math.Round(dragY / ItemHeight));
		}

		public void EndDrag()
		{
			raiseChanged();
		}

		public void Swipe(SwipeType type)
		{
			SelectItem(selected + (type == SwipeType.up ? SwipeStep : -SwipeStep));
			raiseChanged();
		}

		void raiseChanged()
		{
			if (onItemChanged != null)
				onItemChanged(this, selected);
		}

		void show()
		{
			for (int i = 0; i < labels.Length; i++) {
				int item = selected - 1 + i;
				labels[i].Text = item >= 0 && item < items.Length ? items[item] : string.Empty;
			}
		}
	}
}
