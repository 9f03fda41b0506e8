using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace TalriVia
{
    /// <summary>
    /// Writes a little-endian TIFF where each IFD's trailing next-offset field is patched once the
    /// following IFD is written, so the chain is built in one forward pass.
    /// </summary>
    public class TIFF_FILE_WRITER : TIFF_FILE
    {
        public BinaryWriter bw;

        /// <summary>
        /// File position of the 4-byte next-IFD field in the last written IFD; it is 4 for an empty
        /// file, which is the first-IFD field in the header.
        /// </summary>
        uint next_ifd_offset_offset;
        uint ifd_offset;
        MemoryStream jbig_bih_ms;
        JBIG_BIH jbig_bih;
        JBIG_MARKER current_jbig_marker;
        JBIG_READ_STATE jbig_state;
        UInt32 jbig_uint;
        UInt32 jbig_newlen;
        UInt32 jbig_counter;

        bool pending_write_ifd_for_start_page;

        //write a new tiff file
        public void create(string tiff_file_name)
        {
            // A fresh file has no IFDs yet, so the first page's offset goes into the header field
            // at byte 4.
            next_ifd_offset_offset = 4;

            try
            {
                // FileShare.Read lets other processes read the file while it is being written, but
                // not write to it.
                stream = fs = new FileStream(tiff_file_name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                bw = new BinaryWriter(stream);
                write_object(new TIFF_HEADER());
            }
            catch (Exception ex)
            {
                close();
                // Rethrowing with "throw ex" resets the stack trace to this method.
                throw ex;
            }
        }

        // append images to an existing tiff file
        public void open_append(string tiff_file_name)
        {
            TIFF_HEADER tiff_header;
            BinaryReader br = null;

            try
            {
                try
                {
                    stream = fs = new FileStream(tiff_file_name,
                                                FileMode.Open,
                                                FileAccess.ReadWrite,
                                                FileShare.ReadWrite);
                    br = new BinaryReader(stream);
                    tiff_header = (TIFF_HEADER)read_object(typeof(TIFF_HEADER));

                    if (tiff_header.tiff_id != 42)
                        throw new Exception("Invalid tiff id");
                    else if (tiff_header.byte_order != 0x4949)
                        throw new Exception("Only Intel Byte order is supported");

                    //get the offset to the first image file directory
                    uint test_ifd_offset = tiff_header.ifd_offset;

                    //are there any ifd's ?
                    next_ifd_offset_offset = 4;
                    // Remembers each visited offset so a file whose IFD chain loops back on itself
                    // throws here and is not walked forever.
                    HashSet<uint> visited_ifd_offsets = new HashSet<uint>();
                    while (test_ifd_offset != 0)
                    {
                        if (!visited_ifd_offsets.Add(test_ifd_offset))
                            throw new Exception("Invalid ifd chain");

                        //seek to this ifd
                        fs.Position = test_ifd_offset;

                        //get the number of ifd entries
                        UInt16 entry_count = br.ReadUInt16();

                        //count the pages
                        page_count++;

                        //advance past the ifd entries
                        fs.Position += entry_count * Marshal.SizeOf(typeof(TIFF_IFD_ENTRY));

                        //cache the next ifd offset offset
                        next_ifd_offset_offset = (uint)fs.Position;

                        //read the next ifd offset value
                        test_ifd_offset = (uint)br.ReadUInt32();
                    }

                    //advance to end of file for appending
                    stream.Seek(0, SeekOrigin.End);
                    // All new page data and IFDs go past the old end of file; only the old last
                    // IFD's next-offset field is patched later.
                    bw = new BinaryWriter(stream);
                }
                catch
                {
                    //the file could not be appended to, start a new one
                    if (br != null)
                    {
                        br.Close();
                        br = null;
                    }
                    page_count = 0;
                    // Any failure while reading the old file, such as a bad header, a looping
                    // chain or a truncated IFD, falls back to overwriting it with an empty TIFF.
                    create(tiff_file_name);
                    return;
                }
            }
            catch(Exception ex)
            {
                if (br != null)
                {
                    br.Close();
                    br = null;
                }
                close();
                throw ex;
            }
        }

        //override the close/
        public override void close()
        {
            if (bw != null)
            {
                // Page totals are only known once the last page is written, so they are patched
                // into every IFD on close.
                if (page_count > 0)
                {
                    update_page_counts();
                }
                bw.Close();
                bw = null;
            }
            base.close();
        }

        //write a block of bytes
        public uint write_value(byte[] bytes_to_write)
        {
            uint value_offset = (uint)stream.Position;
            stream.Write(bytes_to_write, 0, bytes_to_write.Length);
            return value_offset;
        }

        //write object
        public uint write_object(Object object_to_write)
        {
            byte[] buffer = INTEROP_UTIL.copy_structure_to_byte_array(object_to_write, null, 0);
            return write_value(buffer);
        }

        //write bytes to this tiff from another tiff
        public uint write_bytes_from(TIFF_FILE_READER src_tiff_file, uint src_offset, uint bytes_to_copy)
        {
            uint dst_start_pos = (uint)stream.Position;
            src_tiff_file.stream.Position = src_offset;

            while (bytes_to_copy > 0)
            {
                byte[] bytes_to_write = src_tiff_file.br.ReadBytes(
                    (int)(bytes_to_copy > 1024 ? 1024 : bytes_to_copy));
                // A short source file would otherwise loop forever, because ReadBytes returns an
                // empty array at end of stream.
                if (bytes_to_write.Length == 0)
                    throw new EndOfStreamException("Unexpected end of source tiff file");
                stream.Write(bytes_to_write, 0, bytes_to_write.Length);

                bytes_to_copy -= (uint)bytes_to_write.Length;
            }
            return dst_start_pos;
        }

        //write ifd
        public void write_ifd(List<TIFF_IFD_ENTRY> ifd_entry_list)
        {
            //seek to the ifd to write
            stream.Position = ifd_offset;

            //write the number of entries to the ifd
            bw.Write((UInt16)ifd_entry_list.Count);

            //write the array of ifd entries
            foreach (TIFF_IFD_ENTRY ifd_entry in ifd_entry_list)
            {
                write_object(ifd_entry);
            }

            //write the dummy next ifd offset at the end of the ifd
            next_ifd_offset_offset = (uint)stream.Position;
            bw.Write((UInt32)0);

            //move back to the end of file
            stream.Position = stream.Length;
        }

        // start to write a new page ifd when all data sizes are known before writing the data
        public void start_write_ifd_before_data(List<TIFF_IFD_ENTRY> ifd_entry_list)
        {
            // The page is counted here, before _start_write_page uses page_count to set the page
            // number.
            page_count++;

            //remember where this ifd begins.
            ifd_offset = (uint)stream.Position;

            //seek to next_ifd_offset_offset
            stream.Position = next_ifd_offset_offset;

            //write the offset of this ifd to the next_ifd_offset of the previous ifd
            bw.Write((UInt32)ifd_offset);

            write_ifd(ifd_entry_list);
        }

        // finish a page with an ifd by writing the ifd again with correct data sizes
        public void write_ifd_after_data(List<TIFF_IFD_ENTRY> ifd_entry_list)
        {
            page_count++;

            //remember where this ifd begins.
            ifd_offset = (uint)stream.Position;

            //seek to next_ifd_offset_offset
            stream.Position = next_ifd_offset_offset;

            //write the offset of this ifd to the next_ifd_offset of the previous ifd
            bw.Write((UInt32)ifd_offset);

            write_ifd(ifd_entry_list);
        }

        /// <summary>
        /// Reserves the IFD first, then writes the out-of-line values after it, then rewrites the
        /// IFD so its entries point at those values.
        /// </summary>
        private void _start_write_page()
        {
            pending_write_ifd_for_start_page = false;
            start_write_ifd_before_data(page.ifd_entry_list);
            // Colour pages need three 16-bit sample sizes, and 6 bytes do not fit in the 4-byte
            // value field, so they go out of line.
            if (page.bits_per_pixel > 1)
            {
                //write bits per sample value again
                //because writing the ifd has overwritten the value
                page.bits_per_sample_ifd_entry.value_count = (uint)3;
                page.bits_per_sample_ifd_entry.value_offset = (uint)stream.Position;

                bw.Write((UInt16)8);
                bw.Write((UInt16)8);
                bw.Write((UInt16)8);
            }

            //save the location of the start of x resolution data
            page.x_resolution_ifd_entry.value_offset = (uint)stream.Position;
            // RATIONAL resolution stored as dpi/1.
            bw.Write(page.dpi_x);
            bw.Write((UInt32)1);

            //save the location of the start of y resolution data
            page.y_resolution_ifd_entry.value_offset = (uint)stream.Position;
            bw.Write(page.dpi_y);
            bw.Write((UInt32)1);

            //fill in the page number value in the ifd entry
            page.page_number_ifd_entry.value_offset = (UInt32)(page_count - 1);
            page.page_number = page_count;

            if (page.software_ifd_entry != null)
            {
                // Adds one byte for the NUL terminator that TIFF ASCII values need; the
                // zero-filled array supplies it. Values of up to 4 bytes sit in the entry itself.
                page.software_ifd_entry.value_count = (uint)page.software.Length + 1;
                byte[] data = new byte[Math.Max(page.software_ifd_entry.value_count, 4)];
                Encoding.ASCII.GetBytes(page.software, 0, page.software.Length, data, 0);
                page.software_ifd_entry.value_offset = page.software_ifd_entry.value_count <= 4 ? BitConverter.ToUInt32(data, 0) : write_value(data);
            }

            if (page.copyright_ifd_entry != null)
            {
                page.copyright_ifd_entry.value_count = (uint)page.copyright.Length + 1;
                byte[] data = new byte[Math.Max(page.copyright_ifd_entry.value_count, 4)];
                Encoding.ASCII.GetBytes(page.copyright, 0, page.copyright.Length, data, 0);
                page.copyright_ifd_entry.value_offset = page.copyright_ifd_entry.value_count <= 4 ? BitConverter.ToUInt32(data, 0) : write_value(data);
            }

            //save the location of the start of strip offset data
            page.strip_offsets_ifd_entry.value_offset = (uint)stream.Position;
            write_ifd(page.ifd_entry_list);

            if (page.compression == TIFF_UTIL_COMPRESSION.JBIG)
            {
                jbig_bih_ms = new MemoryStream();
            }
            jbig_bih = null;
        }

        //start a page of image data for this tiff
        public void start_write_page(TIFF_PAGE page)
        {
            this.page = page;
            // The IFD is written lazily on the first image-data call, so a page that receives no
            // data writes nothing.
            pending_write_ifd_for_start_page = true;
        }

        /// <summary>
        /// Swaps byte order between the big-endian fields in the JBIG header and native
        /// little-endian; for example, 0x11223344 becomes 0x44332211.
        /// </summary>
        uint reverse_dword(uint dword_to_reverse)
        {
            return (dword_to_reverse >> 24)
                | ((dword_to_reverse & 0x00ff0000) >> 8)
                | ((dword_to_reverse & 0x0000ff00) << 8)
                | (dword_to_reverse << 24);
        }
 
        //write a buffer of image data
        public void write_image_data(byte[] data, int offset, int count)
        {
            if (pending_write_ifd_for_start_page)
            {
                _start_write_page();
            }
            if (page.compression == TIFF_UTIL_COMPRESSION.JBIG)
            {
                int i;
                byte jbig_byte;

                // Buffers the first bytes until the whole fixed-size JBIG header has been seen,
                // even when it arrives over several calls.
                if((i = Marshal.SizeOf(typeof(JBIG_BIH)) - (int)jbig_bih_ms.Length) > 0)
                {
                    jbig_bih_ms.Write(data, offset, count > i ? i : count);
                    // The subtractions can make count negative when the chunk ended inside the
                    // header, but the Length check below returns before count is used.
                    count -= i;
                    offset += i;
                    if(jbig_bih_ms.Length == Marshal.SizeOf(typeof(JBIG_BIH)))
                    {
                        bw.Write(jbig_bih_ms.GetBuffer(), 0, (int)jbig_bih_ms.Length);
                        page.image_byte_count = (uint)jbig_bih_ms.Length;
                        jbig_bih = (JBIG_BIH)INTEROP_UTIL.copy_byte_array_to_structure(jbig_bih_ms.GetBuffer(), 0, typeof(JBIG_BIH));
                        // Limits the header's AT offset value to 16 before it is rewritten at page
                        // end.
                        if (jbig_bih.max_at_pixel_horizontal_offset > 16)
                            jbig_bih.max_at_pixel_horizontal_offset = 16;
                        jbig_state = JBIG_READ_STATE.FIND_ESC;
                        jbig_newlen = 0;
                    }
                    else
                    {
                        return;
                    }
                }

                //look for JBIG_MARKER.NEWLEN
                while (jbig_state != JBIG_READ_STATE.DISCARD_REMAINING_DATA && count-- > 0)
                {
                    jbig_byte = data[offset++];
                    bw.Write(jbig_byte);
                    page.image_byte_count++;

                    switch (jbig_state)
                    {
                        case JBIG_READ_STATE.FIND_ESC:
                            if ((JBIG_MARKER)jbig_byte == JBIG_MARKER.ESC)
                            {
                                jbig_state = JBIG_READ_STATE.GET_MARKER_VALUE;
                            }
                            break;

                        case JBIG_READ_STATE.GET_MARKER_VALUE:
                            current_jbig_marker = (JBIG_MARKER)jbig_byte;
                            switch (current_jbig_marker)
                            {
                                case JBIG_MARKER.NEWLEN:
                                    jbig_counter = 4;
                                    jbig_uint = 0;
                                    jbig_state = JBIG_READ_STATE.GET_UINT;
                                    break;

                                case JBIG_MARKER.ATMOVE:
                                    // The ATMOVE marker has a 6-byte payload, which is passed
                                    // through without being read.
                                    jbig_counter = 6;
                                    jbig_state = JBIG_READ_STATE.WRITE_COUNTER_BYTES;
                                    break;

                                case JBIG_MARKER.COMMENT:
                                    jbig_counter = 4;
                                    jbig_uint = 0;
                                    jbig_state = JBIG_READ_STATE.GET_UINT;
                                    break;

                                case JBIG_MARKER.SDRST:
                                    // After a height has been set, the next SDRST marker ends
                                    // parsing, and later chunks are neither parsed nor written.
                                    if (jbig_newlen != 0)
                                    {
                                        jbig_state = JBIG_READ_STATE.DISCARD_REMAINING_DATA;
                                    }
                                    else
                                    {
                                        jbig_state = JBIG_READ_STATE.FIND_ESC;
                                    }
                                    break;

                                default:
                                    jbig_state = JBIG_READ_STATE.FIND_ESC;
                                    break;
                            }
                            break;

                        case JBIG_READ_STATE.WRITE_COUNTER_BYTES:
                            // If a comment length of 0 is read, this pre-decrement wraps to
                            // uint.MaxValue, and all later bytes are passed through unparsed.
                            if (0 == --jbig_counter)
                            {
                                jbig_state = JBIG_READ_STATE.FIND_ESC;
                            }
                            break;

                        case JBIG_READ_STATE.GET_UINT:
                            // Builds the 4-byte big-endian value most significant byte first.
                            jbig_uint <<= 8;
                            jbig_uint |= jbig_byte;
                            if (0 == --jbig_counter)
                            {
                                if (current_jbig_marker == JBIG_MARKER.NEWLEN)
                                {
                                    jbig_newlen = jbig_uint;

                                    uint lines_per_stripe = reverse_dword(jbig_bih.lines_per_stripe);
                                    uint height = reverse_dword(jbig_bih.height);
                                    // If one stripe covered the whole page, it is shrunk to the
                                    // new height so it still covers the page.
                                    if (lines_per_stripe >= height)
                                    {
                                        jbig_bih.lines_per_stripe = reverse_dword(jbig_newlen);
                                    }
                                    jbig_bih.height = reverse_dword(jbig_newlen);

                                    page.image_length_ifd_entry.value_offset = page.rows_per_strip_ifd_entry.value_offset = jbig_newlen;
                                    jbig_state = JBIG_READ_STATE.FIND_ESC;
                                }
                                else
                                {
                                    // comment marker
                                    jbig_counter = jbig_uint;
                                    jbig_state = JBIG_READ_STATE.WRITE_COUNTER_BYTES;
                                }
                            }
                            break;
                    }
                }
            }
            else
            {
                stream.Write(data, offset, count);
                page.image_byte_count += (uint)count;
            }
        }

        //end writing a page of data
        public void end_write_page(uint length)
        {
            // start_write_page with no data never wrote an IFD, so there is nothing to finalise.
            // This page was never counted in page_count.
            if (pending_write_ifd_for_start_page)
            {
                pending_write_ifd_for_start_page = false;
            }
            else
            {
                if (page.compression != TIFF_UTIL_COMPRESSION.JBIG)
                {
                    // For the other compressions, the caller gives the row count; JBIG already
                    // took it from NEWLEN.
                    page.image_length_ifd_entry.value_offset = page.rows_per_strip_ifd_entry.value_offset = length;
                }
                page.strip_byte_counts_ifd_entry.value_offset = page.image_byte_count;
                //rewrite the page ifd with final values
                write_ifd(page.ifd_entry_list);

                // jbig_bih is set only once this page's JBIG header has been seen.
                if (jbig_bih != null)
                {
                    // Strip data starts with the JBIG header, so it is overwritten there with the
                    // corrected height.
                    stream.Position = page.strip_offsets_ifd_entry.value_offset;
                    write_object(jbig_bih);
                    stream.Position = stream.Length;
                }
            }
        }

        //rewrite all page numbers for all ifds
        public void update_page_counts()
        {
            //recreate a reader for the tiff file
            BinaryReader br = new BinaryReader(stream);

            //seek to the first ifd
            stream.Position = 4;
            //get the offset to the first ifd
            while ((ifd_offset = br.ReadUInt32()) != 0)
            {
                //seek to the this ifd.
                stream.Position = ifd_offset;

                //get the number of entries for this ifd
                UInt16 entry_count = br.ReadUInt16();

                //get each ifd entry
                while (entry_count-- > 0)
                {
                    TIFF_IFD_ENTRY ifd_entry = (TIFF_IFD_ENTRY)read_object(typeof(TIFF_IFD_ENTRY));

                    if (ifd_entry.tag == TIFF_TAG.PageNumber)
                    {
                        // Keeps the page index in the low 16 bits and puts the total in the high
                        // 16 bits; for example, page index 2 of 5 becomes 0x00050002.
                        ifd_entry.value_offset = ((UInt32)page_count << 16)
                                            | (ifd_entry.value_offset & 0xffff);
                    }
                    // Steps back over the entry just read, so it is rewritten in place.
                    stream.Position -= Marshal.SizeOf(ifd_entry);
                    write_object(ifd_entry);
                }
            }
        }
    }
}
