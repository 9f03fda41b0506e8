using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Management;
using System.Xml;
using System.Xml.Linq;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

using DocumentFormat.OpenXml.Packaging;
using OpenXmlPowerTools;
using System.Drawing;
using System.Drawing.Imaging;

namespace TalriVia.SharedUtility
{
    /// <summary>
    /// An in-memory store. Records live only until Close or Compress, and the file name passed to
    /// Open is kept but never read or written.
    /// </summary>
    public class MemoryDB : VirtualDB
    {
        private string databaseName;

        //store record images in a Dictionary
        private Dictionary<long, TAGLIST> dataStore;

        //One list of record Ids per IndexTable, keyed by the table Id
        private Dictionary<long, List<long>> sortedTableStore;
        private Dictionary<long, string> sortColumns;

        //save all column names
        private string[] columns;

        public override int RecordCount
        {
            get
            {
                return dataStore.Count;
            }
        }

        public override long ChangeCount
        {
            get
            {
                return base.ChangeCount;
            }
        }

        /// <summary>
        /// Get the Size of the Currently Open File
        /// </summary>
        public override long FileSize
        {
            get
            {
                throw new Exception("FileSize not supported in MemoryDB");
            }
        }


        public MemoryDB()
        {
        }

        /// <summary>
        /// Open the database from a file
        /// </summary>
        /// <param name="fileName">The database file to open</param>
        /// <param name="columns">The columns contained in the database record</param>
        /// <param name="cacheSize">The CACHESIZE to use when opening the database</param>
        public override void Open(string fileName, string[] columns, int cacheSize)
        {
            databaseName = fileName;
            this.columns = columns;

            ChangeCount = Global.GetUniqueId();
            // Open resets all data through Compress, so reopening discards every record and index
            // table.
            Compress();
        }

        /// <summary>
        /// Read a record from the database
        /// </summary>
        /// <param name="recordId">The ID of the record to read from the database</param>
        /// <returns>The record just read</returns>
        public override TAGLIST ReadRecord(long recordId)
        {
            return dataStore[recordId];
        }

        /// <summary>
        /// Read a record from the database
        /// </summary>
        /// <param name="recordId">The ID of the record to read from the database</param>
        /// <param name="fields">An array of the fields to read from the record</param>
        /// <returns>The record just read</returns>
        public override string[] ReadRecord(long recordId, string[] fields)
        {
            lock (this)
            {
                return filter(dataStore[recordId], fields);
            }
        }

        /// <summary>
        /// Write data into a new record or an existing record in the database
        /// </summary>
        /// <param name="record">The TAGLIST to write to the database</param>
        /// <returns>Id of the record just written</returns>
        public override long WriteRecord(TAGLIST record)
        {
            long recordId;

            lock (this)
            {
                // A record that already carries ID replaces the stored record with that id.
                // Otherwise a new id is assigned and added to the record itself, so the caller's
                // object is changed.
                if (record.ContainsKey(ID))
                {
                    recordId = record.GetProperty<long>(ID);
                }
                else
                {
                    recordId = Global.GetUniqueId();
                    record.Add(ID, recordId);
                }
                // The caller's TAGLIST object is stored, so later changes to it alter the stored
                // record without raising ChangeCount.
                dataStore[recordId] = record;

                ChangeCount++;
            }
            return recordId;
        }

        /// <summary>
        /// Delete a record from the database
        /// </summary>
        /// <param name="recordId">The ID of the record to delete from the database</param>
        public override void DeleteRecord(long recordId)
        {
            if (dataStore.ContainsKey(recordId))
            {
                dataStore.Remove(recordId);
                ChangeCount++;
            }
        }

