using System;
using System.Runtime.InteropServices;

namespace TalriVia
{
    /// <summary>
    /// Loads the engine with the Windows loader.
    /// </summary>
    class WINDOWS_INTEROP : INTEROP
    {
        /// <summary>
        /// SetLastError = true keeps the Win32 error code of a failed load, so it can still be read
        /// after the call returns.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibrary(string file_name);
        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr handle);
        /// <summary>
        /// GetProcAddress has only an ANSI form, so the export name is marshalled as ANSI.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr handle, string name);

        public IntPtr load_library(string fileName)
        {
            IntPtr handle;

            if ((handle = LoadLibrary(fileName)) == IntPtr.Zero)
                FB_EXCEPTION.throw_fb_win32_last_error_exception("LoadLibrary " + fileName);
            return handle;
        }

        public void free_library(IntPtr handle)
        {
            FreeLibrary(handle);
        }

        public IntPtr get_proc_address(IntPtr dllHandle, string name)
        {
            IntPtr proc;

            if ((proc = GetProcAddress(dllHandle, name)) == IntPtr.Zero)
                FB_EXCEPTION.throw_fb_win32_last_error_exception("GetProcAddress " + name);
            return proc;
        }
    }
}
