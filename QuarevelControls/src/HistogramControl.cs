using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarevel.Controls
{
	public enum EHistogramBorder
	{
		NoBorder = 0
	}

	/// <summary>
	/// Draws a histogram as vertical bars scaled to the control. Values is the histogram drawn
	/// filled; ImageValues, when given, is a second histogram (for example of the source image)
	/// drawn as an outline behind it. Only the first ValuesLimit bins are drawn, and the tallest
	/// drawn bin reaches the top of the control.
	/// </summary>
	public class HistogramControl : Control
	{
		private int[] values;
		private int[] imageValues;
		private int valuesLimit = 256;
		private Size imageSize = Size.Empty;
		private EHistogramBorder border = EHistogramBorder.NoBorder;
		private Color borderColor = Color.Black;

		public HistogramControl()
		{
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.ResizeRedraw, true);
			SetStyle(ControlStyles.Selectable, false);
		}

		/// <summary>
		/// Any value other than NoBorder draws a 1 px frame in BorderColor.
		/// </summary>
		public EHistogramBorder Border
		{
			get { return border; }
			set { border = value; Invalidate(); }
		}

		public Color BorderColor
		{
			get { return borderColor; }
			set { borderColor = value; Invalidate(); }
		}

		/// <summary>
		/// Pixel size of the image the histogram was counted from; Size(0, 0) when unknown.
		/// </summary>
		public Size ImageSize
		{
			get { return imageSize; }
			set { imageSize = value; }
		}

		/// <summary>
		/// Number of bins drawn, from bin 0.
		/// </summary>
		public int ValuesLimit
		{
			get { return valuesLimit; }
			set { valuesLimit = value; Invalidate(); }
		}

		/// <summary>
		/// Bin counts of the image histogram drawn as an outline; null for none.
		/// </summary>
		public int[] ImageValues
		{
			get { return imageValues; }
			set { imageValues = value; Invalidate(); }
		}

		/// <summary>
		/// Bin counts of the histogram drawn filled; null for none.
		/// </summary>
		public int[] Values
		{
			get { return values; }
			set { values = value; Invalidate(); }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			Rectangle area = ClientRectangle;
			if (border != EHistogramBorder.NoBorder)
				area.Inflate(-1, -1);

			int bins = Math.Max(BinCount(values), BinCount(imageValues));
			if (bins > 0 && area.Width > 0 && area.Height > 0)
			{
				int max = Math.Max(MaxCount(values), MaxCount(imageValues));
				if (max > 0)
				{
					if (BinCount(imageValues) > 0)
					{
						using (Pen outline = new Pen(Color.FromArgb(120, 120, 120)))
							e.Graphics.DrawLines(outline, BuildOutline(imageValues, bins, max, area));
					}
					if (BinCount(values) > 0)
					{
						using (Brush fill = new SolidBrush(Color.FromArgb(64, 64, 64)))
							e.Graphics.FillPolygon(fill, BuildOutline(values, bins, max, area));
					}
				}
			}

			if (border != EHistogramBorder.NoBorder)
			{
				using (Pen pen = new Pen(borderColor))
					e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
			}
		}

		private int BinCount(int[] counts)
		{
			return counts == null ? 0 : Math.Min(counts.Length, Math.Max(valuesLimit, 0));
		}

		private int MaxCount(int[] counts)
		{
			int max = 0;
			for (int i = 0; i < BinCount(counts); i++)
				max = Math.Max(max, counts[i]);
			return max;
		}

		/// <summary>
		/// The histogram's shape closed along the bottom edge: bin i spans its share of the width
		/// and rises in proportion to count / max.
		/// </summary>
		private static Point[] BuildOutline(int[] counts, int bins, int max, Rectangle area)
		{
			int drawn = Math.Min(bins, counts.Length);
			Point[] points = new Point[drawn * 2 + 2];
			int bottom = area.Bottom - 1;
			points[0] = new Point(area.Left, bottom);
			for (int i = 0; i < drawn; i++)
			{
				int x0 = area.Left + (int)((long)i * area.Width / bins);
				int x1 = area.Left + (int)((long)(i + 1) * area.Width / bins);
				int y = bottom - (int)((long)Math.Max(counts[i], 0) * (area.Height - 1) / max);
				points[i * 2 + 1] = new Point(x0, y);
				points[i * 2 + 2] = new Point(x1, y);
			}
			points[points.Length - 1] = new Point(points[points.Length - 2].X, bottom);
			return points;
		}
	}
}
