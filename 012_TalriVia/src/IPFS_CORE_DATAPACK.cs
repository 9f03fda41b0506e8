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
