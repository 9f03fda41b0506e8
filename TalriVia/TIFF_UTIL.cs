/*
 * Copies a TIFF page by page into a new file while setting caller-supplied tag values. For each
 * source page, the entries are walked in order. A tag with an override gets its new value, stored
 * in the entry if it fits in 4 bytes or written to the destination otherwise. Other entries have
 * their out-of-line data, including strip image data, copied and their offsets rewritten. Only
 * after a page's data is written does write_ifd_after_data append the IFD and link it to the
 * previous one. On failure the partly written destination is removed, and the source is closed in
 * the finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace TalriVia
{
    /// <summary>
    /// A tag value supplied by the caller. data is either a string, stored as a NUL-terminated byte
    /// string, or a structure marshalled to bytes; a value_count of 0 asks copy_and_add_tags to
    /// compute the count.
    /// </summary>
    public class TIFF_TAG_ENTRY
    {
        public UInt16 tag;
        public TIFF_TAG_TYPE type;
        public UInt32 value_count;
        public Object data;
        public TIFF_TAG_ENTRY() { }
        public TIFF_TAG_ENTRY(UInt16 tag, TIFF_TAG_TYPE type, UInt32 value_count, Object data)
        {
            this.tag = tag;
            this.type = type;
            this.value_count = value_count;
            this.data = data;
        }
        /// <summary>
        /// Leaves value_count at 0, so the count computed from data is used.
        /// </summary>
        public TIFF_TAG_ENTRY(UInt16 tag, TIFF_TAG_TYPE type, Object data)
        : this(tag, type, 0, data) { }
    }

    public class TIFF_UTIL
    {
        /// <summary>
        /// Tags are matched by their numeric tag value, and tags_to_add must not be null, since
        /// both loops walk it.
        /// </summary>
        public static void copy_and_add_tags(string src_tiff_file_name, string dst_tiff_file_name, TIFF_TAG_ENTRY[] tags_to_add)
        {
            TIFF_FILE_READER src_tiff_file = new TIFF_FILE_READER();
            TIFF_FILE_WRITER dst_tiff_file = new TIFF_FILE_WRITER();
            bool success = false;
            int pages_copied = 0;

            try
            {
                src_tiff_file.open(src_tiff_file_name);

                dst_tiff_file.create(dst_tiff_file_name);

                // Each call loads the next page into src_tiff_file.page, whose entry list is
                // edited in place and then written as the destination IFD.
                while (src_tiff_file.next_read_page())
                {
                    // Tags are merged into the first page's entry list only. Later pages get
                    // overrides only for tags they already contain.
                    if (++pages_copied == 1)
                    {
                        foreach (TIFF_TAG_ENTRY tag_to_add in tags_to_add)
                        {
                            int j = 0;
                            // The new entry has only its tag and type here; its value is filled in
                            // below, when the walk over the list reaches it and finds the matching
                            // override.
                            TIFF_IFD_ENTRY new_entry = new TIFF_IFD_ENTRY((TIFF_TAG)tag_to_add.tag, tag_to_add.type);
                            for (j = 0; j < src_tiff_file.page.ifd_entry_list.Count; j++)
                            {
                                // Keeps the list in ascending tag order, as TIFF requires: the new
                                // tag replaces an equal tag or is inserted before the first larger
                                // one.
                                if ((UInt16)new_entry.tag <= (UInt16)src_tiff_file.page.ifd_entry_list[j].tag)
                                {
                                    if (new_entry.tag == src_tiff_file.page.ifd_entry_list[j].tag)
                                    {
                                        src_tiff_file.page.ifd_entry_list[j] = new_entry;   // replace existing
                                    }
                                    else
                                    {
                                        src_tiff_file.page.ifd_entry_list.Insert(j, new_entry);
                                    }
                                    break;
                                }
                            }

                            // j reaches Count only when no existing tag is equal or larger,
                            // because a replace or insert breaks out early; for example, adding
                            // tag 300 to tags 256, 257 and 259 appends it at the end.
                            if (j >= src_tiff_file.page.ifd_entry_list.Count)
                            {
                                src_tiff_file.page.ifd_entry_list.Add(new_entry);
                            }
                        }
                    }

                    // Reset for each page, so strip offsets are never taken from an earlier page.
                    TIFF_IFD_ENTRY strip_offset_entry = null;
                    foreach (TIFF_IFD_ENTRY ifd_entry in src_tiff_file.page.ifd_entry_list)
                    {
                        // The first matching entry in tags_to_add wins if a tag is given more than
                        // once.
                        TIFF_TAG_ENTRY tag_override = null;
                        for (int i = 0; i < tags_to_add.Length; i++)
                        {
                            if ((UInt16)ifd_entry.tag == tags_to_add[i].tag)
                            {
                                tag_override = tags_to_add[i];
                                break;
                            }
                        }
                        if (tag_override != null)
                        {
                            UInt32 value_count;
                            if (tag_override.data is string)
                            {
                                // value_count counts encoded bytes, not characters, so a non-ASCII
                                // character adds more than one to it.
                                UTF8Encoding encoder = new UTF8Encoding(false);
                                byte[] bytes = encoder.GetBytes((string)tag_override.data);
                                value_count = (UInt32)bytes.Length + 1;
                                // Values of up to 4 bytes, NUL included, are stored inline in the
                                // value field, so "abc" fits but "abcd" does not.
                                if (value_count <= 4)
                                {
                                    // The zero-filled 4-byte array supplies both the NUL
                                    // terminator and the padding of the value field.
                                    byte[] data = new byte[4];
                                    bytes.CopyTo(data, 0);
                                    ifd_entry.value_offset = BitConverter.ToUInt32(data, 0);
                                }
                                else
                                {
                                    ifd_entry.value_offset=dst_tiff_file.write_value(bytes);
                                    // Writes the NUL terminator counted in value_count.
                                    dst_tiff_file.bw.Write((byte)0);
                                }
                            }
                            else
                            {
                                value_count = 1;
                                // A structure counts as a single value unless the caller gives a
                                // count. A 2-byte UInt16, for example, is padded into the 4-byte
                                // field, and anything larger is written out of line.
                                uint struct_size = (uint)Marshal.SizeOf(tag_override.data.GetType());
                                if (struct_size <= 4)
                                {
                                    byte[] orig = INTEROP_UTIL.copy_structure_to_byte_array(tag_override.data, null, 0);
                                    byte[] dest=new byte[4];
                                    orig.CopyTo(dest, 0);
                                    ifd_entry.value_offset = BitConverter.ToUInt32(dest, 0);
                                }
                                else
                                {
                                    // write_object writes at the current end of the destination
                                    // and returns that position as the new offset.
                                    ifd_entry.value_offset = dst_tiff_file.write_object(tag_override.data);
                                }
                            }

                            // A non-zero value_count given by the caller takes priority over the
                            // computed one.
                            if (tag_override.value_count > 0)
                            {
                                ifd_entry.value_count = tag_override.value_count;
                            }
                            else
                            {
                                ifd_entry.value_count = value_count;
                            }
                        }
                        else // use copy
                        {
                            // value_length is the byte size of the entry's data and decides
                            // whether it lives out of line. Types not listed count one byte each,
                            // and 3 SHORT values, for example, take 6 bytes and are out of line.
                            uint value_length;
                            switch (ifd_entry.type)
                            {
                                case TIFF_TAG_TYPE.SHORT:
                                case TIFF_TAG_TYPE.SSHORT:
                                    value_length = ifd_entry.value_count * 2;
                                    break;
                                case TIFF_TAG_TYPE.LONG:
                                case TIFF_TAG_TYPE.SLONG:
                                case TIFF_TAG_TYPE.FLOAT:
                                    value_length = ifd_entry.value_count * 4;
                                    break;
                                case TIFF_TAG_TYPE.RATIONAL:
                                case TIFF_TAG_TYPE.SRATIONAL:
                                case TIFF_TAG_TYPE.DOUBLE:
                                    value_length = ifd_entry.value_count * 8;
                                    break;
                                default:
                                    value_length = ifd_entry.value_count;
                                    break;
                            }
                            // rewrite object offsets
                            if (ifd_entry.tag == TIFF_TAG.StripOffsets)
                            {
                                // Strip data is copied only when StripByteCounts is reached. The
                                // list's ascending tag order puts StripOffsets (273) before
                                // StripByteCounts (279), so the offsets entry is already known by
                                // then.
                                strip_offset_entry = ifd_entry;
                            }
                            else if (ifd_entry.tag == TIFF_TAG.StripByteCounts)
                            {
                                if (strip_offset_entry == null)
                                    throw new InvalidDataException("StripByteCounts without StripOffsets");
                                // With a single strip, both values sit in the entries themselves:
                                // the source offset and the byte count. The copy returns the
                                // strip's new destination offset.
                                if (strip_offset_entry.value_count == 1)
                                    strip_offset_entry.value_offset = dst_tiff_file.write_bytes_from(src_tiff_file,
                                                                        strip_offset_entry.value_offset,
                                                                        ifd_entry.value_offset);
                                else
                                {
                                    // Several strips: both entries point to arrays. Each strip is
                                    // copied, then the new offsets and the byte counts are written.
                                    uint[] strip_offsets = src_tiff_file.read_values(strip_offset_entry);
                                    uint[] strip_byte_counts = src_tiff_file.read_values(ifd_entry);
                                    for (int s = 0; s < strip_offsets.Length; s++)
                                        strip_offsets[s] = dst_tiff_file.write_bytes_from(src_tiff_file, strip_offsets[s], strip_byte_counts[s]);
                                    // The rewritten offsets are written as 32-bit values, so the
                                    // type is set to LONG even if the source used SHORT.
                                    strip_offset_entry.type = TIFF_TAG_TYPE.LONG;
                                    strip_offset_entry.value_offset = (uint)dst_tiff_file.stream.Position;
                                    foreach (uint strip_offset in strip_offsets)
                                        dst_tiff_file.bw.Write(strip_offset);
                                    // Byte counts are unchanged, so they are only copied: two LONG
                                    // counts take 8 bytes and go out of line, while two SHORT
                                    // counts fit in 4 bytes and stay inline.
                                    if (value_length > 4)
                                        ifd_entry.value_offset = dst_tiff_file.write_bytes_from(src_tiff_file, ifd_entry.value_offset, value_length);
                                }
                            }
                            else if (value_length > 4)
                            {
                                // Every other out-of-line value is copied as is; values of up to 4
                                // bytes already sit in the entry and need no copying.
                                ifd_entry.value_offset = dst_tiff_file.write_bytes_from(src_tiff_file,
                                                                        ifd_entry.value_offset,
                                                                        value_length);
                            }
                        }
                    }
                    // All out-of-line data for the page has been written, so the IFD goes after it
                    // with final values.
                    dst_tiff_file.write_ifd_after_data(src_tiff_file.page.ifd_entry_list);
                }
                // Set only after the last page is written, so an exception anywhere above leads to
                // deletion of the output.
                success = true;
            }
            finally
            {
                dst_tiff_file.close();
                // A partly written destination file is deleted so no broken output is left behind.
                if (!success)
                {
                    try
                    {
                        File.Delete(dst_tiff_file_name);
                    }
                    catch
                    {
                        // swallow delete exceptions
                    }
                }
                // The source is closed last, after the destination is finished or deleted.
                src_tiff_file.close();
            }
        }
    }
}
