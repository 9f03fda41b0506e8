/*
 * Decodes a multipart POST body read from an HTTP stream, byte by byte through a 16 KB buffer
 * bounded by the content length. The first line gives the boundary. Each part's headers are
 * parsed, then its body is copied until the next boundary, into a temp file when it has a filename
 * or into memory otherwise. In-memory parts become ServiceName, Function or named variables, and
 * decode then writes them with the uploaded files as an XML request into the caller's
 * MemoryStream. Dispose deletes the saved files unless dont_delete_files is set.
 */
using System.Text;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System;
using System.Xml.Schema;

namespace TalriVia {
    internal class MIMEPostDecode : IDisposable {
        const int MAX_READ_BUF_SIZE = 16384;
        byte[] m_read_buf;
        int m_read_buf_size;
        int m_read_buf_index;
        /// <summary>
        /// Counts the content-length bytes not yet pulled into m_read_buf; fill_read_buf stops at
        /// zero so reading never goes past the body.
        /// </summary>
        int m_stream_bytes_remaining;
        Stream output_stream = null;
        /// <summary>
        /// Parallel lists in arrival order, where names[i] goes with values[i]; duplicate names are
        /// kept.
        /// </summary>
        List<string> names = new List<string>();
        List<string> values = new List<string>();

        public String SuccessUrl;
        public String ErrorUrl;
        public string ServiceName;
        public string Function;
        public bool dont_delete_files = false;

        public List<MIMEDecodedFile> decoded_files = new List<MIMEDecodedFile>();

        public class MIMEDecodedFile {
            public string saved_as;
            public int length;
            public string type, name, filename;
            public string[] header_strs;
            public MIMEDecodedFile() { saved_as = type = filename = String.Empty; length = 0; header_strs = null; }
            public void emit_xml(XML_TEXT_TAGLIST tl) {
                tl.AddTag("FileName", filename);
                tl.AddTag("Type", type);
                tl.AddTag("Length", length);
            }
        }

        public MIMEPostDecode() {
            m_read_buf = new byte[MAX_READ_BUF_SIZE];
            m_read_buf_size = m_read_buf_index = 0;
        }

        /// <summary>
        /// Closes a stream left open by an interrupted decode, then deletes each saved file unless
        /// dont_delete_files is set; nulling decoded_files makes a second call do nothing.
        /// </summary>
        public void Dispose() {
            if (output_stream != null) {
                output_stream.Close();
                output_stream = null;
            }
            if (decoded_files != null) {
                if (!dont_delete_files) {
                    foreach (MIMEDecodedFile mdf in decoded_files) {
                        File.Delete(mdf.saved_as);
                    }
                }
                decoded_files = null;
            }
        }

