using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Reflection;

namespace TalriVia.SharedUtility
{
  /// <summary>
  /// ZIP Archive management class
  /// </summary>
  public class ZIP : IDisposable
  {
    private ZipArchive zip;

    #region constructor

    /// <summary>
    /// Creates a ZIP instance on specified filename path
    /// </summary>
    /// <param name="zip_file">The path to the zip file to access</param>
    /// <param name="file_mode">The FileMode to use when accessing the file</param>
    /// <param name="file_access">The FileAccess to use when accessing the file</param>
    public ZIP(string zip_file, FileMode file_mode, FileAccess file_access)
    {
      // The file is opened with FileShare.None, so no other handle can open it until Dispose runs.
      zip = ZipArchive.OpenOnFile(zip_file, file_mode, file_access, FileShare.None);
    }

    #endregion

    /// <summary>
    /// Disposes of the ZipArhive instance and releases the IO file handle
    /// </summary>
    public void Dispose()
    {
      if (zip != null)
      {
        zip.Dispose();
        // Clearing the reference lets Dispose be called more than once without disposing the inner
        // archive twice.
        zip = null;
      }
    }

    /// <summary>
    /// Gets the names of all of the files within the compressed zip file
    /// </summary>
    /// <returns>An array of the entry names within the zip file</returns>
    public string[] get_names()
    {
      List<string> ret = new List<string>();
      // Files is an iterator, so the internal archive is queried while this loop runs, and each
      // Name is read through reflection.
      foreach (ZipArchive.ZipFileInfo file in zip.Files) {
        ret.Add(file.Name);
      }
      return ret.ToArray();
    }

    public void copy_from_zip(string name, string dest_filename)
    {
      ZipArchive.ZipFileInfo file = zip.GetFile(name);
      // FileMode.Create truncates an existing destination file, or creates it if absent.
      using (FileStream dest = new FileStream(dest_filename, FileMode.Create)) {
        using (Stream src = file.GetStream()) {
          copy_stream(src, dest);
        }
      }
    }

