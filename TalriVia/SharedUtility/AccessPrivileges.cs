/*
 * Wraps a uint privilege value in a struct that converts implicitly to and from uint, so it and
 * plain numbers are interchangeable.
 */
namespace TalriVia.SharedUtility
{
    public struct AccessPrivileges
    {
        public const uint NONE = 0;
        public const uint USER = 1;
        public const uint ROUTER = 16;
        /// <summary>
        /// All 32 bits are set, so it contains every other flag bit, such as USER (1) and ROUTER
        /// (16).
        /// </summary>
        public const uint SUPERVISOR = 0xFFFFFFFF;
        public uint Privileges;

        public AccessPrivileges(uint privilege)
        {
            Privileges = privilege;
        }

        public static implicit operator uint(AccessPrivileges a)
        {
            return a.Privileges;
        }

        public static implicit operator AccessPrivileges(uint a)
        {
            return new AccessPrivileges(a);
        }

        public override string ToString()
        {
            // Prints the raw decimal number, so SUPERVISOR shows as 4294967295.
            return Privileges.ToString();
        }
    }
}
