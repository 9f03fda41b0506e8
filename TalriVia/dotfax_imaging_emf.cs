using System.Drawing.Imaging;
using System.IO;
using FBUtils;

namespace TalriVia
{
    /// <summary>
    /// Values match the Windows LOGFONT lfQuality codes and are stored as one byte to fit that
    /// field.
    /// </summary>
    internal enum LOG_FONT_QUALITY : byte
    {
        DEFAULT         = 0,
        DRAFT           = 1,
        PROOF           = 2,
        NONANTIALIASED  = 3,
        ANTIALIASED     = 4,
        CLEARTYPE       = 5
    }

    internal class DOTFAX_IMAGING_EMF
    {
        /// <summary>
        /// Reads one EMF record from the current position and leaves the reader at the start of the
        /// next record.
        /// </summary>
        public static void read_emf_record(BinaryReader binary_reader, out EmfPlusRecordType record_type, out byte[] data)
        {
            uint data_size = 0;

            data = null;

            /* Read the record type. */
            data_size = binary_reader.ReadUInt32();
            record_type = (EmfPlusRecordType)data_size;
            
            /* Read the record size. Remove the 8 bytes from the record size used 
            by the record type and the record size itself. */
            data_size = binary_reader.ReadUInt32();
            // The record size counts the 8-byte type and size fields, so a size under 8 is treated
            // as an empty record and data stays null.
            if (data_size >= 8)
            {
                data_size -= 8;
            }
            else
            {
                data_size = 0;
            }

            if (data_size > 0)
            {
                data = binary_reader.ReadBytes((int)data_size);
            }
        }

        /// <summary>
        /// Rewrites every extended font creation record in place so its quality is NONANTIALIASED;
        /// the stream length never changes.
        /// </summary>
        public static void remove_anti_alias_from_emf(MemoryStream ms)
        {
            EMRHEADER                   header;
            EmfPlusRecordType           record_type;
            EMREXTCREATEFONTINDIRECTW   record;
            BinaryReader                binary_reader = new BinaryReader(ms);
            byte[]                      data;

            // Any read or parse failure stops patching; records changed before the failure stay
            // changed.
            try
            {   
                read_emf_record(binary_reader, out record_type, out data);
                // The first record must be the header, whose record count includes itself, so the
                // loop starts at 1.
                header = (EMRHEADER)INTEROP_UTIL.copy_byte_array_to_structure(data, 0, typeof(EMRHEADER));

                /* Find all font structures and change their quality to NONANTIALIASED*/
                for (uint i = 1; i < header.nRecords; i++)
                {
                    // The record start is saved before reading so the patched payload can be
                    // written back over the same bytes.
                    long    offset = ms.Position;

                    read_emf_record(binary_reader, out record_type, out data);
                    if (record_type == EmfPlusRecordType.EmfExtCreateFontIndirect)
                    {
                        record = (EMREXTCREATEFONTINDIRECTW)INTEROP_UTIL.copy_byte_array_to_structure(data, 0, typeof(EMREXTCREATEFONTINDIRECTW));
                        record.elfw.elfLogFont.lfQuality = LOG_FONT_QUALITY.NONANTIALIASED;
                        // The structure is copied over the original payload, which keeps any bytes
                        // past the structure unchanged.
                        INTEROP_UTIL.copy_structure_to_byte_array(record, data, 0);
                        
                        /* Write the record back. */
                        long old_position = ms.Position;

                        /* Seek to the previous location and overwrite the old record with the new. Don't overwrite
                        the record type and size previously read, so the data offset is 8. */
                        ms.Position = offset + 8;
                        ms.Write(data, 0, data.Length);
                        /* Seek back to the restore position. */
                        ms.Position = old_position;
                    }
                }

            }
            catch
            {
            }
        }
    }
    
}
