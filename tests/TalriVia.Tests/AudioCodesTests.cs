using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GatewayStandIn;
using Xunit;

namespace TalriVia.Tests
{
	/// <summary>
	/// The AudioCodes gateway tools against the gateway stand-in on 127.0.0.1. One class:
	/// AUDIOCODES is a process-wide singleton.
	/// </summary>
	public class AudioCodesTests : IDisposable
	{
		GATEWAY_STAND_IN gateway = new GATEWAY_STAND_IN(0);
		AUDIOCODES ac = new AUDIOCODES();
		AUDIOCODES_BOARD board = new AUDIOCODES_BOARD();

		public AudioCodesTests()
		{
			gateway.load_board((int)acTBoardType.MediaPack_114, "MP-114", 0x012345, new int[] { 1, 1, 2, 2 }, "6.60A.001");
			board.ip_addr_str = "127.0.0.1";
			board.snmp_port = gateway.snmp_end_point.Port;
			board.timeout_secs = 5;
			// All services start off, and a test turns on only the one it exercises.
			ac.do_syslog = ac.do_tftp_server = ac.do_browse = ac.do_bootp = false;
		}

		/// <summary>
		/// AUDIOCODES is process-wide, so it is closed after every test to free its listeners for
		/// the next one.
		/// </summary>
		public void Dispose()
		{
			ac.close();
			gateway.Dispose();
		}

		[Fact]
		public void Update_board_info_reads_type_serial_and_custom_value()
		{
			gateway.mib[GATEWAY_STAND_IN.sysLocation] = "ACFAX";

			Assert.Equal(0u, board.update_board_info(false).error_number);

			AUDIOCODES_BOARD_INFO info = board.board_info;
			Assert.Equal(acTBoardType.MediaPack_114, info.board_type);
			// 74565 is the 0x012345 given to load_board, in decimal; the MAC below ends in the
			// same three bytes, 01-23-45.
			Assert.Equal("74565", board.serial_number_str);
			Assert.Equal("ACFAX", info.custom_value);
			// The four ports loaded as { 1, 1, 2, 2 } give both subtypes and two FXS ports.
			Assert.Equal(AUDIOCODES_BOARD_INFO.acSubType.Fxs | AUDIOCODES_BOARD_INFO.acSubType.Fxo, info.sub_type);
			Assert.Equal(2, info.fxs_count);
			Assert.Equal("00-90-8F-01-23-45", board.mac_addr_str);
			Assert.Equal("255.255.255.0", board.subnet_addr_str);
		}

		[Fact]
		public void Set_custom_value_is_read_back()
		{
			Assert.Null(board.set_custom_value("ACFAX"));

			// A fresh board reads the value back, so it has to come from the gateway and not from
			// the first board's own info.
			AUDIOCODES_BOARD again = new AUDIOCODES_BOARD();
			again.ip_addr_str = "127.0.0.1";
			again.snmp_port = board.snmp_port;
			Assert.Equal(0u, again.update_board_info(false).error_number);
			Assert.Equal("ACFAX", again.board_info.custom_value);
		}

		[Fact]
		public void Reset_and_flash_save_send_their_sets()
		{
			// The gateway keeps the action objects as INTEGER: the Gauge32 trigger is refused with
			// wrongType and sent again as INTEGER.
			Assert.Null(board.reset(AUDIOCODES_BOARD.ResetType.ResetLoadFlash));
			Assert.Null(board.save_config_to_flash());

			Assert.Equal(new[] {
				GATEWAY_STAND_IN.acSysActionSetResetControl + "=2",
				GATEWAY_STAND_IN.acSysActionSetReset + "=1",
				GATEWAY_STAND_IN.acSysActionSetSaveConfig + "=1" }, gateway.sets);
		}

		[Fact]
		public void A_set_of_200_with_request_id_65535_is_answered_and_stored_as_200()
		{
			// 65535 and 200 both have the top bit of their last byte set, so BER writes them with
			// a leading zero byte: 00 FF FF and 00 C8. Without it they would read as -1 and -56.
			SNMP_MESSAGE msg = new SNMP_MESSAGE(SNMP_MESSAGE.SET, gateway.rw_community, 65535);
			msg.add_set_oid(GATEWAY_STAND_IN.acSysActionSetResetControl, (byte)SNMP_ENCODE.ValueTypeDataType.TYPE_INTEGER, 200);

			using (SNMP_COM com = new SNMP_COM())
			{
				SNMP_DECODE decode = com.send(new SNMP_ENCODE(msg), gateway.snmp_end_point, 2);
				Assert.Equal(SocketError.Success, com.socket_error);
				Assert.Equal(65535, decode.RequestID);
			}
			Assert.Equal(new[] { GATEWAY_STAND_IN.acSysActionSetResetControl + "=200" }, gateway.sets);
		}

