using System;
using System.Net;
using System.Net.Sockets;

namespace TalriVia
{
    /// <summary>
    /// Sends an encoded request over UDP and waits for the answer with the same request id. The
    /// request is sent again every second until the answer comes or timeout_secs have passed; a
    /// reply to an earlier request is skipped. socket_error tells how the last send ended.
    /// </summary>
    public class SNMP_COM : IDisposable
    {
        /// <summary>
        /// Set while a board restarts: socket errors are then waited out like a missing answer.
        /// </summary>
        public bool ignore_socket_errors;
        public SocketError socket_error = SocketError.Success;

        private UdpClient udp_client = new UdpClient();

        /// <summary>
        /// Always returns a decoder. Its output is null when no answer was decoded: on a socket
        /// error, on a timeout, or when the answer was not a GetResponse.
        /// </summary>
        public SNMP_DECODE send(SNMP_ENCODE encode, IPEndPoint remote_end_point, int timeout_secs)
        {
            SNMP_DECODE decode = new SNMP_DECODE();
            DateTime give_up = DateTime.Now.AddSeconds(timeout_secs);
            socket_error = SocketError.Success;

            while (DateTime.Now < give_up)
            {
                DateTime resend = DateTime.Now.AddSeconds(1);
                try
                {
                    udp_client.Send(encode.pdu, encode.pdu_size, remote_end_point);
                    for (; ; )
                    {
                        int wait_ms = (int)((resend < give_up ? resend : give_up) - DateTime.Now).TotalMilliseconds;
                        if (wait_ms <= 0 || !udp_client.Client.Poll(wait_ms * 1000, SelectMode.SelectRead))
                            break;

                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] reply = udp_client.Receive(ref from);
                        decode = new SNMP_DECODE();
                        if (decode.parse(reply, reply.Length, encode.request_id) ||
                            decode.ErrorStatus != SNMP_DECODE.ErrorValue.wrongRequestId)
                            return decode;
                    }
                }
                catch (SocketException e)
                {
                    if (!ignore_socket_errors)
                    {
                        socket_error = e.SocketErrorCode;
                        return decode;
                    }
                    int wait_ms = (int)(resend - DateTime.Now).TotalMilliseconds;
                    if (wait_ms > 0)
                        System.Threading.Thread.Sleep(wait_ms);
                }
            }

            socket_error = SocketError.TimedOut;
            return decode;
        }

        public void Dispose()
        {
            udp_client.Close();
        }
    }
}
