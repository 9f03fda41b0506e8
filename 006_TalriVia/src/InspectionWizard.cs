using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// The Inspection Wizard. Only its smallest compiling form stands here; issue 16 writes it.
    /// </summary>
    class InspectionWizard : Form
    {
        public InspectionWizard(object owner)
        {
        }
    }
}
