/*
 * Switches off WOW64 file system redirection for the current thread while an instance lives, and
 * restores it when disposed.
 */
using System;
using System.Runtime.InteropServices;

namespace TalriVia.SelectService {

	// helper class used to mimic a 32-bit OS on a 64-bit OS
	public class SUSPEND_WOW64_FS_REDIR : IDisposable
	{
		[DllImport ("kernel32.dll", EntryPoint = "Wow64DisableWow64FsRedirection")]
		private static extern bool Wow64DisableWow64FsRedirection (out UIntPtr old);
		[DllImport ("kernel32.dll", EntryPoint = "Wow64RevertWow64FsRedirection")]
		private static extern bool Wow64RevertWow64FsRedirection (UIntPtr old);

		/// <summary>
		/// Saved by the disable call; the revert call needs it to restore the prior state.
		/// </summary>
		private UIntPtr old;
		private bool disposed;
		
		public SUSPEND_WOW64_FS_REDIR()
		{
			Wow64DisableWow64FsRedirection(out old);
		}

		public void Dispose()
		{
			// A second Dispose does nothing.
			if (disposed == true)
				return;
			disposed = true;
			Wow64RevertWow64FsRedirection(old);
		}
	}
}
