/*
 * A Stream that writes to a MemoryStream until a write would take its size past ConvertToFileSize,
 * then copies the bytes into a new temporary file and continues there. The Writing flag switches
 * between phases: the first Read after writing rewinds to the start, and the first Write after
 * reading also rewinds, so writing starts over from offset zero. Close deletes a temporary file
 * the stream created unless deletion was turned off. Send posts the contents over HTTP and returns
 * the reply in a new instance, and ReadXml parses the contents into an XmlDocument, moving
 * ContentData payloads into temporary files.
 */
using System;
using System.Text;
using System.IO;
using System.Net;

namespace TalriVia.SharedUtility
{
    // this class is a read/write stream that keeps its contents in memory until they grow
    // past a size limit; then the contents are moved to a temporary file on disk and the
    // stream continues there, so large XML data does not have to be held in memory

    public class XmlSmartStream : System.IO.Stream
    {
        /// <summary>
        /// Either a MemoryStream or a FileStream; the Stream members delegate to it.
        /// </summary>
        private Stream Storage;
        private bool IsFileStorage = false;
        private bool Closed = false;
        /// <summary>
        /// True until the first Read; Read and Write use it to decide when to rewind.
        /// </summary>
        private bool Writing = true;
        /// <summary>
        /// With the default 4096, memory holding 4000 bytes plus a 200-byte write gives 4200, so
        /// the data moves to a file before the write.
        /// </summary>
        private int ConvertToFileSize = 4096;   // memory contents growing over this size are moved to disk
        private bool DeleteOnClose = true;
        /// <summary>
        /// "MEMORY" marks that Close has no file to delete.
        /// </summary>
        public string FileName = "MEMORY";

        public XmlSmartStream()
        {
            Storage = new System.IO.MemoryStream();
        }

        /// <summary>
        /// FileName stays "MEMORY", so this file is never deleted on Close. IsFileStorage is set, so
        /// writes past the limit stay in this file.
        /// </summary>
        public XmlSmartStream(string FileName)
        {
            Storage = new System.IO.FileStream(FileName, FileMode.Create);
            IsFileStorage = true;
        }

        public XmlSmartStream(string FileName, bool DeleteOnClose)
        {
            this.DeleteOnClose = DeleteOnClose;
            this.FileName = FileName;
            IsFileStorage = true;
            Storage = new System.IO.FileStream(FileName, FileMode.Create);
        }

        /// <summary>
        /// The stream stays in memory until its contents would exceed ConvertSize.
        /// </summary>
        public XmlSmartStream(int ConvertSize)
        {
            this.ConvertToFileSize = ConvertSize;
            Storage = new System.IO.MemoryStream();
        }

        /// <summary>
        /// Copies all of OriginStream into the new stream and then restores OriginStream's
        /// position, so OriginStream must be seekable and readable. A source longer than
        /// ConvertSize goes straight to a temporary file, which is deleted on Close.
        /// </summary>
        public XmlSmartStream(int ConvertSize, Stream OriginStream)
        {
            if (!OriginStream.CanSeek || !OriginStream.CanRead)
            {
                throw new Exception("OriginStream does not support required features for replication");
            }
            this.ConvertToFileSize = ConvertSize;
            if (OriginStream.Length > ConvertToFileSize)
            {
                this.FileName = Path.GetTempFileName();
                Storage = new System.IO.FileStream(FileName, FileMode.Create);
                IsFileStorage = true;
            }
            else
                Storage = new System.IO.MemoryStream();

            long Position = OriginStream.Position;
            OriginStream.Seek(0, SeekOrigin.Begin);

            byte[] Buffer = new byte[4096];
            int BufferUsed = 4096;
            // A read shorter than the buffer ends the copy, so a 9000-byte source is copied in
            // reads of 4096, 4096 and 808 bytes.
            while (BufferUsed == 4096)
            {
                BufferUsed = OriginStream.Read(Buffer, 0, Buffer.Length);
                this.Write(Buffer, 0, BufferUsed);
            }
            OriginStream.Position = Position;
        }
        /// <summary>
        /// The finalizer closes the stream, which deletes its temporary file, if Close was not
        /// called before.
        /// </summary>
        ~XmlSmartStream()
        {
            if (!Closed) Close();
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return Storage.CanSeek; }
        }

        public override long Length
        {
            get { return Storage.Length; }
        }

        public override long Position
        {
            get { return Storage.Position; }
            set { Storage.Position = value; }
        }

        public override void Flush()
        {
            Storage.Flush();
        }

        /// <summary>
        /// Failures while flushing, closing or deleting are ignored, and the stream is marked
        /// closed either way.
        /// </summary>
        public override void Close()
        {
            try
            {
                Storage.Flush();
                Storage.Close();
                if (FileName != "MEMORY" && DeleteOnClose)
                {
                    File.Delete(FileName);
                }
            }
            catch
            {
            }
            Closed = true;
        }

        public override long Seek(long Offset, SeekOrigin SeekType)
        {
            return Storage.Seek(Offset, SeekType);
        }

        public override void SetLength(long Length)
        {
            Storage.SetLength(Length);
        }

        /// <summary>
        /// Only the first Read after writing rewinds, so later reads continue where the previous
        /// one stopped.
        /// </summary>
        public override int Read(byte[] Buffer, int Offset, int Count)
        {
            if (Writing)
            {
                Storage.Seek(0, SeekOrigin.Begin);
                Writing = false;
            }
            int ReadAmount;
            ReadAmount = Storage.Read(Buffer, Offset, Count);
            return ReadAmount;
        }

