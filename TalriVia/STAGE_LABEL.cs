/*
 * Draws a label as a rounded rectangle filled with a gradient from InnerColor at the focus to a
 * much lighter edge, outlined in white. Each animate call moves the gradient's focus scales one
 * step and repaints the label, sweeping back and forth; anim_reset restores the fixed focus of 0.9
 * by 0.7.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalriVia
{
	class STAGE_LABEL : Label
	{
		/// <summary>
		/// Clamps a value to a bound and counts how many values needed clamping.
		/// </summary>
		private struct MAX_CHECK
		{
			public int count;

			public void check_above(ref float val, float max)
			{
				if (val > max)
				{
					val = max;
					count++;
				}
			}

			public void check_below(ref float val, float min)
			{
				if (val < min)
				{
					val = min;
					count++;
				}
			}
		}

		private float anim_x;
		private float anim_y;
		private bool anim_up;
		private bool animated;
		private Color _InnerColor;

		public STAGE_LABEL()
		{
			anim_reset();
		}

		public Color InnerColor
		{
			get { return _InnerColor; }
			set { _InnerColor = value; }
		}

		public void anim_reset()
		{
			animated = false;
			anim_x = anim_y = 0.0f;
			anim_up = true;
		}

		/// <summary>
		/// Steps x by 0.09 and y by 0.07, with x kept between 0.20 and 0.95 and y between 0.10 and
		/// 0.75. The direction flips only when both values are clamped in the same call. From zero,
		/// the 11th call gives 0.99 and 0.77, both get capped, and the sweep reverses.
		/// </summary>
		public void animate()
		{
			MAX_CHECK check = new MAX_CHECK();
			animated = true;
			if (anim_up)
			{
				anim_x += 0.09f;
				anim_y += 0.07f;
				check.check_above(ref anim_x, 0.95f);
				check.check_above(ref anim_y, 0.75f);
			}
			else
			{
				anim_x -= 0.09f;
				anim_y -= 0.07f;
				check.check_below(ref anim_x, 0.20f);
				check.check_below(ref anim_y, 0.10f);
			}
			if (check.count == 2)
				anim_up = !anim_up;
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

			using (GraphicsPath gp = new GraphicsPath())
			{
				Rectangle rect = new Rectangle(
					this.ClientRectangle.X + 1,
					this.ClientRectangle.Y + 1,
					this.ClientRectangle.Width - 1,
					this.ClientRectangle.Height - 3
					);
				// Corner arcs are 18 px in diameter; the right-hand arcs sit 2 px further in than
				// the left edge offset.
				gp.AddArc(rect.X, rect.Y, 18, 18, 180, 90);
				gp.AddArc(rect.X + rect.Width - 18 - 2, rect.Y, 18, 18, 270,
					90);
				gp.AddArc(rect.X + rect.Width - 18 - 2,
					rect.Y + rect.Height - 18, 18, 18, 0, 90);
				gp.AddArc(rect.X, rect.Y + rect.Height - 18, 18, 18, 90, 90);
				gp.CloseAllFigures();

				using (PathGradientBrush pgb = new PathGradientBrush(gp))
				{
					pgb.CenterColor = _InnerColor;
					pgb.SurroundColors = new Color[]
						{ ControlPaint.Light(ControlPaint.LightLight(_InnerColor)) };
					if (animated)
						pgb.FocusScales = new PointF(anim_x, anim_y);
					else
						pgb.FocusScales = new PointF(0.9f, 0.7f);
					e.Graphics.FillPath(pgb, gp);
				}
				e.Graphics.DrawPath(Pens.White, gp);
			}

			base.OnPaint(e);
		}
	}
}
