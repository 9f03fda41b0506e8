namespace TalriVia
{
    /// <summary>
    /// Names of the licence parameters CASFAX.get_license_param reads from a parsed product key.
    /// </summary>
    static class LICENSE_PARM
    {
        public const string CustomerId = "CustomerId";
    }
}
