using System;
using System.IO;
using System.Linq;
using System.Text;
using BitMiracle.LibTiff.Classic;
using TalriVia;
using Xunit;

namespace TalriVia.Tests
{
	public class TiffTests : IDisposable
	{
		const int WIDTH = 64, HEIGHT = 16;
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tiff-" + Guid.NewGuid())).FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		static byte[] row(int r)
		{
			return Enumerable.Range(0, WIDTH / 8).Select(c => (byte)(r * 16 + c * 3)).ToArray();
		}

		// one page compressed by LibTiff.NET into libtiff.tif, taken out as its first raw strip
		byte[] compress(Compression compression, int rows_per_strip = HEIGHT)
		{
			string path = Path.Combine(dir, "libtiff.tif");
			using (Tiff tiff = Tiff.Open(path, "w"))
			{
				tiff.SetField(TiffTag.IMAGEWIDTH, WIDTH);
				tiff.SetField(TiffTag.IMAGELENGTH, HEIGHT);
				tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
				tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
				tiff.SetField(TiffTag.COMPRESSION, compression);
				tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
				tiff.SetField(TiffTag.ROWSPERSTRIP, rows_per_strip);
				for (int r = 0; r < HEIGHT; r++)
					tiff.WriteScanline(row(r), r);
			}
			using (Tiff tiff = Tiff.Open(path, "r"))
			{
				byte[] raw = new byte[tiff.RawStripSize(0)];
				tiff.ReadRawStrip(0, raw, 0, raw.Length);
				return raw;
			}
		}

		// the current page of a LibTiff.NET reader holds the rows compress() wrote
		static void assert_rows(Tiff tiff)
		{
			byte[] scanline = new byte[WIDTH / 8];
			for (int r = 0; r < HEIGHT; r++)
			{
				Assert.True(tiff.ReadScanline(scanline, r));
				Assert.Equal(row(r), scanline);
			}
		}

		static void write_page(TIFF_FILE_WRITER writer, TIFF_UTIL_COMPRESSION compression, byte[] data, uint length)
		{
			writer.start_write_page(new TIFF_PAGE(compression, WIDTH, 1, 204, 196, "TalriVia", "Copyright"));
			writer.write_image_data(data, 0, 10);
			writer.write_image_data(data, 10, data.Length - 10);
			writer.end_write_page(length);
		}

		static byte[] read_page(TIFF_FILE_READER reader)
		{
			byte[] data = new byte[reader.page.image_byte_count + 10];
			return data.Take(reader.read_image_data(data, 0, data.Length)).ToArray();
		}

		[Fact]
		public void Fax_tiff_is_written_appended_tagged_and_read_back()
		{
			string src = Path.Combine(dir, "fax.tif"), dst = Path.Combine(dir, "tagged.tif");
			byte[] g4 = compress(Compression.CCITTFAX4), g3 = compress(Compression.CCITTFAX3);
			TIFF_FILE_WRITER writer = new TIFF_FILE_WRITER();
			writer.create(src);
			write_page(writer, TIFF_UTIL_COMPRESSION.MMR, g4, HEIGHT);
			write_page(writer, TIFF_UTIL_COMPRESSION.MH, g3, HEIGHT);
			writer.close();
			writer = new TIFF_FILE_WRITER();
			writer.open_append(src);
			write_page(writer, TIFF_UTIL_COMPRESSION.MMR, g4, HEIGHT);
			writer.close();

			// ImageDescription (270), new to the file, is added to the first page
			TIFF_UTIL.copy_and_add_tags(src, dst, new[] { new TIFF_TAG_ENTRY(270, TIFF_TAG_TYPE.ASCII, "Received fax") });

			TIFF_FILE_READER reader = new TIFF_FILE_READER();
			reader.open(dst);
			foreach (byte[] expected in new[] { g4, g3, g4 })
			{
				Assert.True(reader.next_read_page());
				Assert.Equal(expected == g4 ? TIFF_UTIL_COMPRESSION.MMR : TIFF_UTIL_COMPRESSION.MH, reader.page.compression);
				Assert.Equal(new uint[] { WIDTH, HEIGHT, 204, 196 }, new[] { reader.page.width, reader.page.length, reader.page.dpi_x, reader.page.dpi_y });
				Assert.Equal(expected, read_page(reader));
			}
			Assert.False(reader.next_read_page());
			reader.close();

			using (Tiff tiff = Tiff.Open(dst, "r"))
			{
				Assert.Equal("Received fax", tiff.GetField(TiffTag.IMAGEDESCRIPTION)[0].ToString());
				for (short page = 0; page < 3; page++)
				{
					Assert.True(tiff.SetDirectory(page));
					FieldValue[] page_number = tiff.GetField(TiffTag.PAGENUMBER);
					Assert.Equal(new[] { page, 3 }, new[] { page_number[0].ToInt(), page_number[1].ToInt() });
					assert_rows(tiff);
				}
			}
		}

