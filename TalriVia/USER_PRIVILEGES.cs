namespace TalriVia
{
    public enum USER_PRIVILEGES
    {
        NONE = 0x00,
        USER = 0x01,
        /// <summary>
        /// USER plus the ADMIN bit: 0x01 | 0x02.
        /// </summary>
        SUPERVISOR = 0x03,
        /// <summary>
        /// 0x04 alone, so it does not include the USER bit.
        /// </summary>
        SYSTEM_USER = 0x04,
        UserAdministrator = 0x0F,   // every bit: user, admin, system user and support
    }

    // The privilege bits the services test in USER_ID.privileges
    public static class USER_PRIVILEGE
    {
        public const int ADMIN = 0x02;
        public const int SUPPORT = 0x08;
    }

    public static class fb_consts
    {
        // What a caller needs to manage the computer's modules (LoaderService)
        public const int COMPUTER_PRIV_REQUIRED = USER_PRIVILEGE.ADMIN | USER_PRIVILEGE.SUPPORT;
    }
}
