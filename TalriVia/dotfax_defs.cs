/*
 * Callback signatures that move image data through a raw native buffer.
 */
using System;

namespace TalriVia
{
  public delegate int READ_IMAGE_DELEGATE(System.IntPtr buffer_ptr, int buffer_size);

  public delegate int WRITE_IMAGE_DELEGATE(System.IntPtr buffer_ptr, int buffer_count);
}
