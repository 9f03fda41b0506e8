using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TalriVia
{
    public enum WAVE_FORMAT : ushort
    {
        ALAW = 6,
        ULAW = 7
    }

    /// <summary>
    /// The wave format header of a RIFF WAVE file's "fmt " chunk.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct WAVEFORMATEX
    {
        public WAVE_FORMAT wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Writes a RIFF WAVE file: the "fmt " chunk, then a "data" chunk of samples, with the chunk
    /// sizes filled in on close.
    /// </summary>
    public class WAVE_UTIL
    {
        FileStream fs;
        BinaryWriter bw;
        long data_chunk_offset;

        // the open file's handle; zero when no file is open
        public IntPtr mmio_handle
        {
            get { return fs != null ? fs.SafeFileHandle.DangerousGetHandle() : IntPtr.Zero; }
        }

        //create the file and write its format
        public void create_file(string file_name, WAVEFORMATEX wf)
        {
            fs = new FileStream(file_name, FileMode.Create, FileAccess.Write, FileShare.Read);
            bw = new BinaryWriter(fs, Encoding.ASCII);
            bw.Write("RIFF".ToCharArray());
            bw.Write((UInt32)0);
            bw.Write("WAVE".ToCharArray());
            byte[] format = INTEROP_UTIL.copy_structure_to_byte_array(wf, null, 0);
            bw.Write("fmt ".ToCharArray());
            bw.Write((UInt32)format.Length);
            bw.Write(format);
        }

        //start the data chunk that write_file adds to
        public void start_data_write()
        {
            bw.Write("data".ToCharArray());
            data_chunk_offset = fs.Position;
            bw.Write((UInt32)0);
        }

        public void write_file(byte[] buffer, int offset, int count)
        {
            bw.Write(buffer, offset, count);
        }

        //fill in the chunk sizes and close; flags as for mmioClose, none used
        public void close_write_file(int flags)
        {
            if (fs == null)
                return;
            try
            {
                if (data_chunk_offset > 0)
                {
                    long data_size = fs.Length - data_chunk_offset - 4;
                    // a chunk of odd size is padded to an even one
                    if ((data_size & 1) != 0)
                    {
                        fs.Position = fs.Length;
                        bw.Write((byte)0);
                    }
                    fs.Position = data_chunk_offset;
                    bw.Write((UInt32)data_size);
                }
                fs.Position = 4;
                bw.Write((UInt32)(fs.Length - 8));
            }
            finally
            {
                bw.Close();
                bw = null;
                fs = null;
            }
        }
    }
}
