using System;               // Flags

namespace TalriVia
{
    [Flags]
    public enum IPFS_DATA_TYPE : uint
    {
        Unknown = 0x00000000,
        Stream = 0x00000001,            // _buf contains an array of bytes
        Packet = 0x00000002,            // _buf contains a struct of byte size _length
        XmlUtf8 = 0x00000004,           // encoding=utf-8

        /// <summary>
        /// The high bit marks an error and can be tested apart from the type bits.
        /// </summary>
        Error_BufferTooSmallForPacket = 0x80000000,

        // The names the DotFax net sessions give these: XML travels as a whole packet, page data
        // as a stream. A write goes out on the host connection's next exchange in any case, so
        // flush asks for nothing more.
        XML = Packet | XmlUtf8,
        xml = XML,
        NONE = Unknown,
        none = Unknown,
        fax_comm_page = Stream,
        flush = 0,
    }

    public struct IPFS_DATA_TYPE_INFO
    {
        public IPFS_DATA_TYPE type;
        /// <summary>
        /// The length counts bytes of the payload that type describes.
        /// </summary>
        public int length;
    }
}
