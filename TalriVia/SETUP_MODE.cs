namespace TalriVia {
    /// <summary>
    /// Which service the plug-in is set up as: the NetSat (CAS server) client, the Port-Server
    /// account client, or IP fax over a SIP gateway. Unknown until the configuration is read.
    /// </summary>
    public enum SETUP_MODE {
        Unknown,
        NetSat,
        IPFax,
        PortServer,
    }
}
