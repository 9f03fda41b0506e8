namespace TalriVia
{
    /// <summary>
    /// The fax drivers whose settings the drivers configuration holds, each under a KEY of its
    /// own (DRIVERS_CONFIG.GetDriverName gives the key names).
    /// </summary>
    enum FaxHardwareTypes
    {
        IcanFax,
        IP_FAX,
        DotFaxPlugin
    }
}
