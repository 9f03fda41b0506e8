using System;
using System.Collections.Generic;

namespace TalriVia
{
	/// <summary>
	/// A small set of named values, such as a user's record. The top bit of contains marks a
	/// set that carries a lookup error rather than data.
	/// </summary>
	public class SMALL_PROPS : Dictionary<string, object>
	{
		public uint contains;
		public bool error;

		public string get_str(string name)
		{
			object value;
			return TryGetValue(name, out value) && value != null ? value.ToString() : null;
		}

		public int get_int(string name)
		{
			object value;
			return TryGetValue(name, out value) && value != null ? Convert.ToInt32(value) : 0;
		}
	}
}
