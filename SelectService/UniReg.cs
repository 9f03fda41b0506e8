using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace TalriVia.SelectService {
	// provides a unified access to the 64-bit and 32-bit registeries
	// (instead of an app having to know which to call, it can just call this).
	public class UNIREG
	{
		/// <summary>
		/// Wow32 and Wow64 match the registry access flags that select the 32-bit or 64-bit view.
		/// </summary>
		public enum HIVE : uint {Default=0, Wow32=0x200, Wow64=0x100};
		public UNIREGKEY LocalMachine;
		public UNIREGKEY CurrentUser;

		public UNIREG(HIVE hive)
		{
			if (hive == HIVE.Default)
			{
				LocalMachine = new UNIREGKEY(Microsoft.Win32.Registry.LocalMachine);
				CurrentUser = new UNIREGKEY(Microsoft.Win32.Registry.CurrentUser);
			}
			else
			{
				// HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER handles
				LocalMachine = new UNIREGKEY(hive, new UIntPtr(0x80000002u));
				CurrentUser = new UNIREGKEY(hive, new UIntPtr(0x80000001u));
			}
		}
	}
}
