using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// A button with a drop-down part at its right end: a press there opens the button's
    /// ContextMenuStrip below it, a press anywhere else clicks the button.
    /// </summary>
    class SplitButton : Button
    {
        const int split_width = 18;
        bool split_pressed;

        public SplitButton()
        {
            this.Padding = new Padding(0, 0, split_width, 0);
        }

        bool on_split(Point p)
        {
            return p.X >= this.Width - split_width;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && this.ContextMenuStrip != null && on_split(e.Location))
            {
                split_pressed = true;
                this.ContextMenuStrip.Show(this, new Point(0, this.Height));
            }
            else
                base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // The press that opened the menu is no click of the button.
            if (split_pressed)
                split_pressed = false;
            else
                base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            base.OnPaint(pevent);
            int x = this.Width - split_width, y = this.Height / 2;
            pevent.Graphics.DrawLine(SystemPens.ControlDark, x, 4, x, this.Height - 5);
            x += split_width / 2;
            pevent.Graphics.FillPolygon(this.Enabled ? SystemBrushes.ControlText : SystemBrushes.GrayText,
                new Point[] { new Point(x - 4, y - 2), new Point(x + 4, y - 2), new Point(x, y + 2) });
        }
    }
}
