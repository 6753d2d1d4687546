// Stand-in for the ColorProgressBar control, which is not served here: draws Value between Minimum
// and Maximum as a filled bar in BarColor with a BorderColor frame and its Text centred.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ColorProgressBar
{
	public class ColorProgressBar : Control
	{
		public enum FillStyles { Solid, Dashed }

		private int minimum, maximum = 100, value;
		private Color barColor = Color.Green, borderColor = Color.Black;
		private FillStyles fillStyle;

		public ColorProgressBar()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
		}

		public int Minimum { get { return minimum; } set { minimum = value; Invalidate(); } }
		public int Maximum { get { return maximum; } set { maximum = value; Invalidate(); } }
		/// <summary>Kept between Minimum and Maximum.</summary>
		public int Value { get { return value; } set { this.value = Math.Max(minimum, Math.Min(maximum, value)); Invalidate(); } }
		public int Step { get; set; }
		public Color BarColor { get { return barColor; } set { barColor = value; Invalidate(); } }
		public Color BorderColor { get { return borderColor; } set { borderColor = value; Invalidate(); } }
		public FillStyles FillStyle { get { return fillStyle; } set { fillStyle = value; Invalidate(); } }

		protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int width = maximum > minimum ? (int)((long)(Width - 2) * (value - minimum) / (maximum - minimum)) : 0;
			using (Brush brush = fillStyle == FillStyles.Solid ? (Brush)new SolidBrush(barColor) : new HatchBrush(HatchStyle.DashedVertical, barColor, BackColor))
				e.Graphics.FillRectangle(brush, 1, 1, width, Height - 2);
			using (Pen pen = new Pen(borderColor))
				e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
			TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
	}
}
