/*
 * Turns off WOW64 file-system redirection for the calling thread when the object is constructed,
 * and restores the saved state on Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace TalriVia {
    public class SUSPEND_WOW64_FS_REDIR :IDisposable {
        [DllImport("kernel32.dll", SetLastError = false)]
        static extern bool Wow64DisableWow64FsRedirection(out IntPtr old);

        [DllImport("kernel32.dll", SetLastError = false)]
        static extern bool Wow64RevertWow64FsRedirection(IntPtr old);

        IntPtr old;
        bool disposed;

        public SUSPEND_WOW64_FS_REDIR() {
            Wow64DisableWow64FsRedirection(out old);
        }
        /// <summary>
        /// The restore runs once, so call Dispose on the thread that constructed the object.
        /// </summary>
        public void Dispose() {
            if (!disposed) {
                disposed = true;
                Wow64RevertWow64FsRedirection(old);
            }
        }
    }
}
