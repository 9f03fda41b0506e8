using System;

namespace TalriVia
{
	/// <summary>
	/// Where the shared utility files live: Global.xml, Resources\*.xml, the AudioCodes firmware
	/// folder and the temporary SQL logs. They are installed beside the programs.
	/// </summary>
	public static class FB_PATH
	{
		public static string fb_utils_dir_name = AppDomain.CurrentDomain.BaseDirectory;
	}
}
