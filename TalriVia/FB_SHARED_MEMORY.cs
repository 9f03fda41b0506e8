using System;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace TalriVia
{
   // A named block of shared memory holding one string, with a named mutex guarding it (the
   // loader's name when it runs as a service, WIN32_LOADER_SHARED_MEM; Windows only).
   internal class FB_SHARED_MEMORY
   {
      public Mutex mutex;
      MemoryMappedFile mmf;
      MemoryMappedViewAccessor view;
      int size;

      // file_handle -1: backed by the paging file. The block is created locked: unlock_file()
      // after the first write.
      public void create(int file_handle, string name, FILE_VIEW_PROTECT protect, ACCESS_TYPES access, int size)
      {
         this.size = size;
         mmf = MemoryMappedFile.CreateOrOpen(name, size, MemoryMappedFileAccess.ReadWrite);
         view = mmf.CreateViewAccessor(0, size, MemoryMappedFileAccess.ReadWrite);
         mutex = new Mutex(true, name + "_MUTEX");
      }

      public void open(string name, ACCESS_TYPES access)
      {
         bool read_only = access == ACCESS_TYPES.FILE_MAP_READ;
         mmf = MemoryMappedFile.OpenExisting(name, read_only ? MemoryMappedFileRights.Read : MemoryMappedFileRights.ReadWrite);
         view = mmf.CreateViewAccessor(0, 0, read_only ? MemoryMappedFileAccess.Read : MemoryMappedFileAccess.ReadWrite);
         size = (int)view.Capacity;
         mutex = Mutex.OpenExisting(name + "_MUTEX");
      }

      public void write(string str, bool lock_file)
      {
         if (lock_file)
            mutex.WaitOne();
         byte[] bytes = Encoding.Unicode.GetBytes(str + "\0");
         view.WriteArray(0, bytes, 0, Math.Min(bytes.Length, size - 2));
         view.Write(size - 2, (short)0);
         if (lock_file)
            mutex.ReleaseMutex();
      }

      public string read(bool lock_file)
      {
         if (lock_file)
            mutex.WaitOne();
         byte[] bytes = new byte[size];
         view.ReadArray(0, bytes, 0, size);
         if (lock_file)
            mutex.ReleaseMutex();
         string str = Encoding.Unicode.GetString(bytes);
         return str.Substring(0, str.IndexOf('\0'));
      }

      public void unlock_file()
      {
         mutex.ReleaseMutex();
      }

      public void close()
      {
         if (view != null)
            view.Dispose();
         if (mmf != null)
            mmf.Dispose();
         view = null;
         mmf = null;
      }
   }
}
