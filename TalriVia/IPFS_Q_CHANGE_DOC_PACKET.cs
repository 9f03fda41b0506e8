using System.Runtime.InteropServices;   // StructLayout, Marshal

namespace TalriVia
{    // this must match Q_CHANGE_DOC_PACKET in DT_MP200Q.h (dtlib)
    /// <summary>
    /// A change-doc packet is only the header, so its size equals the header's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal class IPFS_Q_CHANGE_DOC_PACKET
    {
        public IPFS_Q_HEADER_PACKET hdr;

        // public methods
        public void dump(System.Text.StringBuilder sb)
        {
            hdr.dump(sb);
            // No fields follow the header, so the dump adds only this label.
            sb.AppendLine(IPFS_CORE.NewLine + "CHANGE_DOC:");
        }

        // defaults
        public static readonly int packet_size = Marshal.SizeOf(typeof(IPFS_Q_CHANGE_DOC_PACKET));
    }
}
