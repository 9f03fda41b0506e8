/*
 * Describes the status packet: the shared header plus status, transfer kind and transfer value as
 * unsigned 32-bit fields with no padding between them. dump prints all three in decimal after the
 * header.
 */
using System.Runtime.InteropServices;   // StructLayout, Marshal

namespace TalriVia
{    // this must match Q_STATUS_PACKET in DT_MP200Q.h (dtlib)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal class IPFS_Q_STATUS_PACKET
    {
        public IPFS_Q_HEADER_PACKET hdr;
        public uint status;
        /// <summary>
        /// Holds a raw code; IPFS_Q_STATUS_TXFER_TYPE defines 1 as PAGES, but dump prints only the
        /// number.
        /// </summary>
        public uint txfer_type;
        public uint txfer_value;

        // public methods
        public void dump(System.Text.StringBuilder sb)
        {
            hdr.dump(sb);
            sb.AppendLine(IPFS_CORE.NewLine + "STATUS:");
            sb.Append("status="); sb.AppendLine(status.ToString());
            sb.Append("txfer_type="); sb.AppendLine(txfer_type.ToString());
            sb.Append("txfer_value="); sb.AppendLine(txfer_value.ToString());
        }

        // defaults
        public static readonly int packet_size = Marshal.SizeOf(typeof(IPFS_Q_STATUS_PACKET));
    }
}
