using System;
using System.IO;
using System.Security.Permissions;

namespace TalriVia
{
   /// <summary>
   /// Exposes at most size_limit bytes of the underlying stream, with a stall timeout applied to
   /// reads.
   /// </summary>
   public class FB_HTTP_LIMIT_READ_STREAM : Stream
   {
      Stream base_stream;
      int position;
      int size_limit;
      FB_ACTIVE_READ_TIMEOUT art;

      public FB_HTTP_LIMIT_READ_STREAM(Stream base_stream, int size_limit)
      {
         this.base_stream = base_stream;
         this.size_limit = size_limit;
         this.position = 0;
      }
      public override bool CanRead
      {
         get { return true; }
      }

      public override bool CanSeek
      {
         get { return false; }
      }

      public override bool CanWrite
      {
         get { return false; }
      }

      public override long Length
      {
         // Reports the limit itself, not the bytes still unread.
         get { return size_limit; }
      }

      public override long Position
      {
         get
         {
            return position;
         }

         set
         {
            // don't let 'em set the position
            throw new NotSupportedException(); 
         }
      }

      public override int Read(byte[] buffer, int offset, int count)
      {
         int n = 0;

         if (position < size_limit)
         {
            // clip count if it extends beyond the size limit...
            int end = position + count;

            // Example: position 90, limit 100, count 50 gives end 140, so count is clipped to 10.
            if (end > size_limit)
               count -= (end - size_limit);

            // read from the wrapped stream
            if (count > 0)
            {
               n = base_stream.Read(buffer, offset, count);

               // A read that returns zero bytes before the limit counts toward the 10 s stall
               // timeout instead of being treated as end of data.
               if (art.timeout(n))
                  throw FB_ACTIVE_READ_TIMEOUT.get_read_timeout_exception();

               position += n;
            }
         }

         return n;  // The total number of bytes read into the buffer. This 
                    // might be less than the number of bytes requested if that
                    // number of bytes are not currently available, or zero (0) 
                    // if the end of the stream has been reached.
      }

      public override int ReadByte()
      {
         int b;

         if (position >= size_limit)
            b = -1;
         else if ((b = base_stream.ReadByte()) != -1)
         {
            ++position;

            // reset the timeout
            art.to.timeout_ms = 0;
         }
         else if (art.timeout(0))
            throw FB_ACTIVE_READ_TIMEOUT.get_read_timeout_exception();

         return b;   // unsigned byte cast to an int, or -1 if at EOS.
      }

      public override long Seek(long offset, SeekOrigin origin)
      {
         throw new NotSupportedException();
      }

      /// <summary>
      /// Does nothing so that disposing this wrapper leaves the underlying connection stream open.
      /// </summary>
      public override void Close()
      {
      }

      public override void Flush()
      {
      }

      public override void SetLength(long value)
      {
         // ignore set requests
      }

      public override void Write(byte[] buffer, int offset, int count)
      {
         // ignore writes
      }

      public override void WriteByte(byte value)
      {
         // ignore writes
      }
   }
}
