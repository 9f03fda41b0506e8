namespace TalriVia
{
    public enum USER_PRIVILEGES
    {
        NONE = 0x00,
        USER = 0x01,
        SUPERVISOR = 0x03,
        SYSTEM_USER = 0x04,
    }
}
