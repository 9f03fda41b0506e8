/*
 * Describes the end-of-document packet: the shared header, the scan line count of the last page
 * and a status, as unsigned 32-bit fields laid out with no padding. dump writes each field as
 * decimal text after the header's own dump.
 */
using System.Runtime.InteropServices;   // StructLayout

namespace TalriVia
{    // this must match Q_END_DOC_PACKET in DT_MP200Q.h (dtlib)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal class IPFS_Q_END_DOC_PACKET
    {
        public IPFS_Q_HEADER_PACKET hdr;
        public uint last_page_scan_line_count;
        public uint status;

        // public methods
        public void dump(System.Text.StringBuilder sb)
        {
            hdr.dump(sb);
            sb.AppendLine(IPFS_CORE.NewLine + "END_DOC:");
            sb.Append("last_page_scan_line_count="); sb.AppendLine(last_page_scan_line_count.ToString());
            sb.Append("status="); sb.AppendLine(status.ToString());
        }

        // defaults
        public static readonly int packet_size = Marshal.SizeOf(typeof(IPFS_Q_END_DOC_PACKET));
    }
}
