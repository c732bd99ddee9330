/*
 * Builds a button from an AbsoluteLayout holding two stacked images and a label, showing the
 * pressed state by swapping opacities rather than image sources. Touch handling lives outside:
 * callers invoke Press, then Release, and Release raises Clicked only when told the touch was
 * handled. Toggled keeps the pressed image up after release. Each property setter pushes its value
 * to the children at once, and LayoutChildren re-runs every setter on each layout pass, because
 * the proportional TextLayout and ImageLayout rectangles must be rescaled to the current Bounds.
 */
using System;
using Xamarin.Forms;

namespace Massage
{
	public class ImageButton : AbsoluteLayout
	{
        // Create the bindable properties as public static since they can be public
        public static readonly BindableProperty NormalProperty = 
            BindableProperty.Create("Normal", typeof(ImageSource), typeof(ImageButton), default(ImageSource), BindingMode.OneWay);
        public static readonly BindableProperty PressedProperty = 
            BindableProperty.Create("Pressed", typeof(ImageSource), typeof(ImageButton), default(ImageSource), BindingMode.OneWay);
        public static readonly BindableProperty TextProperty = 
            BindableProperty.Create("Text", typeof(string), typeof(ImageButton), string.Empty, BindingMode.OneWay);
        public static readonly BindableProperty TextColorProperty = 
            BindableProperty.Create("TextColor", typeof(Color), typeof(ImageButton), Color.White, BindingMode.OneWay);
        public static readonly BindableProperty TextPressColorProperty = 
            BindableProperty.Create("TextPressColor", typeof(Color), typeof(ImageButton), Color.White, BindingMode.OneWay);
        public static readonly BindableProperty CommandParameterProperty = 
            BindableProperty.Create("CommandParameter", typeof(string), typeof(ImageButton), string.Empty, BindingMode.OneWay);
        public static readonly BindableProperty AspectProperty = 
            BindableProperty.Create("Aspect", typeof(Aspect), typeof(ImageButton), Aspect.Fill, BindingMode.OneWay);
		public static readonly BindableProperty TextYOffsetProperty = BindableProperty.Create("TextYOffset", typeof(float), typeof(ImageButton), default(float), BindingMode.OneWay);

		public static readonly BindableProperty TextFontSizeProperty = BindableProperty.Create("FontSize", typeof(int), typeof(ImageButton), 16, BindingMode.OneWay);
		public static readonly BindableProperty TextBackgroundColorProperty = BindableProperty.Create("TextBackgroundColor", typeof(Color), typeof(ImageButton), Color.Transparent, BindingMode.OneWay);

		/// <summary>
		/// Both layout rectangles are proportions of the button's size; the default 0,0,1,1 covers
		/// the whole button.
		/// </summary>
		public static readonly BindableProperty TextLayoutProperty = BindableProperty.Create("TextLayout", typeof(Rectangle), typeof(ImageButton), new Rectangle(0, 0, 1, 1), BindingMode.OneWay);
		public static readonly BindableProperty ImageLayoutProperty = BindableProperty.Create("ImageLayout", typeof(Rectangle), typeof(ImageButton), new Rectangle(0, 0, 1, 1), BindingMode.OneWay);


        // Define the actual public properties for the class that access the static bindable properties
        public Aspect Aspect
        {
            get { return (Aspect)GetValue(AspectProperty); }
            set
			{
				SetValue(AspectProperty, value);

				// These bindable properties have no change callback, so each wrapper setter copies
				// the value to the child itself; values set through bindings reach the children
				// only when LayoutChildren re-runs the setters.
				normal.Aspect = value;
				pressed.Aspect = value;

			}
        }

        public ImageSource Normal
        {
            get { return (ImageSource)GetValue(NormalProperty); }
            set{
				SetValue(NormalProperty, value);
				normal.Source = value;
			}
        }

        public ImageSource Pressed
        {
            get { return (ImageSource)GetValue(PressedProperty); }
            set{
				SetValue(PressedProperty, value);
				pressed.Source = value;
            }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set{
				SetValue(TextProperty, value); 
				text.Text = value;
				// A null or empty text hides the label entirely.
				text.IsVisible = !string.IsNullOrEmpty(value);
            }
        }

		public int FontSize
		{
			get { return (int)GetValue(TextFontSizeProperty);  }
			set
			{
				SetValue(TextFontSizeProperty, value);
				text.FontSize = value;
			}

		}

        public Color TextColor
        {
            get { return (Color)GetValue(TextColorProperty); }
            set{ 
				SetValue(TextColorProperty, value);
				text.TextColor = value;
            }
        }

