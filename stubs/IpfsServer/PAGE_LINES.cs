// Stand-in helper shared by the fax stand-ins (IpfsServer, PluginFaxHost's LOOPBACK_FAX): the
// scan lines of a page they received, counted as a receiving fax device counts them.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TalriVia.Stubs
{
	static class PAGE_LINES
	{
		/// <summary>Scan lines of a coded page, as DotFax's page converter (DOTFAX_W32) decodes it.</summary>
		public static uint count(MemoryStream page, FAX_IMAGE_TYPES coding)
		{
			IntPtr input = IntPtr.Zero, progress = IntPtr.Zero;
			page.Position = 0;
			READ_IMAGE_DELEGATE read = (buffer, size) =>
			{
				byte[] data = new byte[size];
				int count = page.Read(data, 0, size);
				Marshal.Copy(data, 0, buffer, count);
				return count;
			};
			WRITE_IMAGE_DELEGATE write = (buffer, count) => count;
			INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure(ref input, new CVT_CONVERT_INPUT(coding, read, false, 0));
			INTEROP_UTIL.alloc_unmanaged_data(ref progress, Marshal.SizeOf(typeof(CVT_CONVERT_PROGRESS)));
			DOTFAX_W32.convert(progress, 1728, coding, write, IntPtr.Zero, input);
			uint lines = ((CVT_CONVERT_PROGRESS)Marshal.PtrToStructure(progress, typeof(CVT_CONVERT_PROGRESS))).output_line_count;
			INTEROP_UTIL.free_unmanaged_data(ref progress);
			INTEROP_UTIL.free_unmanaged_data_structure(ref input, typeof(CVT_CONVERT_INPUT));
			GC.KeepAlive(read);
			GC.KeepAlive(write);
			return lines;
		}
	}
}
