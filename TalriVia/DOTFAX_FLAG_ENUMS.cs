/*
 * Bit flags meant to be combined with |=; the session code below uses them this way, for example
 * adding SESSION_STARTED_MASK together with RECEIVING_MASK or SENDING_MASK.
 */
using System;

namespace TalriVia
{
  [Flags]
  internal enum DOTFAX_DIRECT_THREAD_CMDS
  {
    RELEASE_SESSION_MASK = 0x1,
    DIAL_MASK = 0x2
  }


  [Flags]
  internal enum DOTFAX_PORTA_FAX_SESSION_MODE
  {
    HOLDUP_MODE_VALID_MASK = 0x0001,
    NEED_RELEASE_HOLDUP_MASK = 0x0002,
    START_END_SESSION_CALLED_MASK = 0x0004,
    SESSION_STARTED_MASK = 0x0008,
    CLOSE_DONE_MASK = 0x0010,
    HAVE_RECEIVE_IMAGE_DATA_MASK = 0x0020,
    NEED_SEND_IMAGE_DATA_MASK = 0x0040,
    NEED_START_SESSION_END_MASK = 0x0080,
    SENDING_MASK = 0x0100,
    RECEIVING_MASK = 0x0200
  };
}
