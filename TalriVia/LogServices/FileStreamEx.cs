/*
 * A FileStream opened with FileShare.Read whose Close does nothing while IgnoreClose is set, so
 * the handle survives Close and Dispose until Close(true) forces it shut.
 */
using System.IO;

namespace TalriVia.LogServices
{
    public class FileStreamEx :FileStream
    {
        public bool IgnoreClose;

        public FileStreamEx(string path, FileMode mode, FileAccess access, bool leaveOpen)
            : base(path, mode, access, FileShare.Read)
        {
            IgnoreClose = leaveOpen;
        }

        public override void Close()
        {
            if (!IgnoreClose)
                base.Close();
        }
        public void Close(bool forceClose)
        {
            IgnoreClose = !forceClose;
            Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
