namespace Massage.Droid
{
	/// <summary>
	/// The resource ids, as the Android build keeps them for Resources/.
	/// </summary>
	public partial class Resource
	{
		public partial class Drawable
		{
			public const int icon = 0x7f020000;
		}
	}
}
