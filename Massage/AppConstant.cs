/*
 * Sets shared layout rectangles from the display's width-to-height ratio. At exactly 2:3 the
 * defaults stay; otherwise a 20-unit status bar is reserved on iOS and the client areas move below
 * it. Init must run before the rectangles are read.
 */
using System;
using Xamarin.Forms;

namespace Massage
{
	public static class AppConstant
	{
		public static Rectangle statusBar = new Rectangle(0, 0, 1, 0);
		public static Rectangle clientArea = new Rectangle(0, 0, 1, 1);
		public static Rectangle mainClientArea = new Rectangle(0, 0, 0, 0);

		public static void Init()
		{
			var c = DependencyService.Get<IDisplaySettings>();
			var width = c.GetWidth();
			var height = c.GetHeight();
			var ratio = width / height;

			if(Math.Abs(ratio - 2f / 3.0f) < 0.0001)
			{
				// 예전버전과 동일하게
			}
			else
			{
				statusBar.Height = Device.OnPlatform<double>(20, 0, 0);
				clientArea.Y = statusBar.Height;
				clientArea.Height = -statusBar.Height;
				mainClientArea.Y = statusBar.Height;
			}

		}
	}
}
