using System;
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;
using Microsoft.Win32;
using TalriVia.PluginFaxHost;
using Xunit;

namespace TalriVia.Tests
{
	/// <summary>
	/// The fax plug-in as its host example (stubs/PluginFaxHost) drives it: two PLUGIN_FAX
	/// devices on the DOTFAX_PLUGIN driver stand-in, a call passed from one to the other.
	/// </summary>
	public class PluginFaxTests : IDisposable
	{
		string dir = Path.Combine(Path.GetTempPath(), "plugin_fax_" + Guid.NewGuid().ToString("N"));

		public PluginFaxTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		/// <summary>Two T.4 1D pages, each larger than a device's 8 KB image ring.</summary>
		string two_page_tiff()
		{
			string path = Path.Combine(dir, "send.tif");
			using (Tiff tiff = Tiff.Open(path, "w"))
				for (int page = 0; page < 2; page++)
				{
					const int rows = 700;
					tiff.SetField(TiffTag.IMAGEWIDTH, 1728);
					tiff.SetField(TiffTag.IMAGELENGTH, rows);
					tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
					tiff.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX3);
					tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
					tiff.SetField(TiffTag.ROWSPERSTRIP, rows);
					tiff.SetField(TiffTag.XRESOLUTION, 204.0);
					tiff.SetField(TiffTag.YRESOLUTION, 98.0);
					tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
					byte[] line = new byte[1728 / 8];
					for (int row = 0; row < rows; row++)
					{
						for (int i = 0; i < line.Length; i++)
							line[i] = (byte)((row * (page + 3) + i * 7) % 11 < 4 ? 0xF0 : 0x0F);
						tiff.WriteScanline(line, row);
					}
					tiff.WriteDirectory();
				}
			return path;
		}

		static List<byte[]> pages(string path)
		{
			List<byte[]> pages = new List<byte[]>();
			using (Tiff tiff = Tiff.Open(path, "r"))
				do
				{
					byte[] data = new byte[tiff.RawStripSize(0)];
					tiff.ReadRawStrip(0, data, 0, data.Length);
					pages.Add(data);
				}
				while (tiff.ReadDirectory());
			return pages;
		}

		[Fact]
		public void Host_passes_a_two_page_tiff_from_one_plugin_device_to_the_other()
		{
			string sent = two_page_tiff(), received = Path.Combine(dir, "received.tif");

			PLUGIN_FAX_HOST.RESULT result = PLUGIN_FAX_HOST.pass_call(sent, received, 0);

			foreach (FAX_STATUS status in new FAX_STATUS[] { result.send_status, result.receive_status })
			{
				Assert.NotEqual((FAX_STATUS_MODE)0, status.mode & FAX_STATUS_MODE.ALL_DONE);
				Assert.Equal(0u, status.error_code);
				Assert.Equal(2, status.page_count);
			}
			Assert.Equal(2, result.received_page_count);
			List<byte[]> sent_pages = pages(sent), received_pages = pages(received);
			Assert.True(sent_pages[0].Length > 8192);
			Assert.Equal(sent_pages, received_pages);
		}

		/// <summary>
		/// An answer with nobody calling ends at once: the receive has no page to wait for.
		/// </summary>
		[Fact]
		public void Answering_with_no_call_offered_ends_the_receive_at_once()
		{
			FAX_STATUS status = PLUGIN_FAX_HOST.answer_without_call();

			Assert.Equal(FAX_STATUS_MODE.RECEIVE | FAX_STATUS_MODE.ALL_DONE, status.mode);
			Assert.Equal(LOOPBACK_FAX.NO_ANSWER, status.error_code);
			Assert.Equal(FAX_PROTOCOL_STATE.NONE, status.protocol_state);
			Assert.Equal(0, status.page_count);
		}

		/// <summary>
		/// The caller hangs up halfway through page 2: the receiving device still hands over the
		/// whole page 1 before it is done, with the hang-up's error; the broken page is dropped.
		/// </summary>
		[Fact]
		public void A_hang_up_mid_page_keeps_the_pages_before_it()
		{
			string sent = two_page_tiff(), received = Path.Combine(dir, "received.tif");

			PLUGIN_FAX_HOST.RESULT result = PLUGIN_FAX_HOST.pass_call(sent, received, 2);

			Assert.NotEqual((FAX_STATUS_MODE)0, result.receive_status.mode & FAX_STATUS_MODE.ALL_DONE);
			Assert.Equal(LOOPBACK_FAX.CONNECTION_LOST, result.receive_status.error_code);
			Assert.Equal(FAX_PROTOCOL_STATE.NONE, result.receive_status.protocol_state);
			Assert.Equal(1, result.received_page_count);
			Assert.Equal(new List<byte[]> { pages(sent)[0] }, pages(received));
		}

		/// <summary>
		/// A device is one call at a time: a second open through the driver is refused, and the
		/// first stays open.
		/// </summary>
		[Fact]
		public void A_second_open_of_an_open_device_is_in_use()
		{
			LOOPBACK_FAX device = new LOOPBACK_FAX("LOOP9");
			device.add_fax_device();
			try
			{
				FAX_PORT port = new FAX_PORT("LOOP9");
				FB_EXCEPTION e = Assert.Throws<FB_EXCEPTION>(() => new FAX_PORT("LOOP9"));
				Assert.Equal((uint)PLUGIN_FAX_MSG_CLASS.IN_USE, e.fb_error.error_number);
				Assert.Equal("The fax device is in use", e.fb_error.error_message);
				Assert.Equal(FAX_DEVICE_MODE.OPEN, device.fax_device.mode & FAX_DEVICE_MODE.OPEN);
				port.close();
			}
			finally
			{
				device.remove_fax_device();
			}
		}

		/// <summary>
		/// A device's registry values by name: the port mode setup writes, image types that need
		/// ECC dropped when no TCF or ECC transfer is allowed, the native bit order always added.
		/// </summary>
		[Fact]
		public void Device_registry_values_are_read_by_name()
		{
			LOOPBACK_FAX device = new LOOPBACK_FAX("LOOP8");
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\TalriVia\PluginFaxTests"))
			{
				key.SetValue("mode", "fax_in, fax_out");
				key.SetValue("allowed_send_image_types", "huffman, jbig, fine");
				key.SetValue("allowed_send_transfer_types", "halfduplex");
				device.read_device_registry(key);
			}
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\TalriVia\PluginFaxTests");

			Assert.Equal(FAX_DEVICE_MODE.IN | FAX_DEVICE_MODE.OUT, device.fax_device.mode);
			Assert.Equal(FAX_IMAGE_TYPES.HUFFMAN_IMAGE_TYPE_MASK | FAX_IMAGE_TYPES.FINE_IMAGE_TYPE_MASK | FAX_IMAGE_TYPES.NATIVE_BIT_ORDER,
				device.fax_device.allowed_send_image_types);
		}
	}
}
