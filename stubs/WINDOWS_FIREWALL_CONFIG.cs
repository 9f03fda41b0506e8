// Stand-in for the Windows Firewall authorized-applications wrapper, which only Windows has.
// Just the members FAXSVC_UTILS calls: it keeps the allowed programs in a list for the process.
using System.Collections.Generic;

namespace TalriVia
{
	public class WINDOWS_FIREWALL_CONFIG
	{
		public static readonly Dictionary<string, string> allowed_programs = new Dictionary<string, string>();
		public string last_error_str = string.Empty;

		public bool open() { return true; }

		public void close() { }

		public bool add_allowed_program(string path, string name)
		{
			lock (allowed_programs)
				allowed_programs[path] = name;
			return true;
		}

		public bool remove_allowed_program(string path, string name)
		{
			lock (allowed_programs)
				allowed_programs.Remove(path);
			return true;
		}
	}
}
