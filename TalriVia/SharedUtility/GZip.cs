using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TalriVia.SharedUtility
{
	/// <summary>Text to gzip in base64 and back, the GZ_BASE64 form of a compressed TAGLIST.</summary>
	public static class GZip
	{
		public static string ZipToBase64(string text)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
				{
					byte[] bytes = Encoding.UTF8.GetBytes(text);
					gz.Write(bytes, 0, bytes.Length);
				}
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		public static string UnzipFromBase64(string base64)
		{
			using (GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
			using (StreamReader sr = new StreamReader(gz, Encoding.UTF8))
				return sr.ReadToEnd();
		}
	}
}
