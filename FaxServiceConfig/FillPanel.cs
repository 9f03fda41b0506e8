using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// A panel filled with the window colour behind its transparent labels and pictures. Drawn for
    /// the main program, it is closed by a line along its bottom edge, as the log tool strip below
    /// it is.
    /// </summary>
    class FillPanel : Panel
    {
        public bool draw_for_main_program;

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.FillRectangle(SystemBrushes.Window, this.ClientRectangle);
            if (draw_for_main_program)
                e.Graphics.DrawLine(SystemPens.ControlDark, 0, this.Height - 1, this.Width, this.Height - 1);
        }
    }
}
