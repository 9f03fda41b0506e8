namespace TalriVia
{
    /// <summary>
    /// Plain values, not flags: exactly one holdup mode applies at a time.
    /// </summary>
    public enum HOLDUP_MODE : uint
    {
        REJECT_HOLDUP = 0,
        T38_RELEASE_HOLDUP = 1,
        FIRST_CALL_RELEASE_HOLDUP = 2,
        FIRST_CALL_NO_T38_RELEASE_HOLDUP = 3,
        HOST_AUDIO_RELEASE_HOLDUP = 4,
        // Answering a fax call: release it into T.38.
        RECEIVE = T38_RELEASE_HOLDUP,
    }
}
