/*
 * Keeps a table of records in a text file of comma-separated rows, one per line, each written
 * ending in a carriage return and a line feed, after a quoted header row that fixes the column
 * order. Open scans the file once to build dataStore, which maps each record id to the byte offset
 * and length of its line. Every later read seeks straight to that offset, trying a small
 * least-recently-used cache of raw row bytes first. A write rewrites a row in place when the new
 * bytes fit, padding with spaces; otherwise it blanks the old line and appends the row, so other
 * rows keep their offsets until Compress, Rotate or Clear rewrite the file. Index tables in
 * sortedStore hold sorted snapshots of the id list, addressed by position. Open has to run before
 * the record methods, since it creates the stream, maps and schema they use, and the public read,
 * write, delete and rewrite methods lock on the instance.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Collections;

namespace TalriVia.SharedUtility
{
    [Serializable]
    public class CSVDB : VirtualDB
    {
        /// <summary>
        /// Open turns a relative name into one under the application's startup folder, and
        /// Compress, Rotate and Clear reuse this path to recreate the file.
        /// </summary>
        public string FileName;
        /// <summary>
        /// Counts the ids in the index, so blanked rows and empty lines are not included.
        /// </summary>
        public override int RecordCount
        {
            get
            {
                return dataStore.Count;
            }
        }
        /// <summary>
        /// Length of the whole file, including the header, blanked rows and padding that Compress
        /// has not yet dropped.
        /// </summary>
        public override long FileSize
        {
            get
            {
                return fs.Length;
            }
        }
        public override long ChangeCount
        {
            get { return base.ChangeCount; }
        }

        /// <summary>
        /// A line feed ends every record on disk; RECORD_PAD is the space used to fill a shortened
        /// or deleted row up to its old length, so later offsets stay valid.
        /// </summary>
        private byte END_OF_RECORD = (byte)'\n';
        private byte RECORD_PAD = (byte)' ';
        /// <summary>
        /// Counts empty lines found by Open and rows blanked by deleteRecord; Compress, Rotate and
        /// Clear set it back to zero.
        /// </summary>
        private int garbageRecordCount;
        private FileStream fs;
        
        /// <summary>
        /// Maps each live record id to the offset and byte length, line feed included, of its row;
        /// rows are found only through this map, never by searching the file.
        /// </summary>
        private Dictionary<long, DataRecord> dataStore;
        /// <summary>
        /// Index tables by table id, each holding a sorted copy of the id list taken when
        /// UpdateIndexTable last ran for it.
        /// </summary>
        private Dictionary<long, SortRecord> sortedStore;
        /// <summary>
        /// Least-recently-used cache: dataCache maps id to bytes and age, dataAging maps each age
        /// back to its id in ascending order, and dataAge is the next age to hand out, so
        /// dataAging's first entry is the least recently used id.
        /// </summary>
        private Dictionary<long, CacheRecord> dataCache;
        private SortedList<long, long> dataAging;
        private long dataAge;
        /// <summary>
        /// Largest number of cached rows; with 0, each row is evicted straight after it is added.
        /// </summary>
        private int cacheSize;

        /// <summary>
        /// Column names in file order from the header row; every row is written with one field per
        /// name, in this order.
        /// </summary>
        private string[] dbSchema;
        /// <summary>
        /// The field list last passed to ReadRecord with fields, and for each of its names the
        /// position of that column in dbSchema.
        /// </summary>
        private string[] columns;
        /// <summary>
        /// Characters that make csv_encoded_to_sb quote and escape a value.
        /// </summary>
        private static char[] csv_needed_chars = new char[] { '\"', ',', '\\','\r','\n' };

        private int[] columnIndexer;
        /// <summary>
        /// Maps each requested name to its position in dbSchema; any name not in the schema makes
        /// getSchemaIndex throw.
        /// </summary>
        private void loadColumnIndexer(string[] columns)
        {
            this.columns = columns;
            columnIndexer = new int[columns.Length];
            for (int x = 0; x < columns.Length; x++)
            {
                columnIndexer[x] = getSchemaIndex(columns[x]);
            }
        }

        /// <summary>
        /// Linear search by exact, case-sensitive match; throws ApplicationException when the name
        /// is not a column.
        /// </summary>
        private int getSchemaIndex(string columnName)
        {
            for (int x = 0; x < dbSchema.Length; x++)
            {
                if (dbSchema[x] == columnName)
                {
                    return x;
                }
            }
            throw new ApplicationException("no schema index found");
        }

        /// <summary>
        /// Copies bytes from the start of the row until the first comma, at most 18 of them, and
        /// converts that text to a long, so the id has to be the row's first field.
        /// </summary>
        private long parseID(byte[] data)
        {
            byte[] myResult = new byte[18];
            for (int x = 0; x < myResult.Length; x++)
            {
                if (data[x] == ',')
                {
                    break;
                }
                myResult[x] = data[x];
            }
            return Convert.ToInt64(Encoding.Default.GetString(myResult));
        }

        /// <summary>
        /// Decodes as UTF-8, the encoding every writer in this class uses, then splits the text
        /// with SplitCSVRow.
        /// </summary>
        private string[] parseRecord(byte[] data)
        {
            string rowData = Encoding.UTF8.GetString(data);

            // The row's closing carriage return, and after an in-place rewrite the pad behind it,
            // end up in the last field; they are no part of its value.
            string[] fields = SplitCSVRow(rowData);
            fields[fields.Length - 1] = fields[fields.Length - 1].TrimEnd('\r', ' ');
            return fields;
        }

        /// <summary>
        /// Snapshot index for one table id: the column name given to OpenIndexTable, the
        /// ChangeCount seen at the last rebuild and the ids in order. It is a struct, so a changed
        /// copy has to be stored back into sortedStore.
        /// </summary>
        [Serializable]
        private struct SortRecord
        {
            public long ID;
            public string ColumnName;
            public long ChangeCount;
            public List<long> IndexTable;

            public SortRecord(long id, string columnName, long changeCount, List<long> indexTable)
            {
                ID=id;
                ColumnName = columnName;
                ChangeCount = changeCount;
                IndexTable = indexTable;
            }
        }
        
        /// <summary>
        /// Offset is the byte position where the row starts, and Length counts its bytes plus the
        /// closing line feed; writes compare against Length to decide whether new data fits in
        /// place.
        /// </summary>
        [Serializable]
        private struct DataRecord
        {
            public long ID;
            public long Offset;
            public int Length;

            public DataRecord(long id, long offset, int length)
            {
                ID = id;
                Offset = offset;
                Length = length;
            }
        }

        /// <summary>
        /// Cached raw row bytes with the age stamp that keys them in dataAging.
        /// </summary>
        [Serializable]
        private struct CacheRecord
        {
            public long Age;
            public byte[] data;
        }

        /// <summary>
        /// Returns a copy of data lengthened to recordSize with spaces, its last byte set to a
        /// carriage return, so that with the line feed added by writeRecord it fills the old slot
        /// exactly. Example: 12 bytes padded to 19 give the 12 bytes, six spaces and a carriage
        /// return at index 18.
        /// </summary>
        private byte[] padDataBlock(byte[] data, int recordSize)
        {
            byte[] myResult = new byte[recordSize];
            Array.Copy(data, myResult, data.Length);
            for (int x = data.Length; x < recordSize; x++)
            {
                myResult[x] = (byte)RECORD_PAD;
            }
            myResult[recordSize - 1] = (byte)'\r';
            data = myResult;
            return data;
        }

        /// <summary>
        /// Returns the value's ToString text, or an empty string when the value is null.
        /// </summary>
        private string getProperty(Hashtable contact, string propertyName)
        {
            string myResult = string.Empty;
            if (contact[propertyName] != null)
            {
                myResult = contact[propertyName].ToString();
            }
            return myResult;
        }

        /// <summary>
        /// Quotes the value only when it holds a comma or a double quote, doubling each double
        /// quote inside; unlike csv_encoded_to_sb it leaves line breaks and backslashes as they
        /// are.
        /// </summary>
        private string getEncodedProperty(Hashtable contact, string propertyName)
        {
            string myResult = getProperty(contact, propertyName);

            //if it contains a comma or a doublequote it needs to be encoded.
            bool needsEncoding = false;
            foreach (char c in myResult)
            {
                if (c == '"' || c == ',')
                {
                    needsEncoding = true;
                    break;
                }
            }
            if (!needsEncoding) return myResult;

            StringBuilder sb = new StringBuilder(1000);
            sb.Append('"');
            foreach (char c in myResult)
            {
                if (c == '"')
                {
                    sb.Append('"');
                }
                sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        public CSVDB()
        {
        }

        /// <summary>
        /// Opens or creates the file and rebuilds the index by reading every line from the start.
        /// With columns null, the schema has to come from the file's header; otherwise an empty
        /// file gets a header from columns, and an existing header replaces the given columns. The
        /// first given column has to equal ID even for an existing file, because that check runs
        /// before the file is read.
        /// </summary>
        public override void Open(string fileName, string[] columns, int cacheSize)
        {
            //Convert relative path to absolute path.
            FileName = fileName;
            if (!Path.IsPathRooted(FileName)){
                FileName = Path.Combine(System.Windows.Forms.Application.StartupPath, FileName);
            }

            bool CreateSchema = (columns == null ? true : false);

            //First field HAS TO BE 'ID'.
            if (!CreateSchema && columns[0] != this.ID)
            {
               throw new ApplicationException("CSVDB requires first field to be ID");
            }

            // Both maps are reset here, so reopening an instance forgets earlier index tables and
            // cached rows.
            sortedStore = new Dictionary<long, SortRecord>();
            this.cacheSize = cacheSize;
            clearCache();
            garbageRecordCount = 0;
            dataStore = new Dictionary<long, DataRecord>();
            sortedStore = new Dictionary<long, SortRecord>();
            // OpenOrCreate keeps existing content; the stream stays open until Close, Compress,
            // Rotate or Clear replace it.
            fs = new FileStream(FileName, FileMode.OpenOrCreate);
            int recordSize = 0;
            // offset is where the next line starts; it advances by each line's full size, trailing
            // pad and line feed included.
            int offset = 0;
            bool isFirstRow = true;

            //Load up the full index.
            byte[] myData=read(offset, out recordSize);
            
            //Empty file, need to create header.
            if (myData == null)
            {
                // read returns null both for an empty file and for one whose first line has no
                // line feed; either way there is no header to take the schema from.
                if (CreateSchema)
                {
                    throw new ApplicationException("Schema required and no schema present");
                }
                // Writing the header also sets dbSchema.
                writeHeaderLine(fs, columns);
            }
            else
            {
                //There is at least 1 record
                do
                {
                    // A zero-length line held only its line feed, so it is counted as garbage and
                    // not indexed.
                    if (myData.Length > 0)
                    {
                        DataRecord thisRecord = new DataRecord(0, (int)offset, recordSize);
                        if (isFirstRow)
                        {
                            // The header's names become the schema and also replace the caller's
                            // column list.
                            columns=dbSchema = parseRecord(myData);
                            isFirstRow = false;
                        }
                        else
                        {
                            //Don't parse merged records.
                            if (myData[0] != ' ')
                            {
                                // Blanked rows start with a space and are skipped. Other rows take
                                // their id from the first field, and a second row with the same id
                                // makes Dictionary.Add throw.
                                thisRecord.ID = parseID(myData);
                                dataStore.Add(thisRecord.ID, thisRecord);
                            }
                        }
                    }
                    else
                    {
                        garbageRecordCount++;
                    }

                    offset += recordSize;
                } while ((myData=read(offset, out recordSize))!=null);
            }
            // columns is the header's array when the file had one, otherwise the caller's list.
            loadColumnIndexer(columns);
        }

        /// <summary>
        /// Takes the column names in the DataTable's column order, so the table's first column has
        /// to be named as ID.
        /// </summary>
        public void Open(string fileName, DataTable table, int cacheSize)
        {
            string[] columns = new string[table.Columns.Count];
            for (int x = 0; x < columns.Length; x++)
            {
                columns[x] = table.Columns[x].ColumnName;
            }
            Open(fileName, columns, cacheSize);
        }

        /// <summary>
        /// Puts writeCount bytes at offset and a line feed after them, so the line takes writeCount
        /// plus one bytes; the index and cache are not touched.
        /// </summary>
        private void writeRecord(FileStream fs, long offset, byte[] data, int byteOffset, int writeCount)
        {
            fs.Seek(offset, SeekOrigin.Begin);
            fs.Write(data, byteOffset,writeCount);
            fs.WriteByte(END_OF_RECORD);
        }

        /// <summary>
        /// Stores a row for id, reusing its old slot when the data fits. Example: an old slot of
        /// Length 20 holds 19 bytes plus the line feed. New data of 25 bytes needs 26, so the old
        /// row is blanked and the new one appended. New data of 12 bytes needs 13, so it is padded
        /// to 19 and written over the old row, and Length stays 20.
        /// </summary>
        private void writeRecord(long id, byte[] data)
        {
            // The cache gets the bytes before any padding below.
            updateCachedRecord(id, data);
            // fs.Length is read before anything is written, so for an append it is the new row's
            // offset; blanking the old row writes inside the file and leaves the length as it was.
            DataRecord newRecord = new DataRecord(id, fs.Length, data.Length + 1);
            if (!dataStore.ContainsKey(id))
            {
                dataStore.Add(id, newRecord);
            }
            else
            {
                DataRecord oldRecord = dataStore[id];
                int oldLength = oldRecord.Length;
                if (data.Length + 1 > oldLength)
                {
                    //Delete the existing record
                    deleteRecord(id, false);
                    // deleteRecord kept the old entry, which is replaced here with the appended
                    // position.
                    dataStore[id] = newRecord;
                }
                else
                {
                    // Data of exactly the old size is written over the old row unchanged.
                    if (data.Length + 1 < oldLength){
                        //padRecord
                        data = padDataBlock(data, oldLength - 1);
                    }
                    // An in-place rewrite keeps the old offset and length.
                    newRecord = oldRecord;
                }
            }
            writeRecord(fs, newRecord.Offset, data, 0, data.Length);
        }

        /// <summary>
        /// A recordNo of -1 appends a new row and adds its index entry. Any other value rewrites
        /// the row for ID in place when it fits, padding it if shorter; otherwise the row is
        /// appended and the index points at the end of the file.
        /// </summary>
        private void writeRecord(int recordNo, long ID, byte[] data)
        {
            updateCachedRecord(ID, data);
            long offset;
            if (recordNo == -1)
            {
                offset = fs.Length;
                dataStore.Add(ID, new DataRecord(ID, offset, data.Length + 1));
            }
            else
            {
                DataRecord oldRecord=dataStore[ID];
                offset = oldRecord.Offset;
                int oldLength = oldRecord.Length;
                if (data.Length + 1 > oldLength)
                {
                    //Delete the existing record
                    deleteRecord(recordNo, false);
                    offset = fs.Length;
                    dataStore[ID] = new DataRecord(ID, offset, data.Length + 1);
                }
                else if (data.Length + 1< oldLength)
                {
                    //padRecord
                    data = padDataBlock(data, oldLength - 1);
                }
            }
            writeRecord(fs, offset, data, 0, data.Length);
        }

        /// <summary>
        /// Writes a new unique id directly in front of rowData, so rowData's first comma ends the
        /// id field, and adds a carriage return if one is missing. It takes no lock.
        /// </summary>
        internal void WriteRecord(string rowData)
        {
            long recordId = Global.GetUniqueId();
            string theRow = recordId.ToString() + rowData;
            if (!theRow.EndsWith("\r"))
            {
                theRow += "\r";
            }
            writeRecord(recordId, Encoding.UTF8.GetBytes(theRow));
        }

        /// <summary>
        /// Appends one value in the form SplitCSVRow reads back. Null adds nothing, an empty string
        /// adds two double quotes, and a value without any of csv_needed_chars is added as it is.
        /// Any other value is quoted, with double quotes doubled and carriage return, line feed and
        /// backslash written as backslash escapes, which keeps line feed bytes out of the row,
        /// since a line feed ends a record on disk.
        /// </summary>
        public static void csv_encoded_to_sb(System.Text.StringBuilder sb, string value)
        {
            if (value == null) return;
            if (value == string.Empty)
            {
                sb.Append("\"\"");
                return;
            }
            if (value.IndexOfAny(csv_needed_chars) < 0)
            {
                sb.Append(value);
                return;
            }
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\"':
                        sb.Append("\"\"");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            sb.Append('\"');
        }

        /// <summary>
        /// Serialises a TAGLIST in schema order, stores it and returns its id. A record without an
        /// ID key gets a new unique id added to it. With GroupIDAllocation n, n further ids are
        /// drawn from Global.GetUniqueId and discarded, and the key is removed from the record.
        /// Example: schema ID, Name, City and record ID 5, Name a,b give 5,"a,b", and a carriage
        /// return.
        /// </summary>
        public override long WriteRecord(TAGLIST record)
        {
            lock (this)
            {
                StringBuilder result = new StringBuilder();
                long id;
                if (!record.ContainsKey(ID))
                {
                    id = Global.GetUniqueId();
                    record.Add(ID, id);
                }
                else
                {
                    id = record.GetProperty(ID, (long)0);
                }
                if (record.ContainsKey("GroupIDAllocation"))
                {
                    int count2 = record.GetProperty("GroupIDAllocation", 0);
                    for (int x = 0; x < count2; x++)
                    {
                        Global.GetUniqueId();
                    }
                    record.Remove("GroupIDAllocation");
                }
                // Every schema column gets a field, so missing or null properties still keep later
                // fields in position.
                foreach (string prop in dbSchema)
                {
                    if (record.ContainsKey(prop) && record[prop] != null)
                    {
                        string val = record[prop].ToString();
                        csv_encoded_to_sb(result, val);
                    }
                    result.Append(",");
                }
                result.Remove(result.Length - 1, 1); //Remove last comma
                // The carriage return keeps an empty last value as a field of its own. For 5,a,
                // alone, SplitCSVRow would return only 5 and a, but with the carriage return the
                // last field is the carriage return, which parseRecord trims to an empty string.
                result.Append("\r");
                byte[] data = Encoding.UTF8.GetBytes(result.ToString());
                writeRecord(id, data);
                return id;
            }
        }

        #region Read
        /// <summary>
        /// Reads one line from offset, 256 bytes at a time, until a line feed. recordSize gets
        /// every byte consumed, line feed included, while the returned bytes leave out the line
        /// feed and any spaces right in front of it. Returns null when the file ends first, which
        /// is how Open finds an empty file and the end of the data. Example: 7 bytes, a space and a
        /// line feed give recordSize 9 and 7 returned bytes.
        /// </summary>
        private byte[] read(long offset, out int recordSize)
        {
            long totalLength = 0;
            recordSize = 0;
            byte[] nextBlock = new byte[256];
            int count;
            fs.Seek(offset, SeekOrigin.Begin);
            using (MemoryStream ms = new MemoryStream(1024))
            {
                //Find this record
                while ((count = fs.Read(nextBlock, 0, nextBlock.Length)) > 0)
                {
                    for (int x = 0; x < count; x++)
                    {
                        if (nextBlock[x] == END_OF_RECORD)
                        {
                            // Only the part of this block before the line feed goes into the
                            // buffer; earlier blocks are already in it.
                            ms.Write(nextBlock, 0, x);
                            ms.Seek(0, SeekOrigin.Begin);
                            recordSize = (int)totalLength + x + 1;
                            byte[] rawBuffer = ms.GetBuffer();
                            int idx;
                            // Walks back from the last byte before the line feed, shrinking x once
                            // for each trailing space.
                            for (idx = (int)totalLength + x - 1; idx >= 0; idx--)
                            {
                                if (rawBuffer[idx] != RECORD_PAD) break;
                                x--;
                            }
                            byte[] result = new byte[totalLength + x];
                            ms.Read(result, 0, (int)totalLength + x);
                            return result;
                        }
                    }
                    //Haven't found the end of the record yet, so add what we just read and keep going
                    totalLength += count;
                    ms.Write(nextBlock, 0, count);
                }
            }
            //Can't find the end of the record
            return null;
        }

        /// <summary>
        /// Uses the cached copy when there is one; otherwise reads from the indexed offset and
        /// caches the bytes. An id not in dataStore makes the dictionary lookup throw
        /// KeyNotFoundException.
        /// </summary>
        private byte[] readRecord(long id)
        {
            byte[] myResult = readCachedRecord(id);
            if (myResult == null)
            {
                DataRecord datRec = dataStore[id];
                int reclen;
                myResult = read(datRec.Offset,out reclen);
                writeCachedRecord(id, myResult);
            }
            return myResult;
        }

        private string[] readParsedRecord(long id)
        {
            return parseRecord(readRecord(id));
        }

        /// <summary>
        /// Only carriage returns at the very end are removed, so a padded row keeps its inner
        /// carriage return and spaces.
        /// </summary>
        private string ReadRawRow(long recordId)
        {
            return Encoding.UTF8.GetString(readRecord(recordId)).TrimEnd(new char[] { '\r' });
        }

        /// <summary>
        /// Builds a TAGLIST named Contact with one entry per schema column whose field is not
        /// empty, keyed by column name; empty fields are left out, not stored as empty strings.
        /// </summary>
        public override TAGLIST ReadRecord(long recordId)
        {
            TAGLIST myResult = new TAGLIST("Contact");
            lock (this)
            {
                string[] record = readParsedRecord(recordId);
                for (int x = 0; x < dbSchema.Length; x++)
                {
                    if (record[x] != string.Empty)
                    {
                        myResult.Add(dbSchema[x], record[x]);
                    }
                }
            }
            return myResult;
        }
        #endregion Read

        /// <summary>
        /// tableId 0 takes the position in dataStore's current key order, copied into a new list on
        /// each call; any other id uses that index table's snapshot. The record is read after the
        /// lock is released, through ReadRecord, which takes the lock again.
        /// </summary>
        public override TAGLIST ReadRecord(long tableId, int recordIndex)
        {
            TAGLIST myResult;
            long id;
            lock (this)
            {
                if (tableId != 0)
                {
                    SortRecord sortRec = sortedStore[tableId];

                    // Only the upper bound is checked here; a negative index reaches the List
                    // indexer, which throws ArgumentOutOfRangeException.
                    if (recordIndex >= sortRec.IndexTable.Count)
                    {
                        throw new Exception("Index out of range");
                    }
                    id = sortRec.IndexTable[recordIndex];
                }
                else
                {
                    List<long> tmpIndex = new List<long>(dataStore.Keys);
                    id = tmpIndex[recordIndex];
                }
            }
            myResult = ReadRecord(id);
            return myResult;
        }

        /// <summary>
        /// Same position lookup as ReadRecord(tableId, recordIndex), returning the row text from
        /// ReadRawRow instead of a TAGLIST.
        /// </summary>
        public string ReadUnparsedRecord(long tableId, int recordIndex)
        {
            long id;
            lock (this)
            {
                if (tableId != 0)
                {
                    SortRecord sortRec = sortedStore[tableId];

                    if (recordIndex >= sortRec.IndexTable.Count)
                    {
                        throw new Exception("Index out of range");
                    }
                    id = sortRec.IndexTable[recordIndex];
                }
                else
                {
                    List<long> tmpIndex = new List<long>(dataStore.Keys);
                    id = tmpIndex[recordIndex];
                }
            }
            string result = ReadRawRow(id);
            return result;
        }

        /// <summary>
        /// Returns the requested fields of one row in the order asked. Arrays are compared by
        /// reference, so passing the same array again reuses columnIndexer, while an equal list in
        /// a new array rebuilds it. Example: schema ID, Name, City and fields City, ID give indexer
        /// 2, 0, and the result holds the City value, then the ID value.
        /// </summary>
        public override string[] ReadRecord(long recordId, string[] fields)
        {
            string[] myResult;
            lock (this)
            {

                //If the db column list matches the requested fields, don't load new column indexer
                //or re-sort the columns
                if (columns != fields)
                {
                    loadColumnIndexer(fields);
                }
                string[] rec = readParsedRecord(recordId);
                myResult = new string[columns.Length];
                for (int x = 0; x < columns.Length; x++)
                {
                    myResult[x] = rec[columnIndexer[x]];
                }
            }
            return myResult;
        }

        /// <summary>
        /// Looks the position up only through an index table; tableId 0 has no special meaning here
        /// and has to name a table in sortedStore.
        /// </summary>
        public override string[] ReadRecord(long tableId, int recordIndex, string[] fields)
        {
            string[] myResult;
            lock (this)
            {
                //Loadup the SortIndex
                SortRecord sortRec = sortedStore[tableId];
                myResult = ReadRecord(sortRec.IndexTable[recordIndex], fields);
            }
            return myResult;
        }

        /// <summary>
        /// Writes spaces ending in a carriage return over the row's full length, so with the line
        /// feed it fills the same bytes and every other offset stays valid; Open later skips the
        /// row because it starts with a space. removeIndex false keeps the id in dataStore for a
        /// caller that points it elsewhere.
        /// </summary>
        private void deleteRecord(long id, bool removeIndex)
        {
            DataRecord delData = dataStore[id];
            byte[] EmptyRecord = padDataBlock(new byte[0], delData.Length - 1);
            writeRecord(fs, delData.Offset, EmptyRecord, 0, EmptyRecord.Length);
            //If this forms part of a merged record, do not remove it.
            if (removeIndex)
            {
                dataStore.Remove(id);
            }
            garbageRecordCount++;
        }

        /// <summary>
        /// The cached copy goes first because readRecord checks the cache before dataStore. Index
        /// tables keep the id until UpdateIndexTable rebuilds them.
        /// </summary>
        public override void DeleteRecord(long recordId)
        {
            lock (this)
            {
                deleteCachedRecord(recordId);
                deleteRecord(recordId, true);
            }
        }

        /// <summary>
        /// The index table itself still lists the deleted id afterwards.
        /// </summary>
        public override void DeleteRecord(long tableId, int recordIndex)
        {
            lock (this)
            {
                DeleteRecord(sortedStore[tableId].IndexTable[recordIndex]);
            }
        }

        /// <summary>
        /// Sets dataStore to null and closes the stream; the cache and index tables are left as
        /// they are.
        /// </summary>
        public override void Close()
        {
            dataStore = null;
            if (fs != null)
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Registers a table under a new unique id, fills it through UpdateIndexTable and returns
        /// its id with the record count; sortField is stored in the entry, while the order comes
        /// from UpdateIndexTable.
        /// </summary>
        public override long OpenIndexTable(string sortField, ref long changeCount, ref int recordCount)
        {
            long tableId = Global.GetUniqueId();
            SortRecord SortRec = new SortRecord(tableId, sortField, 0,null);
            sortedStore.Add(tableId, SortRec);
            UpdateIndexTable(tableId, ref recordCount);
            changeCount = SortRec.ChangeCount;
 
           return tableId;
        }

        /// <summary>
        /// Rebuilds the table as all live ids sorted by numeric value, ascending, records the
        /// current ChangeCount and returns the record count.
        /// </summary>
        public override void UpdateIndexTable(long tableId, ref int recordCount)
        {
            lock (this)
            {
                //Get data list
                SortRecord record = sortedStore[tableId];
                List<long> sortIndex = new List<long>(dataStore.Keys);
                sortIndex.Sort();
                record.IndexTable = sortIndex;
                record.ChangeCount = ChangeCount;
                // SortRecord is a struct, so the changed copy has to be written back, or the table
                // would keep its old list.
                sortedStore[tableId] = record;
                recordCount = dataStore.Count;
            }
        }

        /// <summary>
        /// An unknown table id is ignored.
        /// </summary>
        public override void CloseIndexTable(long tableId)
        {
            if (sortedStore.ContainsKey(tableId))
            {
                sortedStore.Remove(tableId);
            }
        }

        //Merge current database.  Will not change file, but will change
        //index. Use this method periodically to make site go faster.
        public override void Compress()
        {
            // Writes the header, then each indexed row read through the cache, back to back into a
            // file with extension .new beside the original, which then replaces it. Blanked rows
            // and empty lines are not copied. Ids keep their values, so index tables stay usable,
            // but offsets change and the cache is cleared.
            lock (this)
            {
                long newOffset = 0;
                Dictionary<long, DataRecord> newDataStore = new Dictionary<long, DataRecord>(dataStore.Count);

                //Create temporary file
                FileStream newFile = new FileStream(Path.ChangeExtension(FileName,".new"), FileMode.Create);

                //Load up the full index.
                newOffset = writeHeaderLine(newFile, dbSchema);
                foreach (KeyValuePair<long, DataRecord> outerRecord in dataStore)
                {
                    byte[] myData = readRecord(outerRecord.Value.ID);
                    writeRecord(newFile, newOffset, myData, 0, myData.Length);
                    //Setup new table
                    newDataStore.Add(outerRecord.Value.ID, new DataRecord(outerRecord.Value.ID, newOffset, myData.Length + 1));
                    // newOffset advances by the row plus its line feed. Example: after a 13-byte
                    // header, rows of 19 and 29 bytes land at offsets 13 and 33.
                    newOffset += myData.Length + 1;
                }

                //Close/rename/open
                newFile.Close();
                // The original is deleted before the move because File.Move does not overwrite an
                // existing file.
                fs.Close();
                File.Delete(FileName);
                File.Move(newFile.Name, FileName);
                fs = new FileStream(FileName, FileMode.OpenOrCreate);
                dataStore = newDataStore;

                garbageRecordCount = 0;
                clearCache();
            }
        }

        /// <summary>
        /// Moves the current file to an archive named from the file's base name and today's date in
        /// yyyyMMdd form, with extension .csv, then starts a new file with the same header and an
        /// empty index and cache.
        /// </summary>
        public void Rotate(int keepCount)
        {
            lock (this)
            {
                fs.Close();

                //Move to '-date' file
                string ArchivePath = Path.Combine(Path.GetDirectoryName(FileName), Path.GetFileNameWithoutExtension(FileName) + DateTime.Now.ToString("yyyyMMdd"));

                //Make sure file doesn't already exist.  Use _#
                string TargetPath = ArchivePath;
                // When the dated name is taken, the suffixes _2, _3 and so on are tried until a
                // free .csv name is found.
                int count = 2;
                while (File.Exists(TargetPath + ".csv"))
                {
                    TargetPath = ArchivePath + "_" + count.ToString();
                    count++;
                }
                File.Move(FileName, TargetPath + ".csv");

                //Re-open File
                fs = new FileStream(FileName, FileMode.OpenOrCreate);
                writeHeaderLine(fs, dbSchema);

                //Clear in memory data
                dataStore = new Dictionary<long, DataRecord>();
                garbageRecordCount = 0;

                clearCache();

                //Delete older archives
                string[] files = Directory.GetFiles(Path.GetDirectoryName(FileName), Path.GetFileNameWithoutExtension(FileName) + "*");
                // The pattern also matches the live file, hence keepCount + 1. At most one file,
                // the one with the oldest last-write time, is deleted per call; for example,
                // keepCount 3 with 6 matches deletes one and leaves 5.
                if (files.Length > (keepCount + 1))
                {
                    //Find the oldest file and delete it.
                    string oldestFile = "";
                    // Starting from the current time, only a file last written before this moment
                    // can be chosen.
                    DateTime oldestDate = DateTime.Now;
                    foreach (string fName in files)
                    {
                        FileInfo info = new FileInfo(fName);
                        if (info.LastWriteTime < oldestDate)
                        {
                            oldestFile = fName;
                            oldestDate = info.LastWriteTime;
                        }
                    }
                    File.Delete(oldestFile);
                }
            }
        }

        /// <summary>
        /// Deletes the file and starts a new one with the same header and an empty index and cache;
        /// index tables in sortedStore keep their old id lists.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                fs.Close();
                File.Delete(FileName);
                fs = new FileStream(FileName, FileMode.OpenOrCreate);
                writeHeaderLine(fs, dbSchema);
                dataStore = new Dictionary<long, DataRecord>();
                garbageRecordCount = 0;
                clearCache();
            }
        }

        /// <summary>
        /// Writes each name in double quotes, without escaping, comma-separated and ending in a
        /// carriage return, at offset 0 with the line feed after it. Returns the stream length,
        /// which for a new file is where the first row starts. Example: ID and Name give 12 bytes
        /// plus the line feed, returning 13.
        /// </summary>
        private long writeHeaderLine(FileStream fs, string[] columns)
        {
            //Init Schema and write out dynamic header line
            dbSchema = columns;
            StringBuilder builder = new StringBuilder();
            foreach (string column in columns)
            {
                builder.Append("\"" + column + "\"");
                builder.Append(",");
            }
            builder.Remove(builder.Length - 1, 1); //Remove the extra comma
            builder.Append("\r");
            byte[] header = Encoding.UTF8.GetBytes(builder.ToString());
            writeRecord(fs, 0, header, 0, header.Length);
            return fs.Length;
        }

        /// <summary>
        /// Starts an empty cache and resets ages to zero, with both collections sized for cacheSize
        /// entries.
        /// </summary>
        private void clearCache()
        {
            dataCache = new Dictionary<long, CacheRecord>(cacheSize);
            dataAging = new SortedList<long, long>(cacheSize);
            dataAge = 0;
        }

        /// <summary>
        /// The id must not be cached already, since Dictionary.Add throws on a duplicate; callers
        /// that may hold one go through updateCachedRecord. After the add, the single entry with
        /// the smallest age is evicted when the count exceeds cacheSize.
        /// </summary>
        private void writeCachedRecord(long id, byte[] data)
        {
            dataAging.Add(dataAge, id);
            CacheRecord rec;
            rec = new CacheRecord();
            rec.Age=dataAge++;
            rec.data = data;
            dataCache.Add(id, rec);
            //Clear the last record from cache if it gets too big
            if (dataCache.Count > cacheSize)
            {
                long killId = dataAging.Values[0];
                dataCache.Remove(killId);
                dataAging.RemoveAt(0);
            }
        }

        /// <summary>
        /// A hit gives the entry a new age, moving it to the end of dataAging so it is evicted
        /// last; a miss returns null.
        /// </summary>
        private byte[] readCachedRecord(long id)
        {
            if (dataCache.ContainsKey(id))
            {
                CacheRecord cacheRec = dataCache[id];
                long oldAge = cacheRec.Age;
                dataCache.Remove(id);
                cacheRec.Age = dataAge++;
                dataCache.Add(id, cacheRec);
                dataAging.Remove(oldAge);
                dataAging.Add(cacheRec.Age, id);
                return cacheRec.data;
            }
            return null;
        }

        /// <summary>
        /// Removes the entry from both collections; an uncached id is ignored.
        /// </summary>
        private void deleteCachedRecord(long id)
        {
            if (dataCache.ContainsKey(id))
            {
                CacheRecord delRec = dataCache[id];
                dataAging.Remove(delRec.Age);
                dataCache.Remove(id);
            }
        }

        /// <summary>
        /// Deleting first lets the new bytes be added with a fresh age without a duplicate-key
        /// exception.
        /// </summary>
        private void updateCachedRecord(long id, byte[] data)
        {
            deleteCachedRecord(id);
            writeCachedRecord(id, data);
        }

        /// <summary>
        /// Split a CSV row of data.
        /// </summary>
        /// <param name="data">The raw data.</param>
        public static string[] SplitCSVRow(string data)
        {
            // Splits on commas outside double quotes, and a doubled quote inside quotes gives one
            // quote. Anywhere in the row, a backslash followed by n, r or a backslash gives a line
            // feed, a carriage return or a backslash, while a backslash before any other character
            // drops both. Only the last character ends the final field, so an empty string gives
            // no fields and a trailing comma adds no empty field. Example: 5,"a ""b""",x gives 5,
            // a "b" and x.
            List<string> myResult = new List<string>();
            char[] current = new char[data.Length];
            int currentIndex = 0;
            bool inQuote=false;
            for (int x = 0; x < data.Length; x++)
            {
                bool endRow = false;
                char c = data[x];
                switch (c)
                {
                    case '\\':
                        char nextChar = data[++x];
                        switch (nextChar)
                        {
                            case 'n':
                                current[currentIndex++] = '\n';
                                break;
                            case '\\':
                                current[currentIndex++] = '\\';
                                break;
                            case 'r':
                                current[currentIndex++] = '\r';
                                break;
                            default:
                                break;
                        }
                        break;
                    case '"':
                        //If we are in quote, see if the next character is a quote, and we should skip it
                        if (inQuote && x + 1 < data.Length && data[x + 1] == '"')
                        {
                            current[currentIndex++] = c;
                        }
                        //Toggle in quote
                        inQuote = !inQuote;
                        break;
                    case ',':
                        if (inQuote)
                        {
                            current[currentIndex++] = c;
                        }
                        else
                        {
                            endRow = true;
                        }
                        break;
                    default:
                        current[currentIndex++] = c;
                        break;
                }
                if (endRow || x == data.Length - 1)
                {
                    myResult.Add(new string(current, 0, currentIndex));
                    currentIndex = 0;
                    inQuote = false;

                }
            }
            return myResult.ToArray();
        }

        /// <summary>
        /// Joins encoded values with commas and adds no line ending; a null value leaves an empty
        /// field, while an empty string becomes two double quotes. Example: a, null and an empty
        /// string give a,,"".
        /// </summary>
        public static string BuildCSVRow(string[] data)
        {
            StringBuilder row = new StringBuilder(1000);
            for (int x = 0; x < data.Length; x++)
            {
                csv_encoded_to_sb(row, data[x]);
                if (x < data.Length - 1)
                {
                    row.Append(",");
                }
            }
            return row.ToString();
        }

        /// <summary>
        /// Locks on the stream object, not the instance, so it does not wait for the instance lock
        /// the other methods take.
        /// </summary>
        public void Flush()
        {
            lock (fs)
            {
                fs.Flush();
            }
        }
    }
}
