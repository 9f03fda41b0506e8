using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace TalriVia
{
    /// <summary>
    /// Reads a little-endian TIFF page by page: each page's IFD entries and values, then its
    /// strips of image data as they stand in the file, still compressed.
    /// </summary>
    public class TIFF_FILE_READER : TIFF_FILE
    {
        public BinaryReader br;

        uint next_ifd_offset;
        HashSet<uint> visited_ifd_offsets = new HashSet<uint>();
        uint[] strip_offsets;
        uint[] strip_byte_counts;
        int strip_index;
        uint strip_bytes_read;

        //open a tiff file for reading
        public void open(string tiff_file_name)
        {
            open(fs = new FileStream(tiff_file_name, FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        //read a tiff from a stream
        public void open(Stream stream)
        {
            this.stream = stream;
            br = new BinaryReader(stream);
            TIFF_HEADER tiff_header = (TIFF_HEADER)read_object(typeof(TIFF_HEADER));

            if (tiff_header.tiff_id != 42)
                throw new Exception("Invalid tiff id");
            else if (tiff_header.byte_order != 0x4949)
                throw new Exception("Only Intel Byte order is supported");

            next_ifd_offset = tiff_header.ifd_offset;
        }

        //read the next page's ifd; false when there are no more pages
        public bool next_read_page()
        {
            if (next_ifd_offset == 0)
                return false;
            // A chain that loops back on itself ends with an error, as in open_append.
            if (!visited_ifd_offsets.Add(next_ifd_offset))
                throw new Exception("Invalid ifd chain");

            stream.Position = next_ifd_offset;
            page = new TIFF_PAGE();
            UInt16 entry_count = br.ReadUInt16();
            while (entry_count-- > 0)
            {
                page.ifd_entry_list.Add((TIFF_IFD_ENTRY)read_object(typeof(TIFF_IFD_ENTRY)));
            }
            next_ifd_offset = br.ReadUInt32();
            page.page_number = ++page_count;

            uint tiff_compression = 1, t4_options = 0, photometric = 0, samples_per_pixel = 1;
            strip_offsets = strip_byte_counts = null;
            foreach (TIFF_IFD_ENTRY ifd_entry in page.ifd_entry_list)
            {
                switch (ifd_entry.tag)
                {
                    case TIFF_TAG.ImageWidth:
                        page.width = read_values(ifd_entry)[0];
                        break;
                    case TIFF_TAG.ImageLength:
                        page.length = read_values(ifd_entry)[0];
                        break;
                    case TIFF_TAG.BitsPerSample:
                        page.bits_per_pixel = (int)read_values(ifd_entry)[0];
                        break;
                    case TIFF_TAG.SamplesPerPixel:
                        samples_per_pixel = read_values(ifd_entry)[0];
                        break;
                    case TIFF_TAG.Compression:
                        tiff_compression = read_values(ifd_entry)[0];
                        break;
                    case TIFF_TAG.T4Options:
                        t4_options = read_values(ifd_entry)[0];
                        break;
                    case TIFF_TAG.PhotometricInterpretation:
                        photometric = read_values(ifd_entry)[0];
                        break;
                    case TIFF_TAG.StripOffsets:
                        strip_offsets = read_values(ifd_entry);
                        break;
                    case TIFF_TAG.StripByteCounts:
                        strip_byte_counts = read_values(ifd_entry);
                        break;
                    case TIFF_TAG.XResolution:
                        page.dpi_x = read_resolution(ifd_entry);
                        break;
                    case TIFF_TAG.YResolution:
                        page.dpi_y = read_resolution(ifd_entry);
                        break;
                }
            }
            page.bits_per_pixel *= (int)samples_per_pixel;

            switch (tiff_compression)
            {
                case 1:
                    page.compression = TIFF_UTIL_COMPRESSION.MensorUncompressed;
                    break;
                case 3:
                    page.compression = (t4_options & 1) != 0 ? TIFF_UTIL_COMPRESSION.MR : TIFF_UTIL_COMPRESSION.MH;
                    break;
                case 4:
                    page.compression = TIFF_UTIL_COMPRESSION.MMR;
                    break;
                case 7:
                    page.compression = photometric == 10 ? TIFF_UTIL_COMPRESSION.JPEG_CIELAB : TIFF_UTIL_COMPRESSION.JPEG;
                    break;
                case 9:
                    page.compression = TIFF_UTIL_COMPRESSION.JBIG;
                    break;
                default:
                    page.compression = TIFF_UTIL_COMPRESSION.UNSUPPORTED;
                    break;
            }

            if (strip_offsets == null || strip_byte_counts == null || strip_offsets.Length != strip_byte_counts.Length)
                throw new Exception("Invalid tiff strips");
            page.image_byte_count = 0;
            foreach (uint strip_byte_count in strip_byte_counts)
                page.image_byte_count += strip_byte_count;
            strip_index = 0;
            strip_bytes_read = 0;
            return true;
        }

        // the SHORT or LONG values of an entry, held in the entry or at its offset
        internal uint[] read_values(TIFF_IFD_ENTRY ifd_entry)
        {
            int size = ifd_entry.type == TIFF_TAG_TYPE.SHORT ? 2 : 4;
            uint[] values = new uint[ifd_entry.value_count];
            byte[] data = BitConverter.GetBytes(ifd_entry.value_offset);
            if (values.Length * size > 4)
            {
                stream.Position = ifd_entry.value_offset;
                if ((data = br.ReadBytes(values.Length * size)).Length < values.Length * size)
                    throw new EndOfStreamException("Unexpected end of tiff file");
            }
            for (int i = 0; i < values.Length; i++)
                values[i] = size == 2 ? BitConverter.ToUInt16(data, i * 2) : BitConverter.ToUInt32(data, i * 4);
            return values;
        }

        // a RATIONAL resolution, numerator over denominator
        uint read_resolution(TIFF_IFD_ENTRY ifd_entry)
        {
            stream.Position = ifd_entry.value_offset;
            uint numerator = br.ReadUInt32();
            uint denominator = br.ReadUInt32();
            return denominator == 0 ? 0 : numerator / denominator;
        }

        //read the page's image data across its strips; 0 at the end of the page
        public int read_image_data(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (count > 0 && strip_index < strip_offsets.Length)
            {
                uint strip_bytes_left = strip_byte_counts[strip_index] - strip_bytes_read;
                if (strip_bytes_left == 0)
                {
                    strip_index++;
                    strip_bytes_read = 0;
                    continue;
                }
                stream.Position = strip_offsets[strip_index] + strip_bytes_read;
                int c = stream.Read(buffer, offset, (int)Math.Min(strip_bytes_left, (uint)count));
                if (c == 0)
                    throw new EndOfStreamException("Unexpected end of tiff file");
                strip_bytes_read += (uint)c;
                offset += c;
                count -= c;
                total += c;
            }
            return total;
        }

        public override void close()
        {
            br = null;
            base.close();
        }
    }

    /// <summary>
    /// A TIFF read page by page into unmanaged memory, for a fax device's image buffer.
    /// </summary>
    public class TIFF_FAX : TIFF_FILE_READER
    {
        //read up to count bytes of the page's image data to dst; 0 at the end of the page
        public uint read(IntPtr dst, uint count)
        {
            byte[] buffer = new byte[count];
            int c = read_image_data(buffer, 0, (int)count);
            Marshal.Copy(buffer, 0, dst, c);
            return (uint)c;
        }
    }
}
