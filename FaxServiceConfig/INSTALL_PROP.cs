namespace TalriVia
{
    /// <summary>
    /// The properties of an automated setup file (FaxSetupProperties.xml): each is an element of
    /// that name under the root. AutoInstallEditor lists them in this order; RegistryValue and
    /// XmlValue may stand more than once.
    /// </summary>
    enum INSTALL_PROP
    {
        LicenseKey,
        SIPGatewayHost,
        SIPProxyHost,
        SIPProxyUserName,
        SIPProxyUserPassword,
        SIPRegistrarHost,
        SIPRegistrarUserName,
        SIPRegistrarUserPassword,
        SIPRegistrarAOR,
        FaxServerAccount,
        FaxServerPassword,
        ShowSetupWizard,
        RunFaxClientAfterGoodSetup,
        RunAfterGoodSetupProgram,
        RunAfterGoodSetupArgs,
        RunAfterBadSetupProgram,
        RunAfterBadSetupArgs,
        RegistryValue,
        XmlValue
    }
}
