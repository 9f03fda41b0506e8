/*
 * Receives syslog messages over UDP and hands each one to AUDIOCODES.audiocodes.syslog_callback
 * with its facility, severity and sender. open binds the configured port and starts one
 * BeginReceive. Each completion decodes the datagram, calls the callback and starts the next
 * receive, so at most one receive is pending. The closing flag, the client and the pending result
 * are used under a lock on AUDIOCODES.audiocodes, which close also takes before it stops the
 * chain.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace TalriVia
{
    public enum SYSLOG_FACILITY : byte
    {
        KERNEL = 0,
        USER = 1,
        MAIL = 2,
        DAEMON = 3,
        AUTH = 4,
        SYSLOG = 5,
        LPR = 6,
        NEWS = 7,
        UUCP = 8,
        CRON = 9,
        AUTHPRIV = 10,
        FTP = 11,
        NTP = 12,
        AUDIT = 13,
        ALERT = 14,
        CLOCK2 = 15,
        LOCAL0 = 16,
        LOCAL1 = 17,
        LOCAL2 = 18,
        LOCAL3 = 19,
        LOCAL4 = 20,
        LOCAL5 = 21,
        LOCAL6 = 22,
        LOCAL7 = 23,
        UNKNOWN = 255
    };

    public enum SYSLOG_SEVERITY : byte
    {
        EMERGENCY = 0,
        ALERT = 1,
        CRITICAL = 2,
        ERROR = 3,
        WARNING = 4,
        NOTICE = 5,
        INFORMATION = 6,
        DEBUG = 7,
        UNKNOWN = 255
    };


    public class SYSLOG
    {
        internal UdpClient syslog_udp_client = null;

        private IAsyncResult syslog_receive_async_result = null;
        private bool closing = false;

        private void syslog_receive_callback_proc(IAsyncResult ar)
        {
            IPEndPoint ep = new IPEndPoint(0, 0);

            byte[] asciiBytes;
            // EndReceive runs inside the lock so close cannot dispose the client between the
            // closing check and the call.
            lock (AUDIOCODES.audiocodes)
             {
                 if (closing)
                 {
                     syslog_receive_async_result = null;
                     return;
                 }
                 asciiBytes = syslog_udp_client.EndReceive(ar, ref ep);
             }

            if (asciiBytes != null)
            {
                // Exceptions from decoding or from the callback are swallowed so the receive chain
                // goes on.
                try
                {
                    string ascii = System.Text.Encoding.ASCII.GetString(asciiBytes);
                    if (!string.IsNullOrEmpty(ascii) && AUDIOCODES.audiocodes.syslog_callback != null)
                    {
                        SYSLOG_FACILITY facility = SYSLOG_FACILITY.UNKNOWN;
                        SYSLOG_SEVERITY severity = SYSLOG_SEVERITY.UNKNOWN;
                        if (ascii[0] == '<')
                        {
                            int priorityEndBracket;
                            if ((priorityEndBracket = ascii.IndexOf('>')) != -1)
                                try
                                {
                                    // The PRI number packs facility × 8 + severity, so <34> gives
                                    // facility 4 (AUTH) and severity 2 (CRITICAL). A value that is
                                    // not a number from 0 to 255 leaves both UNKNOWN and keeps the
                                    // text as received.
                                    byte pri = byte.Parse(ascii.Substring(1, priorityEndBracket - 1));
                                    facility = (SYSLOG_FACILITY)(pri >> 3);
                                    severity = (SYSLOG_SEVERITY)(pri & 7);
                                    ascii = ascii.Substring(priorityEndBracket + 1);
                                }
                                catch
                                {
                                }
                        }
                        ascii = ascii.Trim(new char[] { '\r', '\n', ' ' });
                        AUDIOCODES.audiocodes.syslog_callback(ascii, facility, severity, ep);
                    }
                }
                catch
                {
                }
            }

            // Starts the next receive unless close has begun; in that case the result is cleared
            // and the chain ends here.
            lock (AUDIOCODES.audiocodes)
            {
                if (closing)
                    syslog_receive_async_result = null;
                else
                    syslog_receive_async_result = syslog_udp_client.BeginReceive(new AsyncCallback(syslog_receive_callback_proc), null);
            }
        }

        public void close()
        {
            IAsyncResult ar;
            lock (AUDIOCODES.audiocodes)
            {
                // A second close returns at once.
                if (closing)
                    return;
                closing = true;
                ar = syslog_receive_async_result;
                if (syslog_udp_client != null)
                    syslog_udp_client.Close();
            }

            // Closing the client completes the pending receive, whose callback sees closing and
            // returns. The wait happens outside the lock because that callback needs the same
            // lock.
            if (ar != null)
                ar.AsyncWaitHandle.WaitOne();
            this.syslog_udp_client = null;
            ar = null;
        }

        public void open()
        {
            try
            {
                lock (AUDIOCODES.audiocodes)
                {
                    // Reset so that a closed instance can be opened again.
                    closing = false;
                    // bind to network adapter.
                    syslog_udp_client = new UdpClient((int)AUDIOCODES.audiocodes.syslog_port_number);
                    // receive asynchronously.
                    syslog_receive_async_result = syslog_udp_client.BeginReceive(new AsyncCallback(syslog_receive_callback_proc), null);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

    }
}
