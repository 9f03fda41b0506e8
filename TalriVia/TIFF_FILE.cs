using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace TalriVia
{
    /// <summary>
    /// Field types of a TIFF 6.0 IFD entry.
    /// </summary>
    public enum TIFF_TAG_TYPE : ushort
    {
        BYTE = 1,
        ASCII = 2,
        SHORT = 3,
        LONG = 4,
        RATIONAL = 5,
        SBYTE = 6,
        UNDEFINED = 7,
        SSHORT = 8,
        SLONG = 9,
        SRATIONAL = 10,
        FLOAT = 11,
        DOUBLE = 12
    }

    /// <summary>
    /// The TIFF tags that a fax page is written and read with, in ascending order.
    /// </summary>
    public enum TIFF_TAG : ushort
    {
        NewSubfileType = 254,
        ImageWidth = 256,
        ImageLength = 257,
        BitsPerSample = 258,
        Compression = 259,
        PhotometricInterpretation = 262,
        StripOffsets = 273,
        SamplesPerPixel = 277,
        RowsPerStrip = 278,
        StripByteCounts = 279,
        XResolution = 282,
        YResolution = 283,
        T4Options = 292,
        ResolutionUnit = 296,
        PageNumber = 297,
        Software = 305,
        Copyright = 33432
    }

    public static class TIFF_UTIL_TAG
    {
        public const TIFF_TAG ROWS_PER_STRIP = TIFF_TAG.RowsPerStrip;
    }

    /// <summary>
    /// The 8-byte file header; a new one is a little-endian header with no IFD yet.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TIFF_HEADER
    {
        public UInt16 byte_order = 0x4949;
        public UInt16 tiff_id = 42;
        public UInt32 ifd_offset;
    }

    /// <summary>
    /// One 12-byte IFD entry as it stands in the file. A value of up to 4 bytes is held in
    /// value_offset itself, a longer one is at the file offset value_offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TIFF_IFD_ENTRY
    {
        public TIFF_TAG tag;
        public TIFF_TAG_TYPE type;
        public UInt32 value_count;
        public UInt32 value_offset;

        public TIFF_IFD_ENTRY() { }

        public TIFF_IFD_ENTRY(TIFF_TAG tag, TIFF_TAG_TYPE type)
        {
            this.tag = tag;
            this.type = type;
        }
    }

    /// <summary>
    /// The 20-byte JBIG bi-level image header (BIH) that starts a JBIG stream; its 32-bit fields
    /// are big-endian.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    class JBIG_BIH
    {
        public byte lowest_resolution_layer;
        public byte highest_resolution_layer;
        public byte bit_planes;
        public byte reserved;
        public UInt32 width;
        public UInt32 height;
        public UInt32 lines_per_stripe;
        public byte max_at_pixel_horizontal_offset;
        public byte max_at_pixel_vertical_offset;
        public JBIG_ORDER order;
        public JBIG_OPTIONS options;
    }

    /// <summary>
    /// One page of a TIFF file: its image values and the IFD entries it is written with.
    /// </summary>
    public class TIFF_PAGE
    {
        public TIFF_UTIL_COMPRESSION compression;
        public UInt32 width;
        public UInt32 length;
        public int bits_per_pixel;
        public UInt32 dpi_x;
        public UInt32 dpi_y;
        public int page_number;
        public UInt32 image_byte_count;
        public string software;
        public string copyright;
        public List<TIFF_IFD_ENTRY> ifd_entry_list = new List<TIFF_IFD_ENTRY>();

        // The entries that the writer fills in once their values are known.
        public TIFF_IFD_ENTRY image_length_ifd_entry;
        public TIFF_IFD_ENTRY bits_per_sample_ifd_entry;
        public TIFF_IFD_ENTRY strip_offsets_ifd_entry;
        public TIFF_IFD_ENTRY rows_per_strip_ifd_entry;
        public TIFF_IFD_ENTRY strip_byte_counts_ifd_entry;
        public TIFF_IFD_ENTRY x_resolution_ifd_entry;
        public TIFF_IFD_ENTRY y_resolution_ifd_entry;
        public TIFF_IFD_ENTRY page_number_ifd_entry;
        public TIFF_IFD_ENTRY software_ifd_entry;
        public TIFF_IFD_ENTRY copyright_ifd_entry;

        // a page being read
        public TIFF_PAGE() { }

        // a page to write: one strip of already compressed data
        public TIFF_PAGE(TIFF_UTIL_COMPRESSION compression, UInt32 width, UInt32 bits_per_pixel,
                         UInt32 dpi_x, UInt32 dpi_y, string software, string copyright)
        {
            this.compression = compression;
            this.width = width;
            this.bits_per_pixel = (int)bits_per_pixel;
            this.dpi_x = dpi_x;
            this.dpi_y = dpi_y;
            this.software = software;
            this.copyright = copyright;

            UInt32 tiff_compression;
            switch (compression)
            {
                case TIFF_UTIL_COMPRESSION.MH:
                case TIFF_UTIL_COMPRESSION.MR:
                    tiff_compression = 3;
                    break;
                case TIFF_UTIL_COMPRESSION.MMR:
                    tiff_compression = 4;
                    break;
                case TIFF_UTIL_COMPRESSION.JBIG:
                    tiff_compression = 9;
                    break;
                case TIFF_UTIL_COMPRESSION.JPEG:
                case TIFF_UTIL_COMPRESSION.JPEG_CIELAB:
                    tiff_compression = 7;
                    break;
                default:
                    tiff_compression = 1;
                    break;
            }

            // page of a multi-page file
            add(TIFF_TAG.NewSubfileType, TIFF_TAG_TYPE.LONG, 1, 2);
            add(TIFF_TAG.ImageWidth, TIFF_TAG_TYPE.LONG, 1, width);
            image_length_ifd_entry = add(TIFF_TAG.ImageLength, TIFF_TAG_TYPE.LONG, 1, 0);
            bits_per_sample_ifd_entry = add(TIFF_TAG.BitsPerSample, TIFF_TAG_TYPE.SHORT, 1, bits_per_pixel);
            add(TIFF_TAG.Compression, TIFF_TAG_TYPE.SHORT, 1, tiff_compression);
            // WhiteIsZero for bi-level pages, CIELAB (ITU) or YCbCr for JPEG
            add(TIFF_TAG.PhotometricInterpretation, TIFF_TAG_TYPE.SHORT, 1,
                compression == TIFF_UTIL_COMPRESSION.JPEG_CIELAB ? 10u : compression == TIFF_UTIL_COMPRESSION.JPEG ? 6u : 0u);
            strip_offsets_ifd_entry = add(TIFF_TAG.StripOffsets, TIFF_TAG_TYPE.LONG, 1, 0);
            add(TIFF_TAG.SamplesPerPixel, TIFF_TAG_TYPE.SHORT, 1, bits_per_pixel > 1 ? 3u : 1u);
            rows_per_strip_ifd_entry = add(TIFF_TAG.RowsPerStrip, TIFF_TAG_TYPE.LONG, 1, 0);
            strip_byte_counts_ifd_entry = add(TIFF_TAG.StripByteCounts, TIFF_TAG_TYPE.LONG, 1, 0);
            x_resolution_ifd_entry = add(TIFF_TAG.XResolution, TIFF_TAG_TYPE.RATIONAL, 1, 0);
            y_resolution_ifd_entry = add(TIFF_TAG.YResolution, TIFF_TAG_TYPE.RATIONAL, 1, 0);
            if (tiff_compression == 3)
            {
                // bit 0 set: two-dimensional coding
                add(TIFF_TAG.T4Options, TIFF_TAG_TYPE.LONG, 1, compression == TIFF_UTIL_COMPRESSION.MR ? 1u : 0u);
            }
            // inches
            add(TIFF_TAG.ResolutionUnit, TIFF_TAG_TYPE.SHORT, 1, 2);
            page_number_ifd_entry = add(TIFF_TAG.PageNumber, TIFF_TAG_TYPE.SHORT, 2, 0);
            if (software != null)
                software_ifd_entry = add(TIFF_TAG.Software, TIFF_TAG_TYPE.ASCII, 0, 0);
            if (copyright != null)
                copyright_ifd_entry = add(TIFF_TAG.Copyright, TIFF_TAG_TYPE.ASCII, 0, 0);
        }

        TIFF_IFD_ENTRY add(TIFF_TAG tag, TIFF_TAG_TYPE type, UInt32 value_count, UInt32 value)
        {
            TIFF_IFD_ENTRY ifd_entry = new TIFF_IFD_ENTRY(tag, type);
            ifd_entry.value_count = value_count;
            ifd_entry.value_offset = value;
            ifd_entry_list.Add(ifd_entry);
            return ifd_entry;
        }
    }

    /// <summary>
    /// What the TIFF reader and writer share: the open file and the page at hand.
    /// </summary>
    public class TIFF_FILE
    {
        public Stream stream;
        public FileStream fs;
        public TIFF_PAGE page;
        public int page_count;

        /// <summary>
        /// Reverses the bit order of a byte, to turn one fill order into the other.
        /// </summary>
        public static readonly byte[] reverse_byte_table = make_reverse_byte_table();

        static byte[] make_reverse_byte_table()
        {
            byte[] table = new byte[256];
            for (int index = 0; index < 256; index++)
                for (int bit = 0; bit < 8; bit++)
                    if ((index & (1 << bit)) != 0)
                        table[index] |= (byte)(0x80 >> bit);
            return table;
        }

        // read a structure or class of sequential layout at the stream's position
        public Object read_object(Type type)
        {
            byte[] buffer = new byte[Marshal.SizeOf(type)];
            int count = 0;
            int c;
            while (count < buffer.Length && (c = stream.Read(buffer, count, buffer.Length - count)) > 0)
                count += c;
            if (count < buffer.Length)
                throw new EndOfStreamException("Unexpected end of tiff file");
            return INTEROP_UTIL.copy_byte_array_to_structure(buffer, 0, type);
        }

        public virtual void close()
        {
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
            fs = null;
        }
    }
}
