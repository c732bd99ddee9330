using System;
using Xamarin.Forms;

namespace Massage
{
	/// <summary>
	/// One AbsoluteLayoutFlags for each side of a MyAbsoluteLayout child's bounds.
	/// </summary>
	public struct AbsoluteLayoutFlagsRectangle
	{
		public AbsoluteLayoutFlags X;
		public AbsoluteLayoutFlags Y;
		public AbsoluteLayoutFlags Width;
		public AbsoluteLayoutFlags Height;

		public AbsoluteLayoutFlagsRectangle(AbsoluteLayoutFlags x, AbsoluteLayoutFlags y, AbsoluteLayoutFlags width, AbsoluteLayoutFlags height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}
	}

	/// <summary>
	/// Reads "N,N,W,H": N None, W WidthProportional, H HeightProportional, X XProportional,
	/// Y YProportional, or the full flag names.
	/// </summary>
	public class AbsoluteLayoutFlagsRectangleConverter : TypeConverter
	{
		public override object ConvertFromInvariantString(string value)
		{
			var parts = value.Split(',');
			if (parts.Length != 4)
				throw new InvalidOperationException("Cannot convert \"" + value + "\" into AbsoluteLayoutFlagsRectangle");
			return new AbsoluteLayoutFlagsRectangle(parse(parts[0]), parse(parts[1]), parse(parts[2]), parse(parts[3]));
		}

		static AbsoluteLayoutFlags parse(string s)
		{
			switch (s.Trim()) {
			case "N": return AbsoluteLayoutFlags.None;
			case "W": return AbsoluteLayoutFlags.WidthProportional;
			case "H": return AbsoluteLayoutFlags.HeightProportional;
			case "X": return AbsoluteLayoutFlags.XProportional;
			case "Y": return AbsoluteLayoutFlags.YProportional;
			}
			return (AbsoluteLayoutFlags)Enum.Parse(typeof(AbsoluteLayoutFlags), s.Trim());
		}
	}
}
