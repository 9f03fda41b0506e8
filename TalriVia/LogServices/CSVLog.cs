using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
{
    /// <summary>
    /// A log file of LogEvent rows, each given its own ID as it is written (whatever stands before
    /// a written row's first comma is dropped). A .FGZ file is the compressed log: blocks of rows,
    /// each gzipped with its length before it, all read when the log opens; rows are held until
    /// a block is full or the log is flushed. Any other file is a CSVDB with the columns of
    /// LogEvent, read a row at a time. A log over maxLogSizeMB (0: no limit) is moved aside and
    /// started again, keeping maxLogCount old files.
    /// </summary>
    public class CSVLog : ILog
    {
        /// <summary>
        /// Once this many unwritten rows gather, they are written as one block.
        /// </summary>
        private const int ROWS_PER_BLOCK = 10000;

        public FileAccess fileAccess;

        private string fileName;
        private long maxLogSize;
        private int maxLogCount;

        private CSVDB db;
        private long tableId;
        /// <summary>
        /// Number of records the index covers. -1 never equals RecordCount, so the next Read
        /// rebuilds the index.
        /// </summary>
        private int indexedCount;

        private List<string> rows;
        /// <summary>
        /// rows[0..rowsInFile) are already in the .FGZ file; the rest wait for the next block.
        /// </summary>
        private int rowsInFile;

        public event OnExceptionDelegate OnException;
        public event WriteToLogDelegateShort OnNewLogEntry;

        public int ID { get; set; }
        public int UsageCount { get; set; }
        public DateTime LastAccess { get; set; }
        public bool OpenedByHttp { get; set; }

        public CSVLog(string fileName, FileAccess fileAccess, bool readAll, int maxLogSizeMB, int maxLogCount)
        {
            // Relative to the program's folder, as CSVDB takes it.
            this.fileName = Path.IsPathRooted(fileName) ? fileName : Path.Combine(Application.StartupPath, fileName);
            this.fileAccess = fileAccess;
            // The arithmetic is done in long, so 4096 MB gives 4,294,967,296 bytes without int
            // overflow.
            this.maxLogSize = maxLogSizeMB * 1024L * 1024L;
            this.maxLogCount = maxLogCount;
            this.UsageCount = 1;
            this.LastAccess = DateTime.Now;

            // The comparison is upper-cased, so ".fgz" counts as well.
            if (Path.GetExtension(this.fileName).ToUpperInvariant() == ".FGZ")
            {
                rows = new List<string>();
                if (File.Exists(this.fileName))
                {
                    using (BinaryReader br = new BinaryReader(File.OpenRead(this.fileName)))
                    {
                        // The file is blocks of a 4-byte length followed by that many gzip bytes,
                        // all read into memory here.
                        while (br.BaseStream.Position < br.BaseStream.Length)
                        {
                            using (StreamReader sr = new StreamReader(new GZipStream(new MemoryStream(br.ReadBytes(br.ReadInt32())), CompressionMode.Decompress), Encoding.UTF8))
                            {
                                string row;
                                while ((row = sr.ReadLine()) != null)
                                    rows.Add(row);
                            }
                        }
                    }
                }
                // Every row read from the file counts as already written.
                rowsInFile = rows.Count;
            }
            else
            {
                db = new CSVDB();
                db.Open(this.fileName, LogEvent.Columns.All, 100);
                long changeCount = 0;
                tableId = db.OpenIndexTable(LogEvent.Columns.ID, ref changeCount, ref indexedCount);
            }
        }

        public string Name
        {
            get { return fileName; }
        }

        public int RecordCount
        {
            get
            {
                // For .FGZ the count includes rows not yet written to the file.
                lock (this)
                    return db != null ? db.RecordCount : rows.Count;
            }
        }

        public long Length
        {
            get
            {
                // For .FGZ only the bytes on disk count, not the rows still waiting.
                lock (this)
                    return db != null ? db.FileSize : (File.Exists(fileName) ? new FileInfo(fileName).Length : 0);
            }
        }

        public string Read(int recordIndex)
        {
            lock (this)
            {
                // An index outside rows throws ArgumentOutOfRangeException.
                if (db == null)
                    return rows[recordIndex];

                // The index is brought up to date only when a read finds it behind, including
                // after Rotate or Empty set it to -1.
                if (indexedCount != db.RecordCount)
                    db.UpdateIndexTable(tableId, ref indexedCount);
                return db.ReadUnparsedRecord(tableId, recordIndex);
            }
        }

        public void Write(string line)
        {
            string row;
            try
            {
                // The row keeps its leading comma: "x,a,b" gives ",a,b". A line with no comma
                // makes Substring(-1) throw, which goes to raise.
                row = line.Substring(line.IndexOf(','));
                lock (this)
                {
                    if (db != null)
                    {
                        db.WriteRecord(row);
                        if (maxLogSize > 0 && db.FileSize > maxLogSize)
                        {
                            db.Rotate(maxLogCount);
                            // The index no longer matches the started-again file, so the next Read
                            // rebuilds it.
                            indexedCount = -1;
                        }
                    }
                    else
                    {
                        rows.Add(Global.GetUniqueId().ToString() + row);
                        if (rows.Count - rowsInFile >= ROWS_PER_BLOCK)
                            writeBlock();
                    }
                }
            }
            catch (Exception err)
            {
                // raise rethrows when no OnException handler is attached. Either way, listeners
                // hear nothing of a failed write.
                raise(err);
                return;
            }

            // Raised after the lock is released, and only for rows that were stored.
            if (OnNewLogEntry != null)
                OnNewLogEntry(new LogEvent(row, true));
        }

        /// <summary>
        /// Appends the rows not yet in the .FGZ file as one block, then moves the file aside when
        /// it has grown past the limit.
        /// </summary>
        private void writeBlock()
        {
            // With nothing pending, no empty block is written.
            if (rowsInFile == rows.Count)
                return;

            StringBuilder sb = new StringBuilder();
            for (int i = rowsInFile; i < rows.Count; i++)
                sb.Append(rows[i]).Append('\n');

            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable. Disposing gz first writes the gzip trailer, so
                // ms.Length is the whole block.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
                {
                    byte[] text = Encoding.UTF8.GetBytes(sb.ToString());
                    gz.Write(text, 0, text.Length);
                }
                using (FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    // This 4-byte length prefix is what the constructor's ReadInt32 reads back.
                    fs.Write(BitConverter.GetBytes((int)ms.Length), 0, 4);
                    ms.WriteTo(fs);
                }
            }
            // Rows count as written only after the append succeeded. If it throws, they stay
            // pending for the next block.
            rowsInFile = rows.Count;

            if (maxLogSize > 0 && new FileInfo(fileName).Length > maxLogSize)
            {
                // The archive name adds a fixed-width 14-digit timestamp, so names sort in time
                // order.
                string archive = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + DateTime.Now.ToString("yyyyMMddHHmmss") + ".FGZ");
                File.Move(fileName, archive);
                // The held rows go with the file, so RecordCount and Read start again from zero.
                rows.Clear();
                rowsInFile = 0;

                // The oldest archives go, maxLogCount are kept.
                List<string> archives = new List<string>(Directory.GetFiles(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "2*.FGZ"));
                archives.Sort();
                for (int i = 0; i < archives.Count - maxLogCount; i++)
                    File.Delete(archives[i]);
            }
        }

        private void raise(Exception err)
        {
            // The file name and ID tell a handler which log failed.
            err.Data["ILog"] = fileName;
            err.Data["LogID"] = ID;
            if (OnException == null)
                throw err;
            OnException(err);
        }

        public void Flush()
        {
            try
            {
                lock (this)
                {
                    if (db != null)
                        db.Flush();
                    else
                        writeBlock();
                }
            }
            catch (Exception err)
            {
                raise(err);
            }
        }

        public void Empty()
        {
            lock (this)
            {
                if (db != null)
                {
                    db.Clear();
                    // Forces the next Read to rebuild the index of the now-empty file.
                    indexedCount = -1;
                }
                else
                {
                    rows.Clear();
                    rowsInFile = 0;
                    File.Delete(fileName);
                }
            }
        }

        public void Clear()
        {
            Empty();
        }

        public LogInfo GetLogInfo()
        {
            return new LogInfo(Name, RecordCount, UsageCount, GetType().Name, ID, true);
        }

        public virtual void Dispose()
        {
            // Flush runs first so pending .FGZ rows reach the file. Its errors go through raise.
            Flush();
            lock (this)
            {
                if (db != null)
                    db.Close();
            }
        }
    }
}
