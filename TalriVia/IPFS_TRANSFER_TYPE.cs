/*
 * Transfer kinds; Any is zero, so it is the enum's default value.
 */
namespace TalriVia
{
    public enum IPFS_TRANSFER_TYPE
    {
        Any = 0,
        Realtime = 1,
        Queue = 2,
        Generic = 3,
    }
}