        /// <summary>
        /// Open an IndexTable for reading
        /// </summary>
        /// <param name="sortField">The column to use to build the index with</param>
        /// <param name="changeCount">The changeCount of the database when the IndexTable was built</param>
        /// <param name="recordCount">The number of records in the IndexTable</param>
        /// <returns></returns>
        public override long OpenIndexTable(string sortField, ref long changeCount, ref int recordCount)
        {
            long tableId = Global.GetUniqueId();
            // Index tables are snapshots. They do not follow later writes or deletes until
            // UpdateIndexTable is called. A deleted id left in a table makes ReadRecord through
            // that table throw KeyNotFoundException.
            sortedTableStore.Add(tableId, new List<long>());
            sortColumns.Add(tableId, sortField);

            // changeCount is captured before the build and so reflects the state the table was
            // sorted from. Callers can compare it with ChangeCount to see whether the table is
            // stale.
            changeCount = ChangeCount;
            UpdateIndexTable(tableId, ref recordCount);
            return tableId;
        }

        /// <summary>
        /// Update the IndexTable
        /// </summary>
        /// <param name="tableId">The IndexTable to update</param>
        /// <param name="recordCount">The number of records in the IndexTable</param>
        public override void UpdateIndexTable(long tableId, ref int recordCount)
        {
            lock (this)
            {
                //Get the list of record Ids for this IndexTable
                List<long> sortedTable = sortedTableStore[tableId];
                sortedTable.Clear();
                
                foreach (KeyValuePair<long, TAGLIST> pair in dataStore)
                {
                    sortedTable.Add(pair.Key);
                }

                //Sort the list using a custom IComparer that will handle sorting for all the data types returned by TAGLIST
                IComparerTagList<long> sorter = new IComparerTagList<long>(this, sortColumns[tableId]);
                
                //Sort the list by the selected column
                sortedTable.Sort(sorter);
                recordCount = sortedTable.Count;
            }
        }

        /// <summary>
        /// Read a record from an index table
        /// </summary>
        /// <param name="tableId">The ID of the IndexTable to use</param>
        /// <param name="recordIndex">Index into the IndexTable where the sought record is found</param>
        /// <returns>The record just read</returns>
        public override TAGLIST ReadRecord(long tableId, int recordIndex)
        {
            TAGLIST record;
            
            lock (this)
            {
                record = ReadRecord(sortedTableStore[tableId][recordIndex]);
            }

            return record;
        }

        /// <summary>
        /// Read a record from an index table
        /// </summary>
        /// <param name="tableId">The ID of the IndexTable to use</param>
        /// <param name="recordIndex">Index into the IndexTable where the sought record is found</param>
        /// <param name="fields">An array of the fields to read from the IndexTable</param>
        /// <returns>The record just read</returns>
        public override string[] ReadRecord(long tableId, int recordIndex, string[] fields)
        {
            lock (this)
            {
                return filter(dataStore[sortedTableStore[tableId][recordIndex]], fields);
            }
        }

        /// <summary>
        /// Delete a record from an IndexTable
        /// </summary>
        /// <param name="tableId">The ID of the IndexTable to use</param>
        /// <param name="recordIndex">Index into the IndexTable where the sought record is found</param>
        public override void DeleteRecord(long tableId, int recordIndex)
        {
            lock (this)
            {
                DeleteRecord(sortedTableStore[tableId][recordIndex]);
            }
        }

        /// <summary>
        /// Close the IndexTable
        /// </summary>
        /// <param name="tableId">The IndexTable to close</param>
        public override void CloseIndexTable(long tableId)
        {
            // Only the id list is removed. The table's sort column entry stays in sortColumns
            // until Compress.
            if (sortedTableStore.ContainsKey(tableId))
            {
                sortedTableStore.Remove(tableId);
            }
        }

        /// <summary>
        /// Close the MemoryDB
        /// </summary>
        public override void Close()
        {
            // After Close, every member that reads these stores throws until Open or Compress runs
            // again.
            dataStore = null;
            sortedTableStore = null;
        }

        /// <summary>
        /// Compress the database
        /// </summary>
        public override void Compress()
        {
            dataStore = new Dictionary<long, TAGLIST>();
            sortedTableStore = new Dictionary<long, List<long>>();
            sortColumns = new Dictionary<long, string>();

            ChangeCount++;
        }
    }

