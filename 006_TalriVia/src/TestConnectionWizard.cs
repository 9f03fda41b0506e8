using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// The VoIP Fax Support Test. Only its smallest compiling form stands here; issue 16 writes it.
    /// </summary>
    class TestConnectionWizard : Form
    {
        public static void run_inside_unload_reload(Form owner)
        {
        }
    }
}
