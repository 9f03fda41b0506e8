using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TalriVia
{
    /// <summary>
    /// Loads the engine with the Linux dynamic loader. A library named x.so is also looked for as
    /// libx.so beside it, the name Linux builds give it.
    /// </summary>
    class LINUX_INTEROP : INTEROP
    {
        /// <summary>
        /// Resolves every symbol at load, so a missing symbol fails in dlopen and not at a later
        /// call.
        /// </summary>
        const int RTLD_NOW = 2;

        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string file_name, int flags);
        [DllImport("libdl.so.2")]
        static extern int dlclose(IntPtr handle);
        [DllImport("libdl.so.2")]
        static extern IntPtr dlsym(IntPtr handle, string name);
        [DllImport("libdl.so.2")]
        static extern IntPtr dlerror();

        public IntPtr load_library(string fileName)
        {
            IntPtr handle;

            // The lib-prefixed name is tried only when the given path is not a file. For example,
            // "/opt/x/engine.so" becomes "/opt/x/libengine.so". An existing file that fails to
            // load is reported under its own name.
            if ((handle = dlopen(fileName, RTLD_NOW)) == IntPtr.Zero && !File.Exists(fileName))
                handle = dlopen(Path.Combine(Path.GetDirectoryName(fileName), "lib" + Path.GetFileName(fileName)), RTLD_NOW);
            if (handle == IntPtr.Zero)
                FB_EXCEPTION.throw_fb_exception("dlopen " + fileName + ": " + Marshal.PtrToStringAnsi(dlerror()));
            return handle;
        }

        public void free_library(IntPtr handle)
        {
            dlclose(handle);
        }

        public IntPtr get_proc_address(IntPtr dllHandle, string name)
        {
            IntPtr proc;

            // A missing symbol throws instead of returning zero.
            if ((proc = dlsym(dllHandle, name)) == IntPtr.Zero)
                FB_EXCEPTION.throw_fb_exception("dlsym " + name + ": " + Marshal.PtrToStringAnsi(dlerror()));
            return proc;
        }
    }
}
