// Stand-in for the zip archive internal to .NET's WindowsBase (MS.Internal.IO.Zip), which Mono's
// WindowsBase does not have. SharedUtility's ZIP class reaches that archive by reflection, by these names;
// only the members it calls are here, done over System.IO.Compression.ZipArchive.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MS.Internal.IO.Zip
{
	internal enum CompressionMethodEnum { Stored, Deflated }

	internal enum DeflateOptionEnum { Normal, Maximum, Fast, SuperFast }

	internal class ZipFileInfo
	{
		private readonly ZipArchiveEntry entry;

		internal ZipFileInfo(ZipArchiveEntry entry) { this.entry = entry; }

		internal string Name { get { return entry.FullName; } }

		/// <summary>
		/// Mode and access are ignored here, unlike WindowsBase, which honours them; the stream
		/// opens as the archive's mode allows.
		/// </summary>
		internal Stream GetStream(FileMode mode, FileAccess access) { return entry.Open(); }
	}

	internal class ZipArchive : System.IDisposable
	{
		private readonly System.IO.Compression.ZipArchive archive;

		private ZipArchive(Stream stream, FileAccess access)
		{
			ZipArchiveMode mode = access == FileAccess.Read ? ZipArchiveMode.Read : access == FileAccess.Write ? ZipArchiveMode.Create : ZipArchiveMode.Update;
			archive = new System.IO.Compression.ZipArchive(stream, mode);
		}

		internal static ZipArchive OpenOnFile(string path, FileMode mode, FileAccess access, FileShare share, bool streaming)
		{
			return new ZipArchive(new FileStream(path, mode, access, share), access);
		}

		internal ZipFileInfo AddFile(string zipFileName, CompressionMethodEnum compressionMethod, DeflateOptionEnum deflateOption)
		{
			CompressionLevel level = compressionMethod == CompressionMethodEnum.Stored ? CompressionLevel.NoCompression
				: deflateOption == DeflateOptionEnum.Fast || deflateOption == DeflateOptionEnum.SuperFast ? CompressionLevel.Fastest : CompressionLevel.Optimal;
			return new ZipFileInfo(archive.CreateEntry(zipFileName, level));
		}

		internal void DeleteFile(string zipFileName)
		{
			ZipArchiveEntry entry = archive.GetEntry(zipFileName);
			if (entry != null)
				entry.Delete();
		}

		internal ZipFileInfo GetFile(string zipFileName)
		{
			ZipArchiveEntry entry = archive.GetEntry(zipFileName);
			if (entry == null)
				throw new FileNotFoundException(zipFileName);
			return new ZipFileInfo(entry);
		}

		internal IEnumerable<ZipFileInfo> GetFiles()
		{
			return archive.Entries.Select(e => new ZipFileInfo(e)).ToList();
		}

		public void Dispose()
		{
			archive.Dispose();
		}
	}
}