		[Fact]
		public void Tag_copy_keeps_a_page_stored_in_several_strips()
		{
			compress(Compression.CCITTFAX4, 4);
			string dst = Path.Combine(dir, "tagged.tif");

			TIFF_UTIL.copy_and_add_tags(Path.Combine(dir, "libtiff.tif"), dst, new[] { new TIFF_TAG_ENTRY(270, TIFF_TAG_TYPE.ASCII, "Received fax") });

			using (Tiff tiff = Tiff.Open(dst, "r"))
			{
				Assert.Equal(4, tiff.NumberOfStrips());
				assert_rows(tiff);
			}
		}

		[Fact]
		public void Jbig_header_height_is_patched_from_newlen()
		{
			string path = Path.Combine(dir, "jbig.tif");
			// BIH: 1 plane, 1728 wide, height 2000 in one stripe, AT offset 127; then SDNORM,
			// NEWLEN 100, SDNORM
			byte[] bie = { 0, 0, 1, 0, 0, 0, 0x06, 0xc0, 0, 0, 0x07, 0xd0, 0, 0, 0x07, 0xd0, 127, 0, 0, 0,
				0x12, 0x34, 0xff, 0x02, 0xff, 0x05, 0, 0, 0, 100, 0x56, 0xff, 0x02 };
			TIFF_FILE_WRITER writer = new TIFF_FILE_WRITER();
			writer.create(path);
			write_page(writer, TIFF_UTIL_COMPRESSION.JBIG, bie, 0);
			byte[] g4 = compress(Compression.CCITTFAX4);
			write_page(writer, TIFF_UTIL_COMPRESSION.MMR, g4, HEIGHT);
			writer.close();

			TIFF_FILE_READER reader = new TIFF_FILE_READER();
			reader.open(path);
			Assert.True(reader.next_read_page());
			Assert.Equal(TIFF_UTIL_COMPRESSION.JBIG, reader.page.compression);
			Assert.Equal(100u, reader.page.length);
			byte[] data = read_page(reader);
			// the next page keeps its own data
			Assert.True(reader.next_read_page());
			Assert.Equal(g4, read_page(reader));
			reader.close();
			Assert.Equal(new byte[] { 0, 0, 0, 100, 0, 0, 0, 100, 16 }, data.Skip(8).Take(9));
			Assert.Equal(bie.Skip(20), data.Skip(20));
		}

		[Fact]
		public void Truncated_tiff_gives_the_readers_error()
		{
			string path = Path.Combine(dir, "cut.tif");
			TIFF_FILE_WRITER writer = new TIFF_FILE_WRITER();
			writer.create(path);
			write_page(writer, TIFF_UTIL_COMPRESSION.MMR, compress(Compression.CCITTFAX4), HEIGHT);
			writer.close();
			byte[] file = File.ReadAllBytes(path);
			File.WriteAllBytes(path, file.Take(file.Length - 5).ToArray());

			TIFF_FILE_READER reader = new TIFF_FILE_READER();
			reader.open(path);
			Assert.True(reader.next_read_page());
			Assert.Throws<EndOfStreamException>(() => read_page(reader));
			reader.close();
		}

		[Fact]
		public void Wave_file_is_written_with_its_format_and_data()
		{
			string path = Path.Combine(dir, "call.wav");
			WAVEFORMATEX wf = new WAVEFORMATEX();
			wf.nChannels = 1;
			wf.nBlockAlign = 1;
			wf.nSamplesPerSec = 8000;
			wf.wBitsPerSample = 8;
			wf.wFormatTag = WAVE_FORMAT.ULAW;
			wf.nAvgBytesPerSec = wf.nBlockAlign * wf.nSamplesPerSec;
			WAVE_UTIL wave_util = new WAVE_UTIL();
			wave_util.create_file(path, wf);
			wave_util.start_data_write();
			Assert.NotEqual(IntPtr.Zero, wave_util.mmio_handle);
			wave_util.write_file(new byte[] { 1, 2, 3, 4, 5 }, 1, 3);
			wave_util.close_write_file(0);
			Assert.Equal(IntPtr.Zero, wave_util.mmio_handle);

			byte[] file = File.ReadAllBytes(path);
			Assert.Equal("RIFF", Encoding.ASCII.GetString(file, 0, 4));
			Assert.Equal(file.Length - 8, BitConverter.ToInt32(file, 4));
			Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(file, 8, 8));
			Assert.Equal(18, BitConverter.ToInt32(file, 16));
			Assert.Equal(new ushort[] { 7, 1 }, new[] { BitConverter.ToUInt16(file, 20), BitConverter.ToUInt16(file, 22) });
			Assert.Equal(new[] { 8000, 8000 }, new[] { BitConverter.ToInt32(file, 24), BitConverter.ToInt32(file, 28) });
			Assert.Equal(new ushort[] { 1, 8, 0 }, new[] { BitConverter.ToUInt16(file, 32), BitConverter.ToUInt16(file, 34), BitConverter.ToUInt16(file, 36) });
			Assert.Equal("data", Encoding.ASCII.GetString(file, 38, 4));
			Assert.Equal(3, BitConverter.ToInt32(file, 42));
			Assert.Equal(new byte[] { 2, 3, 4, 0 }, file.Skip(46));
		}
	}
}
