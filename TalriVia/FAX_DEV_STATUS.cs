namespace TalriVia
{
    /// <summary>
    /// Job states that NETSAT_FAX reports to the host as StatusId. Like every other StatusId sent
    /// by this provider they are the host's FS_* status codes (FAX_DEV).
    /// </summary>
    enum FAX_DEV_STATUS
    {
        SND_IN_Q = FAX_DEV.FS_INITIALIZING,
        SND_DIALING = FAX_DEV.FS_DIALING,
        SND_SENDING = FAX_DEV.FS_TRANSMITTING,
        SND_ABORTING = FAX_DEV.FS_USER_ABORT,
        SND_ABORTED = FAX_DEV.FS_USER_ABORT,
        SND_FAILED = FAX_DEV.FS_FATAL_ERROR,
        /// <summary>Not to be sent again, like a bad address.</summary>
        SND_FAILED_PERMANENT = FAX_DEV.FS_BAD_ADDRESS,

        RCV_IN_Q = FAX_DEV.FS_ANSWERED,
        RCV_FAILED = FAX_DEV.FS_FATAL_ERROR
    }

    /// <summary>
    /// The outcomes FAX_API gives a job, as FS_* status codes. A send error that can be retried is
    /// a line fault (disconnected); one that can't is a bad address.
    /// </summary>
    enum FAX_DEVICE_STATUS
    {
        fsSENT = FAX_DEV.FS_COMPLETED,
        fsRECEIVING = FAX_DEV.FS_RECEIVING,
        fsRECEIVED = FAX_DEV.FS_COMPLETED,
        fsERROR_RECEIVING = FAX_DEV.FS_FATAL_ERROR,
        fsERROR_SENDING = FAX_DEV.FS_FATAL_ERROR,
        fsABORT = FAX_DEV.FS_USER_ABORT,
        fsNOANSWER = FAX_DEV.FS_NO_ANSWER,
        fsERR_NO_RETRY = FAX_DEV.FS_BAD_ADDRESS,
        fsERR_RETRY = FAX_DEV.FS_DISCONNECTED
    }
}
