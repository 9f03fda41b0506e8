/*
 * Listens for syslog datagrams on a UDP port and republishes each through OnWriteToLog. Start
 * binds the configured port, defaulting to 514, and starts a receive thread. Each datagram is
 * decoded as ASCII; its PRI value yields a severity, mapped to a LogEventType, and a facility,
 * used as the category. The host is taken from after an RFC 3164 timestamp. Stop sets a flag,
 * closes the socket to wake the blocked receive, and joins the thread.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Diagnostics;

namespace TalriVia.LogServices
{
    /// <summary>
	/// Reference http://www.ietf.org/rfc/rfc3164.txt
	/// </summary>
	public class SysLogCapture : ILogCapture
	{
		#region Syslog Data Types

		/// <summary>
		/// Available values for the "facility" in the syslog message
		/// </summary>
		public enum Facility : int
		{
			kernel = 0,
			user = 1,
			mail = 2,
			system = 3,
			security = 4,
			internally = 5,
			printer = 6,
			news = 7,
			uucp = 8,
			cron = 9,
			security2 = 10,
			ftp = 11,
			ntp = 12,
			audit = 13,
			alert = 14,
			clock2 = 15,
			local0 = 16,
			local1 = 17,
			local2 = 18,
			local3 = 19,
			local4 = 20,
			local5 = 21,
			local6 = 22,
			local7 = 23,
		}

		/// <summary>
		/// Available values for the "severity" in the syslog message
		/// </summary>
		public enum Severity : int
		{
			emergency = 0,
			alert = 1,
			critical = 2,
			error =	3,
			warning = 4,
			notice = 5,
			info = 6,
			debug = 7
		}

		/// <summary>
		/// Interpret the entry's severity
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		private Severity ParseSeverity(string entry)
		{
			Severity result = Severity.info;
			try
			{
                // The PRI is the digits between '<' and '>'. For "<34>Oct ..." the loop stops at i
                // = 3, and 34 & 7 gives 2 (critical). With no '>' by index 5 the substring holds
                // non-digits, Convert throws and info is returned; an empty entry also returns
                // info.
                if (entry[0] == '<')
                {
                    int i = 1;
                    while (i < 6)
                    {
                        if (entry[i] == '>')
                            break;
                        i++;
                    }
                    int prio = Convert.ToInt32(entry.Substring(1, i - 1));
                    result = (Severity)(prio & 0x7);
                }
			}
			catch {}
			return result;
		}

		/// <summary>
		/// Interpret the syslog entry's facility
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
		private Facility ParseFacility(string entry)
		{
			Facility result = Facility.kernel;
			try
			{
                if (entry[0] == '<')
                {
                    int i = 1;
                    while (i < 6)
                    {
                        if (entry[i] == '>')
                            break;
                        i++;
                    }
                    int prio = Convert.ToInt32(entry.Substring(1, i - 1));
                    // The top bits give the facility, so 34 >> 3 gives 4 (security). Values above
                    // 191 give numbers with no named member, which ToString prints as digits.
                    result = (Facility)(prio >> 3);
                }
			}
			catch {}
			return result;
		}

		/// <summary>
		/// Parse the message to retrieve the host computer name
		/// </summary>
		/// <param name="entry"></param>
		/// <returns></returns>
        private string ParseHost(string entry)
		{
			string result = "";
			try
			{
                int ind = entry.IndexOf('>');
                // A '>' at index 2 to 4 means a 1- to 3-digit PRI, which is cut off.
                if (ind > 1 && ind < 5)
                {
                    entry = entry.Substring(ind + 1);
                }
                // Checks the "Mmm dd hh:mm:ss " layout. In "Oct 11 22:14:15 mymachine su: ..."
                // index 3 is a space, 12 a colon and 15 a space, so Substring(16) starts at
                // "mymachine" and the host ends at the next space. A short entry or no following
                // space throws and leaves "".
                if (entry[3] == ' ' && entry[12] == ':' && entry[15] == ' ')
                {
                    entry = entry.Substring(16);
                    result = entry.Substring(0, entry.IndexOf(' '));
                }
			}
			catch {}
			return result;
		}

		#endregion

        #region ILogCapture Members
        private string destination_log_name;
        Thread cThread;
        /// <summary>
        /// volatile so the receive thread sees the write made by Stop on another thread.
        /// </summary>
        private volatile bool unload;
        private UdpClient udpClient;
        private IPEndPoint endPoint;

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

		private void captureThread()
		{
            while (this.unload == false)
            {
                try
                {
                    // Blocks until a datagram arrives. After Stop closes the client this throws;
                    // the catch continues and the loop then sees the flag.
                    string entry = Encoding.ASCII.GetString(
                        udpClient.Receive(ref endPoint));

                    LogEventType eventType = LogEventType.Verbose;
                    switch (ParseSeverity(entry))
                    {
                        case Severity.emergency:
                        case Severity.alert:
                        case Severity.critical:
                        case Severity.error:
                            eventType = LogEventType.Error;
                            break;
                        case Severity.warning:
                            eventType = LogEventType.Warning;
                            break;
                        case Severity.notice:
                            eventType = LogEventType.Brief;
                            break;
                        case Severity.info:
                            eventType = LogEventType.Verbose;
                            break;
                        case Severity.debug:
                            eventType = LogEventType.Debug;
                            break;
                    }
					if (this.OnWriteToLog != null)
					{
                        // The whole datagram is the message, and the receipt time, not the syslog
                        // timestamp, is the event time.
                        OnWriteToLog(this.LogName, eventType, DateTime.Now, 
                            "SysLog", this.ParseHost(entry), entry,
                            this.ParseFacility(entry).ToString(), 
                            LogEventDataType.None, null);
					}
                }
                catch { continue; }
            }
		}

        public event WriteToLogDelegate OnWriteToLog;

        public void Start(SharedUtility.TAGLIST config)
        {
            int port = config.GetProperty<int>("SysLog_Port");
            if (port == 0)
                port = 514;
            this.destination_log_name = config.GetProperty<string>("SysLog_LogTo");
            this.udpClient = new UdpClient(port);
            endPoint = new IPEndPoint(IPAddress.Any, 0);
            // The second argument is the thread's maximum stack size in bytes.
            this.cThread = new Thread(this.captureThread, 150000);
            this.cThread.Start();
        }

        public void Stop()
        {
            if (this.cThread != null)
            {
                try
                {
                    // The flag is set before Close so the exception Close raises in Receive ends
                    // the loop at its next check.
                    this.unload = true;
                    this.udpClient.Close();
                    this.cThread.Join();
                    this.cThread = null;
                }
                catch
                {
                }
            }
        }

        #endregion
    }
}
