using System;

namespace TalriVia
{
    /// <summary>
    /// Flags, so one value can list several supported codecs at once.
    /// </summary>
    [Flags]
    public enum AUDIO_TYPES : uint
    {
        G711_ULAW_AUDIO_TYPE_MASK = 0x00000001,
        G729_AUDIO_TYPE_MASK = 0x00000002,
        G711_ALAW_AUDIO_TYPE_MASK = 0x00000004,
    }
}
