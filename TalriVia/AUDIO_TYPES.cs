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
        G726_32K_AUDIO_TYPE_MASK = 0x00000008,
    }

    /// <summary>
    /// The DotFax session's names for the audio type bits.
    /// </summary>
    public static class PORTA_FAX_AUDIO_TYPES
    {
        public const AUDIO_TYPES PORTA_FAX_AUDIO_TYPE_G726_32K_MASK = AUDIO_TYPES.G726_32K_AUDIO_TYPE_MASK;
    }
}
