/*
 * Managed mirrors of the native TFTP server's types: the event kinds its message callback reports,
 * and structures laid out field by field with ANSI strings so they match the native memory layout.
 */
using System.Runtime.InteropServices;

namespace TalriVia
{
    public enum acTTFTPEventMsgType
    {
        TFTP_MSG_REQUEST = 0,
        TFTP_MSG_PROGRESS = 1,
        TFTP_MSG_FINISHED = 2,
        TFTP_MSG_ERROR = 3
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct acTTFTPParams
    {
        public uint Timeout;
        public int MaximumReTransmits;
        public string TftpServerPath;
        public uint LocalIPAddress;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct acTTFTPRequestReport
    {
        public sockaddr_in saRemote;
        /// <summary>
        /// ByValTStr stores these strings inline as fixed-size character arrays, so each SizeConst
        /// is part of the layout and must match the native structure.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 500)]
        public string cpFilename;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string cpMode;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct acTTFTPProgress
    {
        public sockaddr_in saRemote;
        [MarshalAs(UnmanagedType.U4)]
        public uint PacketsTransmitted;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct acTTFTPErrorMessage
    {
        public sockaddr_in saRemote;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ErrorMessage;
    }
}