		public Color TextBackgroundColor
        {
			get { return (Color)GetValue(TextBackgroundColorProperty); }
            set{ 
				SetValue(TextBackgroundColorProperty, value);
				text.BackgroundColor = value;
            }
        }

        public Color TextPressColor
        {
            get { return (Color)GetValue(TextPressColorProperty); }
            // TextPressColor is only read by Press; there is no child to update here.
            set{ SetValue(TextPressColorProperty, value);
            }
        }

        public float TextYOffset
        {
            get { return (float)GetValue(TextYOffsetProperty); }
            set
            {
				SetValue(TextYOffsetProperty, value);
        	}

        }
        public Rectangle TextLayout
        {
            get { return (Rectangle)GetValue(TextLayoutProperty); }
            set
            {
				SetValue(TextLayoutProperty, value);
				var bounds = Bounds;

				var textlayout = value;
				// Example: with bounds 200 by 100 and a value of 0.1,0.2,0.5,0.5, the label is
				// laid out at 20,20 with size 100 by 50.
				textlayout.X *= bounds.Width;
				textlayout.Y *= bounds.Height;
				textlayout.Width *= bounds.Width;
				textlayout.Height *= bounds.Height;
				text.Layout(textlayout);
        	}
        }
        public Rectangle ImageLayout
        {
            get { return (Rectangle)GetValue(ImageLayoutProperty); }
            set
            {
				SetValue(ImageLayoutProperty, value);

				var bounds = Bounds;
				var imagelayout = value;
				imagelayout.X *= bounds.Width;
				imagelayout.Y *= bounds.Height;
				imagelayout.Width *= bounds.Width;
				imagelayout.Height *= bounds.Height;
				// Both images share one rectangle, so they overlap exactly and the opacity swap
				// shows no shift.
				normal.Layout(imagelayout);
				pressed.Layout(imagelayout);
        	}
        }

        public string CommandParameter
        {
            get { return (string)GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

		bool _toggled = false;
        public bool Toggled
		{
			get
			{
				return _toggled;
			}
			set
			{
				_toggled = value;
				// Toggling swaps the visible image immediately; Release then leaves the pressed
				// image showing while _toggled is true.
				normal.Opacity = _toggled ? 0 : 1;
				pressed.Opacity = _toggled ? 1 : 0;
			}


		}
		Image normal;
		Image pressed;
		Label text;
		public ImageButton()
		{
			normal = new Image ();
			pressed = new Image ();

			normal.Opacity = 1;
			pressed.Opacity = 0;

			normal.BackgroundColor = Color.Transparent;
			pressed.BackgroundColor = Color.Transparent;

			text = new Label ();
			text.VerticalTextAlignment = TextAlignment.Center;
			text.HorizontalTextAlignment = TextAlignment.Center;
			text.IsVisible = false;

			// SizeProportional makes a width and height of 1 mean the full button, while the
			// position stays absolute.
			Children.Add (normal, new Rectangle (0, 0, 1, 1), AbsoluteLayoutFlags.SizeProportional);
			Children.Add (pressed, new Rectangle (0, 0, 1, 1), AbsoluteLayoutFlags.SizeProportional);

			// The label is added last, so it draws above both images.
			Children.Add (text, new Rectangle (0, TextYOffset, 1, 1), AbsoluteLayoutFlags.SizeProportional);
			BackgroundColor = Color.Transparent;
		}


		public void Press()
		{
			// Press shows the pressed image and the press color without raising any event.
			normal.Opacity = 0;
			pressed.Opacity = 1;


			text.TextColor = TextPressColor;
		}

		public event EventHandler Clicked;


		public void Release(bool handled)
		{
			if (!_toggled)
			{
				normal.Opacity = 1;
				pressed.Opacity = 0;
			}
			// The label color returns to TextColor even while toggled, although the image stays
			// pressed.
			text.TextColor = TextColor;

			// Clicked fires after the visuals reset, only when handled is true and a handler is
			// attached; the event args passed are null.
			if (Clicked != null && handled)
				Clicked(this, null);
		}

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            base.LayoutChildren(x, y, width, height);
            // Each wrapper setter is re-run with its own current value, so values that arrived by
            // binding, or before the button had a size, reach the images and label.
            pressed.Aspect = normal.Aspect = Aspect;
            normal.Source = Normal;
            pressed.Source = Pressed;
            TextColor = TextColor;
			TextBackgroundColor = TextBackgroundColor;
            Text = Text;
	        // ImageLayout and TextLayout follow base.LayoutChildren so that their manual Layout
	        // calls override the positions the base pass gave the children.
	        ImageLayout = ImageLayout;
	        TextLayout = TextLayout;
        }


	}
}
