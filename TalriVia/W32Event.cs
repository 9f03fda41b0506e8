using System;

namespace TalriVia {
	// The kernel32 event calls of LOADER_CONSOLE_CONTROL, with handles as numbers; they are
	// KERNEL32_IMPORTS's (under Mono the stand-in stubs/native/kernel32_events.c).
	public static class W32Event {
		public enum EVENT_FLASGS : uint {
			EVENT_ALL_ACCESS = ACCESS_TYPES.EVENT_ALL_ACCESS
		}

		public static uint OpenEvent(EVENT_FLASGS desired_access, bool inherit_handle, String name) {
			return (uint)KERNEL32_IMPORTS.OpenEvent((ACCESS_TYPES)desired_access, inherit_handle, name).ToInt64();
		}

		public static bool CloseHandle(uint handle) {
			return KERNEL32_IMPORTS.CloseHandle(new IntPtr(handle));
		}
	}
}
