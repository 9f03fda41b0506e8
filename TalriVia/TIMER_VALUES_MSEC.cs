namespace TalriVia
{
    /// <summary>
    /// Timer lengths in milliseconds.
    /// </summary>
    static class TIMER_VALUES_MSEC
    {
        public const int TWO_SECONDS = 2 * 1000;
        public const int TWENTY_SECONDS = 20 * 1000;
        public const int ONE_MINUTE = 60 * 1000;
        /// <summary>
        /// Built from ONE_MINUTE: 2 * 60,000 = 120,000 ms.
        /// </summary>
        public const int TWO_MINUTES = 2 * ONE_MINUTE;
    }
}
