using System;

namespace TalriVia.SharedUtility
{
	/// <summary>The operation an "Op" attribute marks on a TAGLIST's XML.</summary>
	public enum TL_XML_Op
	{
		None = 0,
		DID_Override = 1,
	}

	public static class EnumExtensions
	{
		/// <summary>True if every bit of flag is set in value.</summary>
		public static bool Has<T>(this T value, T flag) where T : Enum
		{
			return value.HasFlag(flag);
		}
	}
}
