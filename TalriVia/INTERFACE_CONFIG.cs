namespace TalriVia
{
    /// <summary>
    /// The settings of one fax interface (NETSAT_CONFIG, FAXSDK_CONFIG). MAIN_CONFIG.ic holds the
    /// one that was loaded, and the FAX_API calls of that interface are handed it back.
    /// </summary>
    internal abstract class INTERFACE_CONFIG
    {
    }
}
