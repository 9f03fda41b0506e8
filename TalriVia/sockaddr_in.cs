using System.Runtime.InteropServices;

namespace TalriVia
{
    /// <summary>
    /// The native IPv4 socket address the TFTP events carry: sin_port and sin_addr are in network
    /// byte order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct sockaddr_in
    {
        public short sin_family;
        public ushort sin_port;
        public uint sin_addr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] sin_zero;
    }
}