    public class Merge
    {
        public static void MergeWordDoc(XmlDocument mergeXml, String srcFile, String dstFile, bool times_are_local,
                                     string timezoneId, List<string> warnings, Dictionary<string, string> replacementsPerformed)
        {
            // The source file is copied so the template is never changed. An existing dstFile is
            // overwritten.
            System.IO.File.Copy(srcFile, dstFile, true);
            using (WordprocessingDocument myDoc = WordprocessingDocument.Open(dstFile, true))
            {
                SimplifyMarkupSettings settings = new SimplifyMarkupSettings()
                {
                    RemoveBookmarks = true,
                    RemoveComments = true,
                    RemoveContentControls = true,
                    RemoveFieldCodes = true,
                    RemoveLastRenderedPageBreak = true,
                    RemovePermissions = true,
                    RemoveProof = true,
                    RemoveRsidInfo = true,
                    RemoveSmartTags = true,
                    RemoveSoftHyphens = true,
                    RemoveGoBackBookmark = true,
                    RemoveWebHidden = true,
                    RemoveMarkupForDocumentComparison = true
                };
                // Simplifying the markup first removes proofing, rsid and other markup that can
                // split a "$(tag)" across several runs. Only tags that end up in one contiguous
                // piece of text are merged.
                MarkupSimplifier.SimplifyMarkup(myDoc, settings);
                string docText = null;

                using (StreamReader sr = new StreamReader(myDoc.MainDocumentPart.GetStream()))
                {
                    docText = sr.ReadToEnd();
                }

                // Every value is XML-escaped, with no HTML line breaks or raw "html" tags, which
                // keeps the WordprocessingML well-formed.
                docText = Merge.MergeString(mergeXml.DocumentElement, docText, times_are_local, timezoneId, MergeEscapeFormat.Xml, warnings, replacementsPerformed);

                // FileMode.Create truncates the part before the merged text is written back.
                using (StreamWriter sw = new StreamWriter(myDoc.MainDocumentPart.GetStream(FileMode.Create)))
                {
                    sw.Write(docText);
                }
            }
        }

        public static void MergeHtml(XmlDocument mergeXml, String srcFile, String dstFile, bool times_are_local,
                                     string timezoneId, List<string> warnings, Dictionary<string, string> replacementsPerformed)
        {
            string html = string.Empty;
            
            using (System.IO.StreamReader reader = new System.IO.StreamReader(srcFile))
            {
                html = reader.ReadToEnd();
            }

            using(System.IO.StreamWriter writer = new StreamWriter(dstFile))
            {
                string output = MergeString(mergeXml, html, times_are_local, timezoneId, MergeEscapeFormat.Html, warnings, replacementsPerformed);
                writer.Write(output);
                writer.Flush();
            }
        }

        public static void MergeRTF(XmlDocument mergeXml, String srcFile, String dstFile, bool times_are_local,
                                     string timezoneId, List<string> warnings, Dictionary<string, string> replacementsPerformed)
        {
            string html = string.Empty;

            using (System.IO.StreamReader reader = new System.IO.StreamReader(srcFile))
            {
                html = reader.ReadToEnd();
            }

            using (System.IO.StreamWriter writer = new StreamWriter(dstFile))
            {
                string output = MergeString(mergeXml, html, times_are_local, timezoneId, MergeEscapeFormat.RTF, warnings, replacementsPerformed);
                writer.Write(output);
                writer.Flush();
            }
        }

        static public string EncodeRTFString(string s)
        {
            //double backslashes since this is a backslash delimted protocol
            string backLashEncodedStr = s.Replace("\\", "\\\\").Replace("\r\n", "\r");
            string rtfString = string.Empty;

            foreach (char c in backLashEncodedStr)
            {
                switch (c)
                {
                    default:
                        if (c > 0x7F)
                        {
                            //This is a unicode character
                            rtfString += "\\u" + ((short)c) + "?";
                        }
                        else
                        {
                            switch (c)
                            {
                                case '{':
                                    rtfString += "\\{";
                                    break;
                                case '}':
                                    rtfString += "\\}";
                                    break;
                                default:
                                    rtfString += c;
                                    break;
                            }
                        }
                        break;
                }
            }

            return rtfString;
        }