        public override void Write(byte[] Buffer, int Offset, int Count)
        {
            // Switching back to writing also rewinds, so new data overwrites from the start
            // instead of being appended.
            if (!Writing)
            {
                Storage.Seek(0, SeekOrigin.Begin);
                Writing = true;
            }
            // File-backed storage is never converted again. The memory contents are copied whole
            // into the new file, and its position is left at their end, so the write below
            // continues after them.
            if (!IsFileStorage && Storage.Length + Count > ConvertToFileSize)
            {
                this.FileName = System.IO.Path.GetTempFileName();
                Stream MemStorage = new System.IO.FileStream(FileName, FileMode.Create);
                Storage.Seek(0, SeekOrigin.Begin);
                byte[] TempBuffer = new byte[Storage.Length];
                Storage.Read(TempBuffer, 0, TempBuffer.Length);
                MemStorage.Write(TempBuffer, 0, TempBuffer.Length);
                Storage.Close();
                Storage = MemStorage;
                IsFileStorage = true;
            }
            Storage.Write(Buffer, Offset, Count);
        }

        public XmlSmartStream Send(string URL)
        {
            return Send(URL, null);
        }

        /// <summary>
        /// Sends a POST with KeepAlive off and content type text/xml, writing the contents from the
        /// start. The reply is buffered in a new stream that is rewound for reading.
        /// </summary>
        public XmlSmartStream Send(string URL, string UserAgent)
        {
            XmlSmartStream Result = new XmlSmartStream();
            int ReadAmount;
            // The buffer is sized to the current contents and reused to read the reply.
            byte[] Buffer = new byte[Storage.Length];

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL);
            req.Method = "POST";
            req.KeepAlive = false;
            req.ContentType = "text/xml";
            if (UserAgent != null) req.UserAgent = UserAgent;
            Stream reqest = req.GetRequestStream();
            Storage.Seek(0, SeekOrigin.Begin);
            while ((ReadAmount = Storage.Read(Buffer, 0, Buffer.Length)) > 0)
                reqest.Write(Buffer, 0, ReadAmount);
            reqest.Close();

            Stream reply = req.GetResponse().GetResponseStream();
            while ((ReadAmount = reply.Read(Buffer, 0, Buffer.Length)) > 0)
                Result.Write(Buffer, 0, ReadAmount);
            reply.Close();
            Result.Seek(0, SeekOrigin.Begin);

            return Result;
        }

        /// <summary>
        /// The seek goes to Storage directly, so the Writing flag is left unchanged.
        /// </summary>
        public System.Xml.XmlDocument ReadXml()
        {
            this.Storage.Seek(0, System.IO.SeekOrigin.Begin);
            System.Xml.XmlTextReader XmlIn = new System.Xml.XmlTextReader(this.Storage);
            // With no resolver, external resources the document refers to are not fetched.
            XmlIn.XmlResolver = null;
            System.Xml.XmlTextWriter XmlOut = new System.Xml.XmlTextWriter(new XmlSmartStream(), System.Text.Encoding.UTF8);
            XmlIn.MoveToContent();
            XmlOut.WriteStartElement(XmlIn.Name);
            XmlOut.WriteAttributes(XmlIn, true);
            bool More = XmlIn.Read();
            // Unlike ReadAndExtractOuterXml, this loop does not stop at the root's end tag; it
            // runs to the end of the stored data.
            while (More)
            {
                bool Advance = true;
                switch (XmlIn.NodeType)
                {
                    //Element detected must copy attributes
                    case System.Xml.XmlNodeType.Element:
                        XmlOut.WriteStartElement(XmlIn.Name);
                        if (XmlIn.AttributeCount > 0)
                        {
                            for (int i = 0; i < XmlIn.AttributeCount; i++)
                            {
                                XmlIn.MoveToAttribute(i);
                                XmlOut.WriteStartAttribute("", XmlIn.Name, "");
                                XmlOut.WriteString(XmlIn.Value);
                                XmlOut.WriteEndAttribute();
                            }
                            XmlIn.MoveToContent();
                        }
                        if (XmlIn.IsEmptyElement)
                            XmlOut.WriteEndElement();
                        else if (XmlIn.Name == "ContentData")
                        {
                            byte[] buffer = new byte[4096];
                            string FileName = System.IO.Path.GetTempFileName();

                            //are probably fax data extract it packed in
                            //Base64 to this temporary filename.
                            System.IO.FileStream OutFile = new System.IO.FileStream(FileName, System.IO.FileMode.Create);
                            int ReadAmt;
                            while ((ReadAmt = XmlIn.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
                                OutFile.Write(buffer, 0, ReadAmt);


                            OutFile.Close();
                            XmlOut.WriteElementString("TempFileName", FileName);
                            XmlOut.WriteEndElement();
                            // ReadElementContentAsBase64 already left the reader on the node after
                            // ContentData, so the next pass handles that node without another
                            // Read.
                            Advance = false;
                        }
                        break;
                    case System.Xml.XmlNodeType.EndElement:
                        XmlOut.WriteEndElement();
                        break;
                    case System.Xml.XmlNodeType.CDATA:
                    case System.Xml.XmlNodeType.Text:
                        XmlOut.WriteString(XmlIn.Value);
                        break;
                    case System.Xml.XmlNodeType.Whitespace:
                        XmlOut.WriteWhitespace(XmlIn.Value);
                        break;
                    case System.Xml.XmlNodeType.Attribute:
                        break;
                }
                if (Advance)
                    More = XmlIn.Read();
            }

            //Just to be sure.
            XmlOut.Flush();

            System.Xml.XmlDocument Result = new System.Xml.XmlDocument();
            // The inner XmlSmartStream is still in writing mode, so its first Read rewinds it and
            // the whole copy is parsed.
            Result.Load(new System.Xml.XmlTextReader(XmlOut.BaseStream));

            return Result;
        }
    }
}
