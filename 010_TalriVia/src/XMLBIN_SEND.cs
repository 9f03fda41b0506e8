using System.IO;

namespace TalriVia
{
	public class XMLBIN_SEND
	{
		public MemoryStream bin_stream;
	}
}
