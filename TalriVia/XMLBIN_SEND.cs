using System.IO;

namespace TalriVia
{
	public class XMLBIN_SEND
	{
		/// <summary>
		/// Null until get_stream is first called.
		/// </summary>
		public MemoryStream bin_stream;

		// The binary part, made on first use; its Position is where the next block goes.
		public Stream get_stream()
		{
			if (bin_stream == null)
				bin_stream = new MemoryStream();
			return bin_stream;
		}
	}
}