        /// <summary>
        /// For an input string, encode it so that it can be used safetly 
        /// inside a javascript string (i.e. within double quotes).
        /// </summary>
        static public string EncodeJsString(string s)
        {
            StringBuilder sb = new StringBuilder();

            foreach (char character in s)
            {
                switch (character)
                {
                    case '\"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    default:
                        // Encode non-ASCII characters as the value of the characters.
                        int i = (int)character;

                        if (i < 32 || i > 127)
                        {
                            sb.AppendFormat("\\u{0:X04}", i);
                        }
                        else
                        {
                            sb.Append(character);
                        }
                        break;
                }
            }

            return sb.ToString();
        }

        private static char[] col = new char[] { ':' };
        public enum MergeEscapeFormat
        {
            None,
            Html,
            Javascript,
            RTF,
            Xml
        };

        public static String MergeString(XmlNode xmlSource, String inputString, bool timesAreLocal, String TimeZoneId, bool inHtml)
        {
            return MergeString(xmlSource, inputString, timesAreLocal, TimeZoneId, inHtml, null);
        }

        public static String MergeString(XmlNode xmlSource, String inputString, bool timesAreLocal, String outputTimeZoneId, bool inHtml, List<string> Warnings)
        {
            MergeEscapeFormat escapeFormat = MergeEscapeFormat.None;
            if (inHtml)
            {
                escapeFormat = MergeEscapeFormat.Html;
            }

            return MergeString(xmlSource, inputString, timesAreLocal, outputTimeZoneId, escapeFormat, Warnings);
        }

        public static String MergeString(XmlNode xmlSource, String inputString, bool timesAreLocal, String outputTimeZoneId, MergeEscapeFormat escapeFormat, List<string> Warnings)
        {
            return MergeString(xmlSource, inputString, timesAreLocal, outputTimeZoneId, escapeFormat, Warnings, null);
        }
        
