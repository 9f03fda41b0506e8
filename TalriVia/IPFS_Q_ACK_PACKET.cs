/*
 * Describes the acknowledgement packet as a byte-packed sequential layout: the shared header
 * followed by a 32-bit status. dump writes the header's own text first, then the status as a plain
 * unsigned decimal.
 */
using System.Runtime.InteropServices;   // StructLayout, Marshal

namespace TalriVia
{    // this must match Q_ACK_PACKET in DT_MP200Q.h (dtlib)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal class IPFS_Q_ACK_PACKET
    {
        public IPFS_Q_HEADER_PACKET hdr;
        public uint status;

        // public methods
        public void dump(System.Text.StringBuilder sb)
        {
            hdr.dump(sb);
            sb.AppendLine(IPFS_CORE.NewLine + "ACK:");
            sb.Append("status="); sb.AppendLine(status.ToString());
        }

        // defaults
        public static readonly int packet_size = Marshal.SizeOf(typeof(IPFS_Q_ACK_PACKET));
    }
}
