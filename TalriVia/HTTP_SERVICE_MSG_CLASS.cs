namespace TalriVia
{
    // The HTTP server's messages; their texts stand in Resources/messages.xml.
    [FB_MSG_CLASS(FB_MSG_CLASSES.HTTP_SERVER_MSGS)]
    public enum HTTP_SERVICE_MSG_CLASS : uint
    {
        /// <summary>
        /// Each member has an explicit number, so adding one leaves the others' numbers as they
        /// are.
        /// </summary>
        START = 0,
        CANT_LOAD_CONFIG = 1,
        NOT_REGISTERED = 2,
        LOAD_FAILED = 3,
        UNABLE_TO_LOAD_CONFIG_FILE = 4,
        CONFIG_FILE_ERROR = 5,
        MISSING_CONFIG_ENTRY = 6,
        MC_EVENT_LOG = 7,
        MC_EVENT_LOG_SQL_OPEN_FAILED = 8,
        MC_EVENT_LOG_DB_CREATE_FAILED = 9,
        MC_EVENT_LOG_DB_CHANGE_FAILED = 10,
        MC_EVENT_LOG_TABLE_CREATE_FAILED = 11,
        MC_CONFIG_FILE_ERROR = 12,
        MC_CONFIG_ELEMENT_MISSING = 13,
        SQL_CANNOT_READ_CONFIG = 14,
        SQL_CONFIG_ERR = 15,
        SQL_NO_DEFAULT_ODBC = 16,
        INVALID_REQUEST = 17,
        UNKNOWN_SERVICE = 18,
        SERVICE_UNAVAILABLE = 19,
        LISTEN_FAILED = 20,
        SSL_CERTIFICATE_ERROR = 21,
    }

    // The user service's messages.
    [FB_MSG_CLASS(FB_MSG_CLASSES.USER_SERVICE_MSGS)]
    public enum USER_SERVICE_MSG_CLASS : uint
    {
        /// <summary>
        /// This class numbers from 0x28 (40), not from 0.
        /// </summary>
        INSUFFICIENT_PRIVILEGE = 0x28,
        USER_ID_IS_NOT_AUTHORIZED = 0x29,
        INVALID_PASSWORD = 0x2A,
    }
}
