using System;
using System.Runtime.InteropServices;

namespace TalriVia
{
    /// <summary>
    /// Opens a kernel object to everyone: setting all_access to a handle gives the object a null
    /// DACL, so processes of other users (the setup program) can open and signal it.
    /// </summary>
    static class SECURITY_UTIL
    {
        const int SE_KERNEL_OBJECT = 6;
        const int DACL_SECURITY_INFORMATION = 4;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern int SetSecurityInfo(IntPtr handle, int object_type, int security_info, IntPtr owner_sid, IntPtr group_sid, IntPtr dacl, IntPtr sacl);

        public static IntPtr all_access
        {
            set
            {
                SetSecurityInfo(value, SE_KERNEL_OBJECT, DACL_SECURITY_INFORMATION, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
        }
    }
}
