namespace TalriVia
{
    // The IPFS client's messages (Resources\messages.xml). A member is the whole status number,
    // class included, as the code also uses it as a number (StatusNum).
    [FB_MSG_CLASS(FB_MSG_CLASSES.IPFS_CLIENT_DLL)]
    public enum IPFS_MSG_CLASS : uint
    {
        IPFS_CLIENT_SIGNON          = ((uint)FB_MSG_CLASSES.IPFS_CLIENT_DLL << 16) | 1,
        IPFS_INVALID_PRODUCT_KEY    = ((uint)FB_MSG_CLASSES.IPFS_CLIENT_DLL << 16) | 2,
        IPFS_MISSING_XML_PARAM      = ((uint)FB_MSG_CLASSES.IPFS_CLIENT_DLL << 16) | 3,
        UnknownIpfsRemoteErr        = ((uint)FB_MSG_CLASSES.IPFS_CLIENT_DLL << 16) | 4,
    }

    // The generic messages of the fax transport core that IPFS_CORE reports.
    [FB_MSG_CLASS(FB_MSG_CLASSES.GEN_FTD)]
    public enum GEN_FTD : uint
    {
        AASERT_FAILED   = 1,
        WXML_NO_PARSE   = 2,
        FTSERV_EXCEPT   = 3,
    }
}
