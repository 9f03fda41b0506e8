// Host example, not project code: the smallest program that shows LogServiceSetup, the logging
// server's settings dialog (LogServices), which is a library dialog that no program of the repository
// opens. The settings it saves are this program's (CustomSettingsProvider keeps them per program).
using System.Windows.Forms;

static class LOG_SERVICE_SETUP_EXAMPLE
{
    static void Main()
    {
        Application.Run(new TalriVia.LogServices.LogServiceSetup());
    }
}
