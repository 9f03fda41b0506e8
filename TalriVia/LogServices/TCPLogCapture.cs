/*
 * Accepts TCP clients that send newline-terminated log records and republishes each through
 * OnWriteToLog. Start opens the listener and a management thread that polls once a second. That
 * thread gives each pending client its own reader thread and tracks it in openConnections. A
 * reader passes plain lines straight to LogEvent. A SHOW command line is instead followed by
 * binary fields, which are read and turned into a comma-separated record by formatShowOutput. Stop
 * signals unload, waits for the management thread to close every tracked client, then stops the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace TalriVia.LogServices
{
    public class TCPLogCapture : ILogCapture
    {
        string TargetLog;
        TcpListener server;
        /// <summary>
        /// Shared by the management and reader threads, so every access holds its lock.
        /// </summary>
        List<TcpClient> openConnections;
        /// <summary>
        /// Null before Start and after stop, which makes a second stop call do nothing.
        /// </summary>
        ManualResetEvent unload;
		Thread managementThread;
        private string destination_log_name;

		[Flags]
		internal enum SHOW_PACKET_MODE : byte
		{
			RING0_MASK = 0x01,
			OVERFLOW_MASK = 0x02
		}

        /// <summary>
        /// One SHOW session, kept per connection and keyed by portID.
        /// </summary>
        private class ShowHandle
        {
			public string computer;
			public string portName;
			public uint portID;
			public uint displayMode;
        }

        /// <summary>
        /// Reads characters up to '\n' and drops every '\r', so "abc\r\n" gives "abc". Any
        /// exception, end of stream included, returns null; that ends the connection loop and
        /// discards a partial last line.
        /// </summary>
        private string readLine(BinaryReader br)
        {
			StringBuilder sb = new StringBuilder();

			try
			{
				for (char c = br.ReadChar(); c != '\n'; c = br.ReadChar())
                {
					if (c != '\r')
						sb.Append((char)c);
				}
				return sb.ToString();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Reads in chunks of at most 81920 bytes. If the stream ends early it returns fewer than
		/// count bytes, and a count of 0 gives an empty array.
		/// </summary>
		private byte[] readBytes(BinaryReader br, int count)
		{
			if (count < 0)
				throw new ArgumentOutOfRangeException("count");
			using (MemoryStream ms = new MemoryStream())
			{
				byte[] buffer = new byte[Math.Min(count, 81920)];
				int remaining = count;
				while (remaining > 0)
				{
					int n = br.Read(buffer, 0, Math.Min(remaining, buffer.Length));
					if (n == 0)
						break;
					ms.Write(buffer, 0, n);
					remaining -= n;
				}
				return ms.ToArray();
			}
		}

		private void connectionManagementThread()
		{
			try
			{
				while (!unload.WaitOne(1000, false))
				{
					try
					{
						if (server.Pending() == true)
						{
							Thread toStart = new Thread(new ParameterizedThreadStart(
								this.processConnectionThread), 150000);
							TcpClient connection = server.AcceptTcpClient();
							lock (this.openConnections)
							{
								this.openConnections.Add(connection);
							}
							toStart.Start(connection);
						}
					}
					catch (Exception ex)
					{
						Trace.WriteLine(ex.ToString());
					}
				}
				// Closing the clients makes their readers' reads fail, so each reader runs its
				// finally block and removes itself once this lock is released.
				lock (this.openConnections)
				{
					foreach (TcpClient cli in this.openConnections)
					{
						try
						{
							cli.Close();
						}
						catch { }
					}
				}
			}
          catch (Exception ex) { SharedUtility.Global.Trace(ex.ToString()); }
		}

		private void processConnectionThread(object param)
		{
			TcpClient client = (TcpClient)param;
			BinaryReader reader;
			string recv;

			Dictionary<uint, ShowHandle> showSessions = 
				new Dictionary<uint, ShowHandle>();

			try
			{
				reader = new BinaryReader(client.GetStream());
				try
				{
					while ((recv = this.readLine(reader)) != null)
					{
						try
						{
							// A line that matches no case is handed to LogEvent unchanged.
							switch (recv)
							{
								case "SHOW OPEN":
									{
										ShowHandle show = new ShowHandle();
										show.computer = this.readLine(reader);
										show.portName = this.readLine(reader);
										// BinaryReader reads little-endian. A repeated portID
										// replaces the earlier session.
										show.portID = reader.ReadUInt32();
										show.displayMode = reader.ReadUInt32();
										showSessions[show.portID] = show;
										recv = this.formatShowOutput(DateTime.Now, show, String.Format(
											"SHOW OPEN  = {0}", client.Client.RemoteEndPoint.ToString()),
											0, null);
									}
									break;
								case "SHOW WRITE":
									{
										// Payload order: port id, one mode byte, a UTC FILETIME,
										// an Int32 size, then that many bytes. An unknown port id
										// throws KeyNotFoundException, which the catch below
										// traces before the next line is read.
										ShowHandle show = showSessions[reader.ReadUInt32()];
										byte packetMode = reader.ReadByte();
										DateTime dateRecd = DateTime.FromFileTimeUtc(reader.ReadInt64());
										int size = reader.ReadInt32();
										byte[] data = this.readBytes(reader, size);
										recv = this.formatShowOutput(dateRecd, show, String.Format(
											"SHOW WRITE = {0}", size), 
											(SHOW_PACKET_MODE)packetMode, data);
									}
									break;
								case "SHOW CHANGE MODE":
									{
										ShowHandle show = showSessions[reader.ReadUInt32()];
										show.displayMode = reader.ReadUInt32();
										recv = this.formatShowOutput(DateTime.Now, show, "SHOW CHANGE MODE = " +
											show.displayMode.ToString(), 0, null);
									}
									break;
								case "SHOW CLOSE":
									{
										ShowHandle show = showSessions[reader.ReadUInt32()];
										recv = this.formatShowOutput(DateTime.Now, show, "SHOW CLOSE = " + show.portName,
											0, null);
									}
									break;
							}
							LogEvent evnt = new LogEvent(recv);
							if (OnWriteToLog != null)
								OnWriteToLog(this.LogName, evnt.EventType, evnt.TimeStamp,
									evnt.Source, evnt.Class, evnt.Message, evnt.Category,
									evnt.DataType, evnt.Data);
						}
						catch (Exception ex)
						{
							Trace.WriteLine(ex.ToString());
						}
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex.ToString());
				}
				finally
				{
					reader.Close();
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
			finally
			{
				// Runs however the connection ends, so the client is closed and removed from the
				// shared list.
				client.Close();
				lock (this.openConnections)
				{
					this.openConnections.Remove(client);
				}
			}
		}

		private void stop()
		{
			if (this.unload != null)
			{
				this.unload.Set();
				// Join comes first so no Pending or AcceptTcpClient call runs against a stopped
				// listener.
				this.managementThread.Join();
				this.server.Stop();
				this.unload = null;
			}
		}

		/// <summary>
		/// Retrieves the first line from a SHOW_PACKET.
		/// </summary>
        /// <remarks>Normal Windows line endings are \r\n, however some systems
        /// also send a \n in a \r\n pair.  We must handle both.</remarks>
		/// <param name="data"></param>
		/// <returns></returns>
		private string getFirstLine(byte[] data)
        {
			int index = 0;
			char ch;
			byte[] line = new byte[80];

			// Skip leading newlines
			while (index < data.Length &&
				((ch = (char)data[index]) == '\r' || ch == '\n'))
				index++;

			// ... then read the header
			int dex = index;
			int chars = 0;
			bool first = true;
			// Copies until '\r' or the end of the data. Commas are dropped, and each space before
			// the first copied character becomes eight spaces. Output is capped at 80 bytes, so
			// "\r\n  AB,C\r" gives 16 spaces then "ABC".
			while(dex < data.Length && (ch = (char)data[dex]) != '\r')
			{
				if (ch == ',')
					{}
				else if (ch == ' ' && first == true)
				{
					for (int i = 0; i < 8; i++)
					{
						if (chars < line.Length)
							line[chars++] = (byte)' ';
					}
				}
				else
				{
					if (chars < line.Length)
					{
						line[chars++] = (byte)ch;
						first = false;
					}
				}
				dex++;
			}
			return(Encoding.ASCII.GetString(line, 0, chars));
		}

		/// <summary>
		/// Format datagram for teleLog
		/// </summary>
		/// <param name="session"></param>
		/// <param name="data"></param>
		/// <returns></returns>
        private string formatShowOutput(DateTime dt, ShowHandle session, string msg, 
			SHOW_PACKET_MODE packetMode, byte[] data)
        {
            // Builds ",3,ms,computer,IP_FAX[.RING0][.OVERFLOW],text,port,flag,base64", where ms is
            // Ticks / 10000. With data, text is its first line, the flag is "1" and the bytes
            // follow in Base64. Without data, text is msg, the flag is "0" and the last field is
            // empty. Mode 0x03 gives "IP_FAX.RING0.OVERFLOW".
            StringBuilder sb = new StringBuilder();
            sb.Append(',');
            sb.Append("3");
            sb.Append(",");
            sb.Append((dt.Ticks / 10000).ToString());
			sb.Append(",");
			sb.Append(session.computer);
			sb.Append(",");
			sb.Append("IP_FAX");
			sb.Append((packetMode & SHOW_PACKET_MODE.RING0_MASK) != 0 ? ".RING0" : "");
			sb.Append((packetMode & SHOW_PACKET_MODE.OVERFLOW_MASK) != 0 ? ".OVERFLOW" : "");
			sb.Append(",");
			sb.Append(data != null ? this.getFirstLine(data) : msg);
			sb.Append(",");
			sb.Append(session.portName);
            sb.Append(",");
            sb.Append(data != null ? "1" : "0");
			sb.Append(",");
			sb.Append(data != null ? Convert.ToBase64String(data) : "");
			return sb.ToString();
        }

		#region ILogCapture Members

		public string Name
        {
            get
            {
                return this.GetType().Name;
            }
        }

        public string LogName
        {
            get
            {
                return this.destination_log_name;
            }
        }

		public long EventCount
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// Restarts the listener on a new port if one is given
		/// </summary>
		/// <param name="config"></param>
		public void Restart(SharedUtility.TAGLIST config)
		{
			// Only a "TcpPort" key triggers a restart. The management loop reads the server field
			// on each pass, so it polls the new listener.
			if (config.ContainsKey("TcpPort"))
			{
				this.server.Stop();
				this.server = new TcpListener(IPAddress.Any,
					config.GetProperty<int>("TcpPort"));
				this.server.Start();
			}
		}

        public event WriteToLogDelegate OnWriteToLog;

		public void Start(SharedUtility.TAGLIST config)
		{
            this.openConnections = new List<TcpClient>();
            this.destination_log_name = config.GetProperty<string>("TCPLog_LogTo");
			this.unload = new ManualResetEvent(false);
			this.server = new TcpListener(IPAddress.Any, 
                config.GetProperty<int>("TCPLog_Port"));
			this.server.Start();
			// The second argument is the thread's maximum stack size in bytes.
			this.managementThread = new Thread(this.connectionManagementThread,
                150000);
			this.managementThread.Start();
            SharedUtility.Global.Trace("start completed!!");
 	  }

		public void Stop()
		{
            this.stop();
		}

        #endregion
    }
}
