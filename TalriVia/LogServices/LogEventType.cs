namespace TalriVia.LogServices
{
    /// <summary>
    /// Members carry implicit values 0 to 4, so reordering changes stored or compared numbers.
    /// </summary>
    public enum LogEventType
    {
        Error,
        Warning,
        Brief,
        Verbose,
        Debug,

        // The names the other parts use for these levels.
        EXCEPTION = Error,
        Information = Brief, INFORMATION = Brief, Informational = Brief, information = Brief,
        tevInformation = Brief, tevNormal = Brief,
        ALL = Debug
    }
}
