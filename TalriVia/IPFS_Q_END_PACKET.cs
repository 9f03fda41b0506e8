using System.Runtime.InteropServices;   // StructLayout, Marshal

namespace TalriVia
{    // this must match Q_END_PACKET in DT_MP200Q.h (dtlib)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal class IPFS_Q_END_PACKET
    {
        /// <summary>
        /// This packet has no header; it is the lone uint that ends a container's frame data.
        /// </summary>
        public uint end_tag;

        // defaults
        public static readonly int packet_size = Marshal.SizeOf(typeof(IPFS_Q_END_PACKET));
    }
}
