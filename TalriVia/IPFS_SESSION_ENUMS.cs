using System;               // [Flags]

namespace TalriVia
{
    [Flags]
    internal enum IPFS_SESSION_IO : uint
    {
        IN_BUF = 0x00000001,                // new bytes received
        OUT_BUF = 0x00000002,               // new bytes to send
        /// <summary>
        /// READ and WRITE stay set while an async receive or send is pending, so a second one is
        /// not started.
        /// </summary>
        READ = 0x00000004,                  // Socket.Receive has been called, BeginReceive m_cb() pending
        WRITE = 0x00000008,                 // Socket.Send has been called, BeginSend m_cb() pending

        /// <summary>
        /// A zero-length receive means the peer closed; closing is put off while work remains.
        /// </summary>
        DELAYED_CLOSE = 0x00000010,         // we got a zero-length recv after we were already done
        ACTION_EVENT = 0x00000020,          // an async event needs to be handled
        ACCELERATION_DONE = 0x00000040,     // no more acceleration is possible
        DOWNSHIFT = 0x00000080,             // we are switching back to TCP (and it is OK to do so)
        SYNC_XMLBC_RECV = 0x00000100,       // the receive buffer went from empty to holding data

        // The names IPFS_CLIENT_SESSION.io_notification gives these notifications:
        READ_RX_WINDOW = OUT_BUF,           // new bytes to send: the remote's window is to be read
        WRITE_RX_WINDOW = OUT_BUF,
        READ_RX_BUFFER = IN_BUF,            // the reader freed receive buffer space: tell the remote
        WRITE_CONTINUE = WRITE,
        REMOTE_CLOSE = DELAYED_CLOSE,
        DETECTED_DOWNSHIFT = DOWNSHIFT,
    }

    public enum IPFS_SESSION_STATE
    {   // this must match DT_FC_SESSION::session_state in FaxCompOverIP.h (dt_v900_fax) and DT_MP200_SESSION::state in DT_MP200.h (dtlib) 
        /// <summary>
        /// The values are ordered by the native headers, so insert no member in the middle.
        /// </summary>
        StartOutboundConnect = 0,
        WaitOutboundConnect,
        StartInboundConnect,
        WaitInboundConnect,
        Connected,
        StartClose,
        Closed,

        // The names IPFS_CLIENT_SESSION gives these states:
        NOT_OPENED = StartOutboundConnect,  // the send request is still to go
        RECEIPT_PENDING = StartInboundConnect, // the receive request is still to be answered
        Closing = StartClose,
        // and the names the DotFax net sessions give them:
        CONNECTED = Connected,
        ACTIVE = Connected,
        CLOSING = StartClose,
    }

    // The close status IPFS_CLIENT_SESSION.close_session sends (IPFS_SESSION.OC_STAT_*):
    internal static class OPEN_CLOSE_STATUS
    {
        public const uint NONE = IPFS_SESSION.OC_STAT_NO_ERROR;
        public const uint FLUSH_TIMEOUT = IPFS_SESSION.OC_STAT_FAST_CLOSE;  // no more waiting for the remote to read
    }
}
