// Stand-in for SIPTester.exe, the outside program that VoIPFaxSetupLib.test_sip_host runs to see
// whether a SIP host answers. It sends a SIP OPTIONS request over UDP to the host it is given,
// waits for the final response and writes what came back to the result file, one "Name:value"
// entry per line ended by "[EoL]", as test_sip_host reads it: Status (the run itself), SIPStatus
// (the SIP answer), SIPIPAddress, SIPUserAgent, SIPServer. The messages go to SIPTester.log in
// the log folder.
//   SIPTester.exe xml=0 "SIPHost=host[:port]" "LogPath=folder" "result file"
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPTester
{
	public static class SIP_TESTER
	{
		const int SIP_PORT = 5060;
		const string EOL = "[EoL]\r\n";

		public static int Main(string[] args)
		{
			string sip_host = null, log_path = null, result_file = null;
			foreach (string arg in args)
			{
				if (arg.StartsWith("SIPHost=", StringComparison.OrdinalIgnoreCase))
					sip_host = arg.Substring(8);
				else if (arg.StartsWith("LogPath=", StringComparison.OrdinalIgnoreCase))
					log_path = arg.Substring(8);
				else if (arg.IndexOf('=') < 0)
					result_file = arg;
			}
			if (result_file == null)
			{
				Console.Error.WriteLine("SIPTester.exe xml=0 \"SIPHost=host[:port]\" \"LogPath=folder\" \"result file\"");
				return 2;
			}

			StringBuilder result = new StringBuilder(), log = new StringBuilder();
			string status = "OK";
			try
			{
				if (string.IsNullOrEmpty(sip_host))
					throw new ArgumentException("No SIP host given");
				test(sip_host, result, log);
			}
			catch (Exception e)
			{
				status = e.Message;
			}
			result.Insert(0, "Status:" + status + EOL);
			File.WriteAllText(result_file, result.ToString());
			if (!string.IsNullOrEmpty(log_path))
				File.AppendAllText(Path.Combine(log_path, "SIPTester.log"), log.ToString());
			return 0;
		}

		/// <summary>
		/// Sends OPTIONS to the host, again after 0.5, 1, 2 and 4 seconds while nothing comes back
		/// (RFC 3261 timer E), and reads the first final response to it.
		/// </summary>
		static void test(string sip_host, StringBuilder result, StringBuilder log)
		{
			string host = sip_host;
			int port = SIP_PORT, colon = sip_host.LastIndexOf(':');
			if (colon > 0)
			{
				host = sip_host.Substring(0, colon);
				port = int.Parse(sip_host.Substring(colon + 1));
			}
			IPAddress ip_address = resolve(host);
			result.Append("SIPIPAddress:" + ip_address + (colon > 0 ? ":" + port : string.Empty) + EOL);

			using (UdpClient udp_client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
			{
				// Connected, so a closed port comes back at once as an error.
				udp_client.Connect(ip_address, port);
				IPEndPoint local = (IPEndPoint)udp_client.Client.LocalEndPoint;
				string call_id = Guid.NewGuid().ToString("N") + "@" + local.Address;
				string request = string.Format(
					"OPTIONS sip:{0}:{1} SIP/2.0\r\n" +
					"Via: SIP/2.0/UDP {2}:{3};branch=z9hG4bK{4};rport\r\n" +
					"Max-Forwards: 70\r\n" +
					"From: <sip:siptester@{2}>;tag={5}\r\n" +
					"To: <sip:{0}:{1}>\r\n" +
					"Call-ID: {6}\r\n" +
					"CSeq: 1 OPTIONS\r\n" +
					"Contact: <sip:siptester@{2}:{3}>\r\n" +
					"Accept: application/sdp\r\n" +
					"User-Agent: SIPTester\r\n" +
					"Content-Length: 0\r\n\r\n",
					host, port, local.Address, local.Port, Guid.NewGuid().ToString("N").Substring(0, 16),
					new Random().Next(), call_id);
				byte[] request_bytes = Encoding.ASCII.GetBytes(request);

				string sip_status = string.Format("No answer from {0}:{1}", ip_address, port);
				try
				{
					for (int wait_ms = 500; wait_ms <= 4000; wait_ms *= 2)
					{
						udp_client.Send(request_bytes, request_bytes.Length);
						log.AppendFormat("{0:u} sent to {1}:{2}\r\n{3}", DateTime.Now, ip_address, port, request);
						DateTime give_up = DateTime.Now.AddMilliseconds(wait_ms);
						while (DateTime.Now < give_up)
						{
							if (!udp_client.Client.Poll(100000, SelectMode.SelectRead))
								continue;
							IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
							string response = Encoding.ASCII.GetString(udp_client.Receive(ref from));
							log.AppendFormat("{0:u} received from {1}\r\n{2}\r\n", DateTime.Now, from, response);
							string[] lines = response.Split(new string[] { "\r\n" }, StringSplitOptions.None);
							string[] status_line = lines[0].Split(new char[] { ' ' }, 3);
							int code;
							// Only a final response to this request counts.
							if (status_line.Length < 2 || status_line[0] != "SIP/2.0" || !int.TryParse(status_line[1], out code) ||
								code < 200 || header(lines, "Call-ID") != call_id)
								continue;
							sip_status = code / 100 == 2 ? "OK" : lines[0].Substring(8);
							result.Append("SIPStatus:" + sip_status + EOL);
							if (header(lines, "User-Agent") != null)
								result.Append("SIPUserAgent:" + header(lines, "User-Agent") + EOL);
							if (header(lines, "Server") != null)
								result.Append("SIPServer:" + header(lines, "Server") + EOL);
							return;
						}
					}
				}
				catch (SocketException e)
				{
					sip_status = string.Format("{0} ({1}:{2})", e.Message, ip_address, port);
				}
				log.AppendFormat("{0:u} {1}\r\n", DateTime.Now, sip_status);
				result.Append("SIPStatus:" + sip_status + EOL);
			}
		}

		static IPAddress resolve(string host)
		{
			IPAddress ip_address;
			if (IPAddress.TryParse(host, out ip_address))
				return ip_address;
			foreach (IPAddress a in Dns.GetHostEntry(host).AddressList)
				if (a.AddressFamily == AddressFamily.InterNetwork)
					return a;
			throw new Exception("Host not found: " + host);
		}

		/// <returns>The value of the named header, or null.</returns>
		static string header(string[] lines, string name)
		{
			for (int i = 1; i < lines.Length && lines[i] != string.Empty; i++)
			{
				int colon = lines[i].IndexOf(':');
				if (colon > 0 && string.Compare(lines[i].Substring(0, colon).Trim(), name, true) == 0)
					return lines[i].Substring(colon + 1).Trim();
			}
			return null;
		}
	}
}