        public void decode(FB_HTTP_STREAM_READER input_stream, Int64 content_length,
                           TEMP_FILE_QUEUE tfq, MemoryStream output_ms) {
            // Built from the first line with "\r\n" prepended, so "--xyz" becomes the 7 bytes
            // "\r\n--xyz"; the line break before each later boundary is then consumed by the match
            // and never written into a body.
            byte[] mime_boundary = null;
            // Counts how many leading boundary bytes the body has matched so far; the count
            // carries across buffer refills.
            int mb_matched = 0;
            bool found_mb = false;
            bool done_with_headers = false;
            bool eof = false;
            StringBuilder header_line_sb = new StringBuilder(1024);

            m_stream_bytes_remaining = (int)content_length;

            do {
                List<string> header_strs = new List<string>();
                MIMEDecodedFile mdf = null;

                while (true) {
                    if (m_read_buf_index >= m_read_buf_size && !fill_read_buf(input_stream)) {
                        eof = true;
                        break;
                    }
                    byte ch = m_read_buf[m_read_buf_index++];

                    if (ch == 0x0d)
                        continue;
                    // Once this is set, the remaining bytes are read and discarded until the
                    // content length is used up.
                    if (done_with_headers)
                        continue;
                    if (!found_mb) {
                        if (ch == 0x0a) {
                            // The first non-empty line is the boundary; an empty first line ends
                            // decoding instead.
                            if (mime_boundary == null) {
                                if (header_line_sb.Length > 0) {
                                    mime_boundary = System.Text.Encoding.UTF8.GetBytes("\r\n" + header_line_sb.ToString());
                                } else {
                                    done_with_headers = true;
                                }
                            } else if (header_line_sb.Length == 0) {
                                // A blank line ends a part's headers; if at least one "name:
                                // value" header was seen, the body output is opened and the header
                                // loop exits.
                                if (mdf != null) {
                                    mdf.header_strs = header_strs.ToArray();
                                    // A part without a filename is gathered in memory to be read
                                    // as text; a file goes to a new ".dat" file named from the
                                    // temp file queue, and FileMode.CreateNew throws if that file
                                    // exists.
                                    if (mdf.filename.Length == 0) {
                                        output_stream = new MemoryStream();
                                    } else {
                                        mdf.saved_as = tfq.get_unique_base_name() + ".dat";
                                        output_stream = new FileStream(mdf.saved_as, FileMode.CreateNew);
                                    }
                                    break;
                                }
                                done_with_headers = true;
                            } else {
                                // Each byte was appended as one char, so re-encoding with code
                                // page 28591 (ISO-8859-1) restores the raw bytes, which are then
                                // read as UTF-8; the bytes C3 A9 in a filename become "é".
                                string hs = Encoding.UTF8.GetString(Encoding.GetEncoding(28591).GetBytes(header_line_sb.ToString()));
                                header_strs.Add(hs);
                                int ci = hs.IndexOf(":");
                                if (ci != -1) {
                                    if (mdf == null) {
                                        mdf = new MIMEDecodedFile();
                                    }
                                    switch (hs.Substring(0, ci).ToUpper()) {
                                        case "CONTENT-DISPOSITION":
                                            // Splits parameters such as ' form-data; name="f";
                                            // filename="a.txt"' on ';', matches keys ignoring case
                                            // and strips the quotes from each value.
                                            string[] svs = hs.Substring(ci + 1).Split(';');
                                            if (svs != null) {
                                                foreach (String sv_str in svs) {
                                                    String sv_str_trim = sv_str.Trim();
                                                    int i_eq = sv_str_trim.IndexOf("=");
                                                    if (i_eq != -1) {
                                                        String sv_val = sv_str_trim.Substring(i_eq + 1).Trim('\"');
                                                        switch (sv_str_trim.Substring(0, i_eq).ToUpper()) {
                                                            case "FILENAME":
                                                                mdf.filename = sv_val;
                                                                break;
                                                            case "NAME":
                                                                mdf.name = sv_val;
                                                                break;
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        case "CONTENT-TYPE":
                                            mdf.type = hs.Substring(ci + 1).Trim();
                                            break;
                                    }
                                }
                            }
                            header_line_sb.Length = 0;
                        } else {
                            header_line_sb.Append((char)ch);
                        }
                    } else if (ch == 0x2d) {
                        done_with_headers = true; // multipart matched
                    } else {
                        found_mb = false; // mb failed to match
                    }
                }
                if (eof)
                    break;

                while (true) {  // decode body
                    if (m_read_buf_index >= m_read_buf_size && !fill_read_buf(input_stream)) {
                        eof = true;
                        break;
                    }
                    byte ch = m_read_buf[m_read_buf_index++];
                    // After a partial match fails, the held-back prefix is flushed and the same
                    // byte is tried again from the start of the boundary; with boundary
                    // "\r\n--xyz" and body "\r\n\r\n--xyz", the first "\r\n" is written and the
                    // second "\r" starts a new match.
                    while (true) {
                        if (mime_boundary[mb_matched] == ch) {
                            if (++mb_matched == mime_boundary.Length) {
                                found_mb = true;
                                mb_matched = 0;
                                break;
                            }
                            break;
                        }
                        if (mb_matched > 0) {
                            output_stream.Write(mime_boundary, 0, mb_matched);
                            mb_matched = 0;
                            continue;
                        }
                        output_stream.WriteByte(ch);
                        break;
                    }
                    if (found_mb)
                        break;
                }

                // A file part records its final size; any other part is decoded from its memory
                // buffer as UTF-8.
                if (mdf.filename.Length != 0) {
                    mdf.length = (int)output_stream.Length;
                    decoded_files.Add(mdf);
                } else {
                    string val = Encoding.UTF8.GetString(((MemoryStream)output_stream).ToArray());
                    bool is_variable = true;
                    switch (mdf.name) {
                        // ServiceName and Function stay out of the variable list; SuccessUrl and
                        // ErrorUrl are stored and also added as variables.
                        case "ServiceName":
                            ServiceName = val;
                            is_variable = false;
                            break;
                        case "Function":
                            Function = val;
                            is_variable = false;
                            break;
                        case "SuccessUrl":
                            SuccessUrl = val;
                            break;
                        case "ErrorUrl":
                            ErrorUrl = val;
                            break;
                    }
                    if (is_variable) {
                        names.Add(mdf.name);
                        values.Add(val);
                    }
                }
                output_stream.Close();
                output_stream = null;
                mdf = null;
            } while (!eof);

            // Both values are required because they name the two outer XML sections.
            if (string.IsNullOrEmpty(ServiceName) || string.IsNullOrEmpty(Function)) {
                throw new Exception("Unknown ServiceName/Function");
            }

            // The output nests sections as ServiceName then Function, with one tag per variable,
            // then one UploadedFile section per file holding SavedAs, FileName, Type and Length.
            XML_TEXT_TAGLIST tl = new XML_TEXT_TAGLIST(output_ms, System.Text.Encoding.Default);
            tl.BeginSection(ServiceName);
            tl.BeginSection(Function);
            int name_count = names.Count;
            for (int name_index = 0; name_index < name_count; ++name_index) {
                tl.AddTag(names[name_index], values[name_index]);
            }
            foreach (MIMEDecodedFile mdf in decoded_files) {
                tl.BeginSection("UploadedFile");
                tl.AddTag("SavedAs", mdf.saved_as);
                mdf.emit_xml(tl);
                tl.EndSection();
            }
            tl.EndSection();
            tl.EndSection();
            tl.xml_text_writer.Flush();
        }

        // returns true iff name/value found and values match
        public bool compare_variable(string name, string value) {
            // Names and values are both compared ignoring case, and only the first variable with a
            // matching name is checked.
            int name_count = names.Count;
            for (int name_index = 0; name_index < name_count; ++name_index) {
                if (name.Equals(names[name_index], StringComparison.OrdinalIgnoreCase)) {
                    return value.Equals(values[name_index], StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        /// <summary>
        /// Refills m_read_buf with at most 16384 bytes, never more than the body has left, and
        /// returns false once nothing remains.
        /// </summary>
        bool fill_read_buf(FB_HTTP_STREAM_READER iStream) {
            int cb_to_read = m_stream_bytes_remaining >= MAX_READ_BUF_SIZE ? MAX_READ_BUF_SIZE : m_stream_bytes_remaining;

            if (cb_to_read == 0) {
                return false;
            }
            FB_ACTIVE_READ_TIMEOUT art = new FB_ACTIVE_READ_TIMEOUT();
            // A read of zero bytes is retried, and each count is passed to FB_ACTIVE_READ_TIMEOUT;
            // when it reports a timeout, the read throws.
            do {
                if (art.timeout(m_read_buf_size = iStream.br.Read(m_read_buf, 0, cb_to_read))) {
                    throw FB_ACTIVE_READ_TIMEOUT.read_timeout_exception;
                }
            } while (m_read_buf_size == 0);
            m_stream_bytes_remaining -= m_read_buf_size;
            m_read_buf_index = 0;
            return true;
        }
    }
}
