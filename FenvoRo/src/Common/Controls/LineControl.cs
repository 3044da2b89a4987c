/*
 * Draws a diagonal in ForeColor from the top-left corner to the bottom-right corner on each
 * repaint.
 */
using System.Windows.Forms;
using System.Drawing;

namespace FenvoRo.Common.Controls
{
	public partial class LineControl : UserControl
	{
		public LineControl()
		{
			InitializeComponent();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Point start = new Point(0, 0);
			// Subtracting one keeps the end pixel inside the control's bounds.
			Point end = new Point(this.Width - 1, this.Height - 1);

			using (Pen pen = new Pen(ForeColor))
			{
				e.Graphics.DrawLine(pen, start, end);
			}
		}
	}
}
