using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// The setup wizard. Only its smallest compiling form stands here; issue 16 writes it.
    /// </summary>
    class FaxServiceWizard : Form
    {
        public FaxServiceWizard()
        {
        }
    }
}
