using System;

namespace TalriVia
{
    /// <summary>
    /// Several of these can be set at once, so test each bit rather than comparing for equality.
    /// </summary>
    [Flags]
    public enum ACTIONS : uint
    {
        STATUS_CHANGED = 0x00000001,
        NEED_SEND_IMAGE_DATA = 0x00000002,
        HAVE_RECEIVE_IMAGE_DATA = 0x00000004,
        NEED_SEND_AUDIO_DATA = 0x00000008,
        HAVE_RECEIVE_AUDIO_DATA = 0x00000010,
        HAVE_RECEIVED_T30_FRAME = 0x00000020,
        HAVE_DEBUG_DATA = 0x00000040,
        NEED_RELEASE_HOLDUP = 0x00000080,
        NEED_START_SESSION_END = 0x00000100,
        NEED_SESSION_CLOSE = 0x00000200,
        NEED_RELEASE_AUTHENTICATION_HOLDUP = 0x00000400,
    }
}
