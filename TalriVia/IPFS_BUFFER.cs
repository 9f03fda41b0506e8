using System;
using System.Collections.Generic;
using System.IO;

namespace TalriVia
{
/// <summary>
/// The in or out buffer of a session: a ring of bytes, and a queue telling the type and length of
/// each piece in it. A packet is written and read whole or not at all; a stream piece may be
/// written and read in parts. A struct, as IPFS_SESSION initializes its two in place.
/// </summary>
internal struct IPFS_BUFFER
{
    internal class DTI_QUEUE
    {
        internal readonly LinkedList<IPFS_DATA_TYPE_INFO> list = new LinkedList<IPFS_DATA_TYPE_INFO>();

        public int count
        {
            get { return list.Count; }
        }

        // Whether the next piece out can go into that much space: a packet only whole.
        public bool next_out_fits_in_buffer(int space)
        {
            if (list.Count == 0)
                return false;
            IPFS_DATA_TYPE_INFO dti = list.First.Value;
            return (dti.type & IPFS_DATA_TYPE.Packet) == 0 ? space > 0 : dti.length <= space;
        }
    }

    private byte[] buf;
    private int head;                   // where the next read starts
    private int count;
    internal DTI_QUEUE dti_queue;

    public void init(IPFS_SESSION session, int size, bool is_in)
    {
        buf = new byte[size];
        head = count = 0;
        dti_queue = new DTI_QUEUE();
    }

    public void Dispose()
    {
        buf = new byte[0];
        head = count = 0;
        dti_queue.list.Clear();
    }

    public int bytes_in_buffer
    {
        get { return count; }
    }

    public int space_in_buffer
    {
        get { return buf.Length - count; }
    }

    // Copies in from the stream src, or else from b at offset; returns the bytes taken.
    public int write(Stream src, byte[] b, int offset, int length, IPFS_DATA_TYPE type)
    {
        if ((type & IPFS_DATA_TYPE.Packet) != 0 ? length > space_in_buffer : space_in_buffer == 0)
            return 0;

        int done = 0, todo = Math.Min(length, space_in_buffer);
        while (done < todo)
        {
            int tail = (head + count) % buf.Length;
            int part = Math.Min(todo - done, buf.Length - tail);
            if (src != null)
                part = src.Read(buf, tail, part);
            else
                Buffer.BlockCopy(b, offset + done, buf, tail, part);
            if (part <= 0)
                break;
            count += part;
            done += part;
        }

        // A stream piece joins the stream piece before it:
        LinkedListNode<IPFS_DATA_TYPE_INFO> last = dti_queue.list.Last;
        if (done > 0)
            if (last != null && last.Value.type == type && (type & IPFS_DATA_TYPE.Packet) == 0)
                last.Value = new IPFS_DATA_TYPE_INFO { type = type, length = last.Value.length + done };
            else
                dti_queue.list.AddLast(new IPFS_DATA_TYPE_INFO { type = type, length = done });
        return done;
    }

    // Copies out to the stream dst, or else into b at offset, from the next piece only; returns
    // the bytes given. A packet longer than length stays, with Error_BufferTooSmallForPacket.
    public int read(Stream dst, byte[] b, int offset, int length, out IPFS_DATA_TYPE type)
    {
        IPFS_DATA_TYPE_INFO dti;
        peek_next_read(out dti);
        type = dti.type;
        if (dti.length == 0)
            return 0;
        if ((dti.type & IPFS_DATA_TYPE.Packet) != 0 && dti.length > length)
        {
            type |= IPFS_DATA_TYPE.Error_BufferTooSmallForPacket;
            return 0;
        }

        int done = 0, todo = Math.Min(length, dti.length);
        while (done < todo)
        {
            int part = Math.Min(todo - done, buf.Length - head);
            if (dst != null)
                dst.Write(buf, head, part);
            else
                Buffer.BlockCopy(buf, head, b, offset + done, part);
            head = (head + part) % buf.Length;
            count -= part;
            done += part;
        }

        if (done == dti.length)
            dti_queue.list.RemoveFirst();
        else
            dti_queue.list.First.Value = new IPFS_DATA_TYPE_INFO { type = dti.type, length = dti.length - done };
        return done;
    }

    public void peek_next_read(out IPFS_DATA_TYPE_INFO dti)
    {
        dti = dti_queue.list.Count > 0 ? dti_queue.list.First.Value : new IPFS_DATA_TYPE_INFO { type = IPFS_DATA_TYPE.Unknown, length = 0 };
    }
}
}
