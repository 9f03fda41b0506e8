/*
 * Describes the container packet, which carries the shared header, a container type and a length,
 * and renders it as text. dump tests the top bit of container_type. When that bit is clear, the
 * value is named through IPFS_Q_CONTAINER_TYPE. When it is set, the remaining bits are a T30 frame
 * number labelled as NSF, DIS or a generic frame.
 */
using System.Runtime.InteropServices;   // StructLayout, Marshal

namespace TalriVia
{    // this must match Q_CONTAINER_PACKET in DT_MP200Q.h (dtlib)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal class IPFS_Q_CONTAINER_PACKET
    {
        public const int T30_DIS_FRAME = 0x80;
        public const int T30_NSF_FRAME = 32;

        public IPFS_Q_HEADER_PACKET hdr;
        public uint container_type;
        public int length;
        // this is followed by an NSF, CSI, or TSI T30 frame
        // and then by an IPFS_Q_END_PACKET

        // public methods
        public void dump(System.Text.StringBuilder sb)
        {
            hdr.dump(sb);
            sb.AppendLine(IPFS_CORE.NewLine + "CONTAINER:");
            sb.Append("container_type=");
            if ((container_type & (uint)IPFS_Q_CONTAINER_TYPE.T30_MASK) == 0)
            {
                sb.Append(container_type);
                sb.Append(" (");
                // A value with no named member, such as 3, prints as the number again, giving "3
                // (3)".
                sb.Append(((IPFS_Q_CONTAINER_TYPE)container_type).ToString());
                sb.AppendLine(")");
            }
            else
            {
                // For example, 0x80000080 masks to 128 and prints "128 (T30_DIS)", and 0x80000020
                // prints "32 (T30_NSF)".
                uint type = container_type & ~(uint)IPFS_Q_CONTAINER_TYPE.T30_MASK;
                sb.Append(type);
                switch (type)
                {
                    case T30_NSF_FRAME: sb.AppendLine(" (T30_NSF)"); break;
                    case T30_DIS_FRAME: sb.AppendLine(" (T30_DIS)"); break;
                    default: sb.AppendLine(" (T30 frame)"); break;
                }
            }
            sb.Append("length="); sb.AppendLine(length.ToString());
        }

        // defaults
        public static readonly int packet_size = Marshal.SizeOf(typeof(IPFS_Q_CONTAINER_PACKET));
    }
}
