/*
 * Draws a raised button face behind the label's normal text rendering.
 */
using System.Windows.Forms;
namespace TalriVia
{
	class BorderLabel : Label
	{
		protected override void OnPaint(PaintEventArgs e)
		{
			ControlPaint.DrawButton( e.Graphics, this.DisplayRectangle, ButtonState.Normal );
			// Calling the base class OnPaint
			base.OnPaint(e);
		}
	}
}
