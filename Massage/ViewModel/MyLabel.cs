using Xamarin.Forms;

namespace Massage.ViewModel
{
	/// <summary>
	/// The Label that MyLabelRenderer draws on Android.
	/// </summary>
	public class MyLabel : Label
	{
	}
}
