using System;
using System.IO;
using System.Collections;
#region Names Spaces
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
#endregion

namespace TalriVia.SharedUtility
{
  public static class ZipUtil
  {
    /// <summary>
    /// This is shared by every ZipFiles call; 9 is SharpZipLib's highest level.
    /// </summary>
    public static int CompressionLevel = 9;

    /// <summary>
    /// Compresses a folder and everything underneath it into a zip file.
    /// </summary>
    /// <param name="inputFolderPath">the full path to the folder to compress</param>
    /// <param name="outputPathAndFile">the path and file name of the zip file to create</param>
    /// <param name="password">optional password for the zip file</param>
    public static void ZipFiles(string inputFolderPath, string outputPathAndFile, string password)
    {
      ArrayList ar = GenerateFileList(inputFolderPath); // generate file list
      // Example: for input C:\data\in the parent is C:\data (7 chars), so TrimLength becomes 8.
      // C:\data\in\a.txt is then stored as in\a.txt, keeping the folder's own name as the top
      // entry.
      int TrimLength = (Directory.GetParent(inputFolderPath)).ToString().Length;
      // find number of chars to remove     // from orginal file path
      TrimLength += 1; //remove '\'
      FileStream ostream;
      byte[] obuffer;
      string outPath = outputPathAndFile;

      ZipOutputStream oZipStream = new ZipOutputStream(File.Create(outPath)); // create zip stream

      if (password != null && password != String.Empty) {
        oZipStream.Password = password;
      }
      oZipStream.SetLevel(CompressionLevel); // maximum compression
      ZipEntry oZipEntry;
      foreach (string Fil in ar) // for each file, generate a zipentry
      {
        oZipEntry = new ZipEntry(Fil.Remove(0, TrimLength));
        oZipStream.PutNextEntry(oZipEntry);

        // Entries ending in / are empty-folder markers and receive no data.
        if (!Fil.EndsWith(@"/")) // if a file ends with '/' its a directory
        {
          using (FileStream fs = File.OpenRead(Fil)) {
            ostream = fs;
            // Each file is read into one buffer sized to its whole length.
            obuffer = new byte[ostream.Length];
            ostream.Read(obuffer, 0, obuffer.Length);
            oZipStream.Write(obuffer, 0, obuffer.Length);
          }
        }
      }
      // Finish writes the archive's closing directory before the underlying file is closed.
      oZipStream.Finish();
      oZipStream.Close();
    }

    /// <summary>
    /// Recurses down a folder to find all files underneath.
    /// </summary>
    /// <param name="Dir">the starting folder path</param>
    /// <returns></returns>
    private static ArrayList GenerateFileList(string Dir)
    {
      ArrayList fils = new ArrayList();
      bool Empty = true;
      foreach (string file in Directory.GetFiles(Dir)) // add all files in folder 
      {
        fils.Add(file);
        Empty = false;
      }

      // A folder is recorded only when it has neither files nor subfolders, so empty folders still
      // appear in the archive.
      if (Empty && Directory.GetDirectories(Dir).Length == 0) //if its an empty dir, add it to the zip
      {
        fils.Add(Dir + @"/"); //dir if empty
      }

      foreach (string dirs in Directory.GetDirectories(Dir)) // recursive call to process subdirs
      {
        foreach (object obj in GenerateFileList(dirs)) {
          fils.Add(obj);
        }

      }
      return fils; // return file list
    }

    public static void UnZipFiles(string zipPathAndFile, string outputFolder, string password, bool deleteZipFile)
    {
      ZipInputStream s = new ZipInputStream(File.OpenRead(zipPathAndFile)); //read file

      if (password != null && password != String.Empty)
        s.Password = password;

      // here it extract the zip first
      ZipEntry theEntry;
      while ((theEntry = s.GetNextEntry()) != null) {
        // Every entry is placed relative to outputFolder itself.
        String sInputFile = outputFolder;
        String directoryName = sInputFile;
        String fileName = Path.GetFileName(theEntry.Name);
        // create directory
        if (directoryName != "") {
          Directory.CreateDirectory(directoryName);
        }
        // Directory entries (empty file name) are skipped, as is any entry whose name contains
        // .ini, matched case-sensitively.
        if (fileName != String.Empty && theEntry.Name.IndexOf(".ini") < 0) {
          String fullPath = directoryName + "\\" + theEntry.Name;
          // This strips one space directly after a backslash.
          fullPath = fullPath.Replace("\\ ", "\\");
          String basePath = Path.GetFullPath(directoryName + "\\");
          fullPath = Path.GetFullPath(fullPath);
          // Entries whose normalised path falls outside the output folder, for example through ..,
          // are skipped.
          if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) {
            continue;
          }
          String fullDirPath = Path.GetDirectoryName(fullPath);
          if (!Directory.Exists(fullDirPath)) Directory.CreateDirectory(fullDirPath);
          FileStream streamWriter = File.Create(fullPath);
          int size = 2048;
          byte[] data = new byte[2048];
          while (true) {
            size = s.Read(data, 0, data.Length);
            if (size > 0) {
              streamWriter.Write(data, 0, size);
            } else {
              break;
            }
          }
          streamWriter.Close();
        }
      }
      s.Close();
      // The zip is deleted only after its stream has been closed.
      if (deleteZipFile) {
        File.Delete(zipPathAndFile);
      }
    }

  }
}
