namespace TalriVia
{
    public enum IPFS_UPLOAD_LOGS
    {   // this must match the database $upload_logs in Y_servers.pl (wufax)
        /// <summary>
        /// -1 is outside the stored range; it means no value has been cached yet.
        /// </summary>
        Uninitialized = -1,     // cached status is unknown
        Never = 0,
        AfterErrors,
        AfterAllSessions,
        Unknown = Uninitialized,
    }
}
