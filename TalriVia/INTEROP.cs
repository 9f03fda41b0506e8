/*
 * Load a native library, look up exports by handle, then free it.
 */
using System;

namespace TalriVia
{
    interface INTEROP
    {
        IntPtr load_library(string fileName);
        void free_library(IntPtr handle);
        IntPtr get_proc_address(IntPtr dllHandle, string name);
    }
}