        //http://stackoverflow.com/questions/136715/net-timeconvert-utc-to-dateit-doesnt-know-which-zone-to-c
        public static String MergeString(XmlNode xmlSource, String inputString, bool timesAreLocal, String outputTimeZoneId, MergeEscapeFormat escapeFormat, List<string> Warnings, Dictionary<string, string> ReplacementsPerformed)
        {
            string outputString = string.Empty;
            try
            {
                StringReader sr = new StringReader(inputString);
                while (true)
                {
                    string lineBuffer = sr.ReadLine();
                    int merge_iterations = 0;
                    if (lineBuffer == null)
                        break;

                    while (lineBuffer.Contains("$("))
                    {
                        merge_iterations++;

                        int mergePos = lineBuffer.IndexOf("$(") + 2;
                        int endMergePos = lineBuffer.IndexOf(')', mergePos);
                        if (endMergePos != -1)
                        {
                            string mergeInstruction = lineBuffer.Substring(mergePos, endMergePos - mergePos);
                            string[] tagFields = mergeInstruction.Split(col);
                            string val = string.Empty;
                            // If escaping the element name changes it, it holds characters like <
                            // or & and cannot be used in the XPath. With Warnings supplied, val
                            // stays empty and the tag is replaced by nothing.
                            if (XmlDoc.EscapeXmlChars(tagFields[0]) != tagFields[0])
                            {
                                if (Warnings != null)
                                {
                                    Warnings.Add("The tag $(" + mergeInstruction + ") contains nested HTML/XML characters and can not be merged.");
                                }
                                else
                                {
                                    throw new Exception("The tag $(" + mergeInstruction + ") contains nested HTML/XML characters and can not be merged.");
                                }
                            }
                            else
                            {
                                // The lookup is "//" + name, so it matches an element of that name
                                // anywhere under xmlSource. Only the text of the first match is
                                // used, and "" is returned when nothing matches.
                                val = XmlDoc.GetElementText(xmlSource, "//" + tagFields[0], "");
                            }

                            //Receiver_address may hold several semicolon separated addresses; use the last one.
                            if (mergeInstruction.ToLowerInvariant() == "receiver_address")
                            {
                                string[] addresses = val.Split(";".ToCharArray());
                                val = addresses[addresses.Length - 1];
                            }
                            else if(tagFields.Length > 1)
                            {
                                //Have to deal with the time zones if there is a field to the tag
                                try
                                {
                                    DateTime dt = new DateTime();
                                    //assume no parse as value may have dashes in the date if being
                                    //passed in as an UNIX timestamp, ugh
                                    long lng = 0;
                                    // A value made only of digits is read as a Unix millisecond
                                    // timestamp. Anything else goes to DateTime.Parse, which uses
                                    // the current culture.
                                    if (long.TryParse(val,
                                                     out lng))
                                    {
                                        //if value parses to a long treat as
                                        //UNIX timestamp
                                        dt = DateTime.SpecifyKind(DateTime.Parse(unix_to_datetime(val)), DateTimeKind.Local);
                                    }
                                    else
                                    {
                                        //otherwise just parse as date
                                        dt = DateTime.Parse(val);
                                    }
                                    
                                    // By default the output zone is server local and the source
                                    // zone is UTC. timesAreLocal marks the source values as
                                    // already local, as is a value parsed as Local (a Unix
                                    // timestamp, or text with a zone).
                                    TimeZoneInfo destTimeZone = TimeZoneInfo.Local;
                                    TimeZoneInfo originalTimeZone = TimeZoneInfo.Utc;
                                    if (timesAreLocal || dt.Kind == DateTimeKind.Local)
                                    {
                                        originalTimeZone = TimeZoneInfo.Local;
                                    }
                                    
                                    if (!string.IsNullOrEmpty(outputTimeZoneId))
                                    {
                                        //Adding " Time" to the output timezone only to be backward compatible.  Any * will be re placed with
                                        //the word " Standard", so the user doesn't need to enter it
                                        string timeId = outputTimeZoneId.Replace("*", " Standard Time");
                                        try
                                        {
                                            destTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeId);
                                            if (destTimeZone == null)
                                            {
                                                throw new Exception();
                                            }
                                        }
                                        catch
                                        {
                                            if (Warnings != null)
                                            {
                                                Warnings.Add("Unable to FindSystemTimeZoneById with " + timeId + ".  Output using local server timezone instead.");
                                            }
                                        }
                                    }
                                    // ConvertTime throws if dt's Kind disagrees with
                                    // originalTimeZone. A timestamp parsed from its local string
                                    // is marked Local, so it is converted from the local zone.
                                    dt = TimeZoneInfo.ConvertTime(dt, originalTimeZone, destTimeZone);

                                    if(!string.IsNullOrEmpty(tagFields[1]))
                                    {
                                        // "timezone" as the second field outputs the display name
                                        // of the chosen zone instead of the date.
                                        if (tagFields[1] == "timezone")
                                        {
                                            val = destTimeZone.DisplayName;
                                        }
                                        else
                                        {
                                            string formatString = tagFields[1];
                                            // The tag was split on every ':', so a format like
                                            // "HH:mm" arrives as "HH" and "mm" and is rejoined
                                            // here. For example, "$(d:HH:mm)" gives the format
                                            // "HH:mm".
                                            for (int i = 2; i < tagFields.Length; i++)
                                            {
                                                //The [field] is using a : as a delimiter for a datetime format
                                                //so we have to add the : back in if there are any
                                                formatString += ":" + tagFields[i];
                                            }
                                            val = dt.ToString(formatString);
                                        }
                                    }
                                    else
                                    {
                                        val = dt.ToString();
                                    }
                                }
                                catch (Exception)
                                {
                                    if (Warnings != null)
                                    {
                                        Warnings.Add(string.Format("Could not perform DateTime merge.  Tag={0}, value={1}", mergeInstruction, val));
                                    }
                                    else
                                    {
                                        throw new Exception(string.Format("Could not perform DateTime merge.  Tag={0}, value={1}", mergeInstruction, val));
                                    }
                                }
                            }

                            // Tags whose name ends in "html" are inserted raw in HTML mode, so
                            // their values can carry markup.
                            if (escapeFormat == MergeEscapeFormat.Html && !mergeInstruction.ToLowerInvariant().EndsWith("html"))
                            {
                                val = XmlDoc.EscapeXmlChars(val);

                                //Doing the line feed replace manually as we can't use
                                //the Environment.NewLine to save into an HTML file.
                                val = val.Replace("\r\n", "<br>\r\n");
                            }
                            else if (escapeFormat == MergeEscapeFormat.Xml)
                            {
                                val = XmlDoc.EscapeXmlChars(val);
                            }
                            else if (escapeFormat == MergeEscapeFormat.Javascript)
                            {
                                val = EncodeJsString(val);
                            }
                            else if (escapeFormat == MergeEscapeFormat.RTF)
                            {
                                val = EncodeRTFString(val);
                            }

                            // Merged values are turned from "$(" into "S(" so a value cannot
                            // inject a new tag. Without this, the while loop above would expand it
                            // again or spin until the 30-pass limit.
                            if (val.Contains("$("))
                            {
                                val = val.Replace("$(", "S(");
                            }

                            // Replace hits every occurrence of this exact tag on the line.
                            // Identical tags are merged once, and the pass count rises only once
                            // for all of them.
                            lineBuffer = lineBuffer.Replace("$(" + mergeInstruction + ")", val);

                            if (ReplacementsPerformed != null)
                            {
                                ReplacementsPerformed[mergeInstruction] = val;
                            }
                        }
                        // Each pass replaces every copy of the tag on the line, so more than 30
                        // passes means a "$(" is never being removed. The usual cause is a tag
                        // with no closing ')', whose index stays -1, so nothing is replaced.
                        if (merge_iterations > 30)
                        {
                            throw new Exception("Could not perform merger on the line " + lineBuffer + ".  This is probably due to an unclosed tag.");
                        }
                    }
                    // Each line is rejoined with Environment.NewLine, so the original line endings
                    // are normalised, and a trailing newline is always added, even after the last
                    // line.
                    outputString += lineBuffer + System.Environment.NewLine;
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return outputString;
        }
        
        /// <summary>
        /// Converts a Unix timestamp in milliseconds since January 1, 1970 (UTC)
        /// to a local date and time string.
        /// </summary>
        private static string unix_to_datetime(string unix_time_str)
        {
            string rc;
            try
            {
                // An empty input returns an empty string, and DateTime.Parse of that empty string
                // throws in the caller. It then lands in the DateTime merge warning.
                if (string.IsNullOrEmpty(unix_time_str))
                {
                    rc = "";
                    return rc;

                }
                // Converts milliseconds since the Unix epoch to DateTime ticks: 1 ms is 10,000
                // ticks, and 621355968000000000 is the tick count of 1970-01-01. For example,
                // "1000" gives 10,000,000 + 621355968000000000 ticks, one second past the epoch.
                DateTime dt = new DateTime(Convert.ToInt64(unix_time_str) * 10000 + 621355968000000000);
                // The tick value is built with an unspecified Kind, so ToLocalTime treats it as
                // UTC. The returned string is therefore already in server local time.
                DateTime lt = dt.ToLocalTime();
                rc = lt.ToString();
            }
            catch
            {
                // Any parse or range failure yields the current time instead of an error, so a bad
                // numeric value merges as "now" and no warning is raised.
                return DateTime.Now.ToString(); ;
            }
            return rc;
        }

    }

    public class Paths
    {
        public static string DoPathReplacements(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return path;
            }

            string s = path.Replace("{ProgramData}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            // CompanyName and the executable name come from the running Windows Forms application,
            // so the same template expands differently per program.
            s = s.Replace("{CompanyName}", Application.CompanyName);
            s = s.Replace("{ApplicationName}", System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath));

            // Any non-empty path, after replacement, is created as a directory. A value meant as a
            // file path would therefore create a folder with that name.
            if (!Directory.Exists(s))
            {
                Directory.CreateDirectory(s);
            }

            return s;
        }
    }

}
