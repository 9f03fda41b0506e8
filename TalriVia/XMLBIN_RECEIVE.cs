/*
 * Loads a request body into an XmlDocument and, for XmlBin bodies, also reads the binary tail into
 * bin_data. With no binary part, the whole stream is parsed through a counting wrapper, so
 * xml_size ends up as the number of bytes consumed. Otherwise exactly xml_size bytes are parsed
 * and bin_size bytes follow. Failures are reported through the return value and last_error_str
 * rather than thrown.
 */
using System;
using System.Xml;
using System.IO;

namespace TalriVia
{

	public class XMLBIN_RECEIVE : XmlDocument
	{
		internal class CALC_SIZE_STREAM : Stream
		{
			public int size;
			private Stream base_stream;
			private FB_ACTIVE_READ_TIMEOUT art;

			public CALC_SIZE_STREAM( Stream base_stream )
			{
				this.base_stream = base_stream;
			}

			public override bool CanRead  { get { return true;  } }
			public override bool CanSeek  { get { return false; } }
			public override bool CanWrite { get { return false; } }

			/// <summary>
			/// A successful read adds to size and sets the timeout's timeout_ms to 0. A zero-byte
			/// read checks the read timeout and throws when it reports expiry.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count)
			{
				int read_size = base_stream.Read( buffer, offset, count );
				if (read_size > 0)
				{	
					size += read_size;
					art.to.timeout_ms = 0;
					return read_size;
				}

				if (art.timeout( 0 ))
				{
					throw FB_ACTIVE_READ_TIMEOUT.read_timeout_exception;
				}
				return 0;
			}

			public override int ReadByte()
			{
				int ret = base_stream.ReadByte();
				if (ret != -1)
				{
					size++;
					art.to.timeout_ms = 0;
					return ret;
				}
				if (art.timeout( 0 ))
				{
					throw FB_ACTIVE_READ_TIMEOUT.read_timeout_exception;
				}
				return -1;
			}

			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position
			{
				get { throw new NotSupportedException(); }
				set { throw new NotSupportedException(); }
			}

			public override long Seek(long offset, SeekOrigin origin)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Does nothing, so closing this wrapper leaves the underlying stream open.
			/// </summary>
			public override void Close()
			{
			}

			public override void Flush()
			{
			}

			public override void SetLength(long value)
			{
			}
			
			public override void Write(byte[] buffer, int offset, int count)
			{
			}

			public override void WriteByte(byte value)
			{
			}
		}

		public string last_error_str = String.Empty;
		public int xml_size;
		public int bin_size;
		public bool set_xml_size_if_xml_only;

		public byte[] bin_data;
		private FB_ACTIVE_READ_TIMEOUT art;

		public bool stream_to_doc( Stream stream )
		{
			try
			{
				if (bin_size == 0)
				{
					CALC_SIZE_STREAM css = new CALC_SIZE_STREAM( stream );
					Load( css );
					xml_size = css.size;

					return true;
				}

				Load( new FB_HTTP_LIMIT_READ_STREAM( stream, xml_size ) );

				// get binary content to the end of the body
				if (bin_size < 0)
					throw new ArgumentOutOfRangeException( "bin_size" );

				int left_to_read = bin_size;
				// Reads in blocks of at most 64 KiB: bin_size 100000 takes up to 65536 bytes, then
				// up to the remaining 34464, until the count reaches zero.
				byte[] block = new byte[ Math.Min( left_to_read, 65536 ) ];
				using (MemoryStream ms = new MemoryStream())
				{
					int read_size;
					while( true )
					{
						read_size = stream.Read( block, 0, Math.Min( left_to_read, block.Length ) );
						ms.Write( block, 0, read_size );
						if ((left_to_read -= read_size) <= 0)
							break;

						if (art.timeout( read_size ))
						{
							throw FB_ACTIVE_READ_TIMEOUT.read_timeout_exception;
						}
					}
					bin_data = ms.ToArray();
				}
				return true;
			}
			catch( Exception e )
			{
				// Any failure, including a negative bin_size, ends here, and the exception text is
				// kept for the caller.
				last_error_str = e.ToString();
			}
			return false;
		}
	}
}
