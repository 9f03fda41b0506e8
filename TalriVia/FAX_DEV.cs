namespace TalriVia
{
#if UNPROC_RCV_QUEUE_REPEAT // a repeat of NSFaxServiceProvider.cs's UNPROC_RCV_QUEUE (README)
    class UNPROC_RCV_QUEUE : FBSafeList<UNPROC_RCV_MSG>
    {
    }
#endif

    /// <summary>
    /// Fax status codes. Each has the 0x20000000 base bit plus one distinct flag bit.
    /// </summary>
    class FAX_DEV
    {
        public const int FS_INITIALIZING = 0x20000000;
        public const int FS_DIALING = 0x20000001;
        public const int FS_TRANSMITTING = 0x20000002;
        public const int FS_RECEIVING = 0x20000004;

        public const int FS_COMPLETED = 0x20000008;

        public const int FS_LINE_UNAVAILABLE = 0x20000020;
        public const int FS_BUSY = 0x20000040;
        public const int FS_NO_ANSWER = 0x20000080;
        public const int FS_BAD_ADDRESS = 0x20000100;
        public const int FS_NO_DIAL_TONE = 0x20000200;
        public const int FS_DISCONNECTED = 0x20000400;

        public const int FS_FATAL_ERROR = 0x20000800;

        public const int FS_NOT_FAX_CALL = 0x20001000;
        public const int FS_CALL_BLACKLISTED = 0x20004000;   // Rcv blocked by blacklist

        public const int FS_USER_ABORT = 0x20200000;

        public const int FS_ANSWERED = 0x20800000;

    }
}
