/*
 * Bit flags for session configuration, combined with OR; bits 0 to 8 are used here.
 */
using System;

namespace TalriVia
{
    [Flags]
    public enum PORTA_FAX_CONFIG_MODES : uint
    {
        REGISTRAR_SIP_MODE_MASK = 0x00000001,
        T38_INVITE_SIP_MODE_MASK = 0x00000002,
        PLAY_CNG_AUDIO_MODE_MASK = 0x00000004,
        PLAY_CED_AUDIO_MODE_MASK = 0x00000008,
        RECEIVE_EOP_HOLDUP_MODE_MASK = 0x00000010,
        RECEIVE_ECM_EOP_HOLDUP_MODE_MASK = 0x00000020,
        CHECK_ALL_DEVICES_ON_HOOK_MODE_MASK = 0x00000040,
        T38_ORIGINATE_REINVITE_MODE_MASK = 0x00000080,
        DOING_BROWSE_SIP_REMOTE_MODE_MASK = 0x00000100,
        /// <summary>
        /// Kept apart in the top bit, 0x80000000, which the uint base holds as a plain positive
        /// value.
        /// </summary>
        CONFIGURED_SIP_REMOTE_MODE_MASK = 0x80000000,
    }
}