    public void copy_to_zip(string name, string source_filename, bool overwrite)
    {
      // With overwrite set, any entry of that name is deleted before the new one is added.
      if (overwrite) {
        zip.DeleteFile(name);
      }
      // This overload adds the entry as Deflated with the Normal deflate option.
      ZipArchive.ZipFileInfo file = zip.AddFile(name);
      using (FileStream src = new FileStream(source_filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        using (Stream dest = file.GetStream(FileMode.Create, FileAccess.Write)) {
          copy_stream(src, dest);
        }
      }
    }

    /// <summary>
    /// Copies all data from one data stream into another
    /// </summary>
    /// <param name="source">The source stream instance to read from</param>
    /// <param name="dest">The destination stream instance to write to</param>
    private void copy_stream(Stream source, Stream dest)
    {
      byte[] buff = new byte[8192];
      int count;
      // A Read result of 0 marks the end of the source. Only count bytes are written because a
      // read may fill less than the buffer.
      while ((count = source.Read(buff, 0, 8192)) > 0) {
        dest.Write(buff, 0, count);
      }
    }

    /// <summary>
    /// Accesses the internal Zip functionality of the Packaging Utilities DLL
    /// </summary>
    /// <remarks>
    /// We couldn't directly access the code for this as it was marked internal
    /// so this class calls the internal code using reflection instead.
    /// </remarks>
    private class ZipArchive : IDisposable
    {

      /// <summary>
      /// The sub class for handling zip files within the zip archive
      /// </summary>
      public struct ZipFileInfo
      {
        /// <summary>
        /// Holds the internal entry object. A default-constructed struct has null here, and every
        /// member then fails.
        /// </summary>
        internal object external;

        /// <summary>
        /// Gets a property via a reflection call
        /// </summary>
        /// <param name="name">The name of the property to access</param>
        /// <returns>The value of the property at the time of the call</returns>
        private object GetProperty(string name)
        {
          // The property is looked up by name on the runtime type at every call. If the property
          // is absent, info is null and GetValue throws.
          PropertyInfo info = external.GetType().GetProperty(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
          return info.GetValue(external, null);
        }

        /// <summary>
        /// Gets the name of the zip file or folder as a string
        /// </summary>
        /// <returns>The local name of the file as a string</returns>
        public override string ToString()
        {
          return this.Name;
        }

        /// <summary>
        /// Gets the name of the file
        /// </summary>
        public string Name
        {
          get
          {
            return (string) GetProperty("Name");
          }
        }

        /// <summary>
        /// Gets the last modified date of the file
        /// </summary>
        public DateTime LastModFileDateTime
        {
          get
          {
            return (DateTime) GetProperty("LastModFileDateTime");
          }
        }

        /// <summary>
        /// Gets the boolean value detailing if the entry is a folder or not
        /// </summary>
        public bool FolderFlag
        {
          get
          {
            return (bool) GetProperty("FolderFlag");
          }
        }

        /// <summary>
        /// Gets the boolean value detailing if the entry is a volume label or not
        /// </summary>
        public bool VolumeLabelFlag
        {
          get
          {
            return (bool) GetProperty("VolumeLabelFlag");
          }
        }

        /// <summary>
        /// Gets the compression method used for data storage
        /// </summary>
        /// <remarks>
        /// Valid values are Deflated (1), Stored (0)
        /// </remarks>
        public object CompressionMethod
        {
          get
          {
            return GetProperty("CompressionMethod");
          }
        }

        /// <summary>
        /// Returns the internal enum value boxed as object, not DeflateOptionEnum.
        /// </summary>
        public object DeflateOption
        {
          get
          {
            return GetProperty("DeflateOption");
          }
        }

        public Stream GetStream()
        {
          return GetStream(FileMode.Open, FileAccess.Read);
        }

        public Stream GetStream(FileMode mode, FileAccess access)
        {
          // The mode and access are passed straight to the internal GetStream.
          MethodInfo method = external.GetType().GetMethod("GetStream", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
          return (Stream) method.Invoke(external, new object[]{mode, access});
        }
      }

      /// <summary>
      /// Member names must match the internal enum's field names, because AddFile maps values by
      /// ToString and GetField.
      /// </summary>
      public enum DeflateOptionEnum
      {Normal, Maximum, Fast, SuperFast}

      /// <summary>
      /// The same name-matching rule applies; the numeric values are never used.
      /// </summary>
      public enum CompressionMethodEnum
      {Stored, Deflated}

      /// <summary>
      /// The MS.Internal.IO.Zip.ZipArchive instance that every call is forwarded to.
      /// </summary>
      private object external;

      /// <summary>
      /// Disable direct construction of this class
      /// </summary>
      private ZipArchive()
      {
      }

      /// <summary>
      /// The shorter overloads default to Open, Read, FileShare.Read and non-streaming.
      /// </summary>
      public static ZipArchive OpenOnFile(string path)
      {
        return OpenOnFile(path, FileMode.Open, FileAccess.Read, FileShare.Read, false);
      }

      public static ZipArchive OpenOnFile(string path, FileMode mode)
      {
        return OpenOnFile(path, mode, FileAccess.Read, FileShare.Read, false);
      }

      public static ZipArchive OpenOnFile(string path, FileMode mode, FileAccess access)
      {
        return OpenOnFile(path, mode, access, FileShare.Read, false);
      }

      public static ZipArchive OpenOnFile(string path, FileMode mode, FileAccess access, FileShare share)
      {
        return OpenOnFile(path, mode, access, share, false);
      }

      public static ZipArchive OpenOnFile(string path, FileMode mode, FileAccess access, FileShare share, bool streaming)
      {
        // The internal type is found through the WindowsBase assembly that holds Package; Mono's
        // WindowsBase has none, and then the stand-in of the same name built into this library is used.
        Type type = typeof(Package).Assembly.GetType("MS.Internal.IO.Zip.ZipArchive") ?? typeof(ZIP).Assembly.GetType("MS.Internal.IO.Zip.ZipArchive");
        MethodInfo open = type.GetMethod("OpenOnFile", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        ZipArchive z = new ZipArchive();
        z.external = open.Invoke(null, new object[]{path, mode, access, share, streaming});
        return z;
      }

      /// <summary>
      /// The stream overloads default to OpenOrCreate and ReadWrite, non-streaming.
      /// </summary>
      public static ZipArchive OpenOnStream(Stream stream)
      {
        return OpenOnStream(stream, FileMode.OpenOrCreate, FileAccess.ReadWrite, false);
      }

      public static ZipArchive OpenOnStream(Stream stream, FileMode mode)
      {
        return OpenOnStream(stream, mode, FileAccess.ReadWrite, false);
      }

      public static ZipArchive OpenOnStream(Stream stream, FileMode mode, FileAccess access)
      {
        return OpenOnStream(stream, mode, access, false);
      }

      public static ZipArchive OpenOnStream(Stream stream, FileMode mode, FileAccess access, bool streaming)
      {
        Type type = typeof(Package).Assembly.GetType("MS.Internal.IO.Zip.ZipArchive");
        MethodInfo open = type.GetMethod("OpenOnStream", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        ZipArchive z = new ZipArchive();
        z.external = open.Invoke(null, new object[]{stream, mode, access, streaming});
        return z;
      }

      public ZipFileInfo AddFile(string path)
      {
        return AddFile(path, CompressionMethodEnum.Deflated, DeflateOptionEnum.Normal);
      }

      public ZipFileInfo AddFile(string path, CompressionMethodEnum compmeth, DeflateOptionEnum option)
      {
        Type arch_type = external.GetType();
        MethodInfo add_file = arch_type.GetMethod("AddFile", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        // Both enums are translated by name into the internal enum types, so only matching names
        // resolve.
        Type cmethtype = arch_type.Assembly.GetType("MS.Internal.IO.Zip.CompressionMethodEnum");
        FieldInfo cmeth = cmethtype.GetField(compmeth.ToString());
        object compmeth_val = cmeth.GetValue(null);
        Type doptype = arch_type.Assembly.GetType("MS.Internal.IO.Zip.DeflateOptionEnum");
        FieldInfo dopt = doptype.GetField(option.ToString());
        object option_val = dopt.GetValue(null);
        ZipFileInfo zipinfo = new ZipFileInfo();
        zipinfo.external = add_file.Invoke(external, new object[]{path, compmeth_val, option_val});
        return zipinfo;
      }

      public void DeleteFile(string name)
      {
        Type type = external.GetType();
        MethodInfo method = type.GetMethod("DeleteFile", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        method.Invoke(external, new object[]{name});
      }

      public void Dispose()
      {
        ((IDisposable) external).Dispose();
      }

      public ZipFileInfo GetFile(string name)
      {
        Type type = external.GetType();
        MethodInfo method = type.GetMethod("GetFile", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        ZipFileInfo ret = new ZipFileInfo();
        ret.external = method.Invoke(external, new object[]{name});
        return ret;
      }

      /// <summary>
      /// Nothing runs until the first MoveNext. Each new enumeration calls GetFiles again.
      /// </summary>
      public IEnumerable<ZipFileInfo> Files
      {
        get
        {
          Type type = external.GetType();
          MethodInfo files = type.GetMethod("GetFiles", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
          IEnumerable enumr = files.Invoke(external, null) as IEnumerable;
          IEnumerator enumer = enumr.GetEnumerator();
          // The enumerator is disposed if it supports IDisposable, even when the caller stops
          // early.
          using (enumer as IDisposable) {
            while (enumer.MoveNext()) {
              object current = enumer.Current;
              ZipFileInfo zipinfo = new ZipFileInfo();
              zipinfo.external = current;
              yield return zipinfo;
            }
          }
        }
      }

    }

  }
}