		[Fact]
		public void Syslog_receiver_delivers_a_line_the_gateway_sends()
		{
			ManualResetEvent received = new ManualResetEvent(false);
			string line = null;
			SYSLOG_FACILITY facility = SYSLOG_FACILITY.UNKNOWN;
			SYSLOG_SEVERITY severity = SYSLOG_SEVERITY.UNKNOWN;
			ac.do_syslog = true;
			// A free port keeps the receiver off any port already taken on the machine.
			ac.syslog_port_number = (ushort)LOADER_RUN.free_udp_port();
			ac.open(null, null, null, null, null, (text, f, s, ep) => {
				line = text; facility = f; severity = s;
				received.Set();
			});

			Assert.Null(board.start_syslog(IPAddress.Loopback));
			gateway.syslog_port = ac.syslog_port_number;
			// In syslog, facility 16 is local0 and severity 6 is informational, which is what the
			// receiver must report.
			Assert.True(gateway.send_syslog(16, 6, "Board started"));

			Assert.True(received.WaitOne(5000));
			Assert.Equal("Board started", line);
			Assert.Equal(SYSLOG_FACILITY.LOCAL0, facility);
			Assert.Equal(SYSLOG_SEVERITY.INFORMATION, severity);
		}

		[Fact]
		public void Bootp_answers_a_known_board_with_its_address_and_tftp_serves_its_firmware()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			// 1300 bytes take three TFTP blocks of at most 512 bytes (512 + 512 + 276), so the
			// transfer covers the block sequence and a short last block.
			byte[] firmware = new byte[1300];
			new Random(1).NextBytes(firmware);
			File.WriteAllBytes(Path.Combine(dir, "fw.cmp"), firmware);
			int tftp_port = LOADER_RUN.free_udp_port();
			// The firmware is read from tftp_port below, so the TFTP server is sent there through
			// this variable.
			Environment.SetEnvironmentVariable("AUDIOCODES_TFTP_PORT", tftp_port.ToString());
			BOOTP_DHCP.server_port_number = (ushort)LOADER_RUN.free_udp_port();
			BOOTP_DHCP.client_port_number = (ushort)LOADER_RUN.free_udp_port();
			BOOTP_DHCP.broadcast_ip_address = IPAddress.Loopback;

			List<string> asked = new List<string>();
			ManualResetEvent finished = new ManualResetEvent(false);
			AUDIOCODES_BOARD finished_board = null;
			ac.firmware_and_config_dir = dir;
			ac.do_tftp_server = ac.do_bootp = ac.do_bootp_download = true;
			ac.open((b, type, ptr, obj) => {
				if (type == acTTFTPEventMsgType.TFTP_MSG_FINISHED) {
					finished_board = b;
					finished.Set();
				}
			}, null, null, b => asked.Add(b.mac_addr_str), null, null);

			// The board read over SNMP is known by its MAC address, and is downloaded on BOOTP.
			Assert.Equal(0u, board.update_board_info(false).error_number);
			// BOOTP answers only boards on this list, found by MAC address.
			ac.add_audiocodes_board_to_list(board);
			board.firmware_file_name = "fw.cmp";
			board.ini_file_name = string.Empty;

			GATEWAY_STAND_IN.BOOTP_ANSWER answer = gateway.request_bootp(
				new IPEndPoint(IPAddress.Loopback, BOOTP_DHCP.server_port_number), BOOTP_DHCP.client_port_number, 5000);

			Assert.Equal(new[] { "00-90-8F-01-23-45" }, asked);
			Assert.Equal(IPAddress.Loopback, answer.your_ip_address);
			Assert.Equal(IPAddress.Parse("255.255.255.0"), answer.subnet_mask);
			Assert.Equal("fw.cmp", answer.file);
			Assert.Equal(firmware, gateway.tftp_read(new IPEndPoint(answer.server_ip_address, tftp_port), answer.file));
			Assert.True(finished.WaitOne(5000));
			Assert.Same(board, finished_board);
		}

		[Fact]
		public void Browse_lists_the_gateway_that_announces_itself()
		{
			int browse_port = LOADER_RUN.free_udp_port();
			ManualResetEvent found = new ManualResetEvent(false);
			AUDIOCODES_BOARD found_board = null;
			ac.do_browse = true;
			ac.browse_flags = "aco=1 port=" + browse_port;
			ac.open(null, b => { found_board = b; found.Set(); }, null, null, null, null);

			gateway.announce(new IPEndPoint(IPAddress.Loopback, browse_port));

			Assert.True(found.WaitOne(5000));
			Assert.Equal("127.0.0.1", found_board.ip_addr_str);
			Assert.Equal("MP-114", found_board.board_type_str);
			Assert.Equal("6.60A.001", found_board.firmware_version_str);
			Assert.Equal("74565", found_board.serial_number_str);
		}

		[Fact]
		public void A_gateway_that_does_not_answer_times_out()
		{
			gateway.answering = false;
			// One second keeps the test short; board_info must stay null on failure.
			board.timeout_secs = 1;

			FB_ERROR fb_error = board.update_board_info(false);

			Assert.Equal((uint)SocketError.TimedOut, fb_error.error_number);
			Assert.Equal("The operation timed out.", fb_error.error_message);
			Assert.Null(board.board_info);
		}
	}
}
