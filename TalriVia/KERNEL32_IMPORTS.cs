using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalriVia
{
	/// <summary>
	/// These are Win32 access masks. FILE_MAP_ALL_ACCESS (0x000F001F) already holds the
	/// FILE_MAP_READ bit (0x0004).
	/// </summary>
	[Flags]
	public enum ACCESS_TYPES : uint
	{
		FILE_MAP_READ = 0x0004,
		FILE_MAP_ALL_ACCESS = 0x000F001F,
		READ_CONTROL = 0x00020000,
		EVENT_ALL_ACCESS = 0x001F0003,
	}

	public enum FILE_VIEW_PROTECT : uint
	{
		PAGE_READWRITE = 0x04,
	}

	[Flags]
	public enum FORMAT_MESSAGE_FLAGS : uint
	{
		FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000,
	}

	/// <summary>The kernel32 calls the parts make.</summary>
	public static class KERNEL32_IMPORTS
	{
		/// <summary>
		/// The W entry points with CharSet.Unicode pass names as UTF-16. SetLastError lets
		/// Marshal.GetLastWin32Error give the cause after a failed call.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateEventW")]
		public static extern IntPtr CreateEvent(IntPtr event_attributes, bool manual_reset, bool initial_state, string name);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenEventW")]
		public static extern IntPtr OpenEvent(ACCESS_TYPES desired_access, bool inherit_handle, string name);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool SetEvent(IntPtr handle);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ResetEvent(IntPtr handle);

		/// <summary>
		/// INFINITE waits with no timeout. WaitForSingleObject returns WAIT_OBJECT_0 when the
		/// object is signalled and WAIT_TIMEOUT when the time ran out.
		/// </summary>
		public const uint INFINITE = 0xFFFFFFFF;
		public const uint WAIT_OBJECT_0 = 0;
		public const uint WAIT_TIMEOUT = 0x102;

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr handle);

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateMutexW")]
		public static extern IntPtr CreateMutex(IntPtr mutex_attributes, bool initial_owner, string name);

		/// <summary>
		/// Returns the number of characters written, or 0 on failure. size must not exceed buffer's
		/// capacity.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "FormatMessageW")]
		public static extern int FormatMessage(FORMAT_MESSAGE_FLAGS flags, IntPtr source, int message_id, int language_id, StringBuilder buffer, int size, IntPtr arguments);
	}

	public enum ERROR : uint
	{
		NO_ERROR = 0,
	}
}
