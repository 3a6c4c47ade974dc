/*
 * Draws a radio button whose mark comes from bitmaps loaded once in the constructor. OnPaint lets
 * the base control paint first, then draws on top the bitmap that matches Checked and Enabled. The
 * bitmap is scaled into a square no larger than the system menu check size, placed at the left or
 * right edge according to CheckAlign.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Resources;
using System.Windows.Forms;
using System;

namespace Quarevel.Controls
{
	public class KRadioButton : RadioButton
	{
		private Bitmap imgOff;
		private Bitmap imgOn;
		private Bitmap imgFocus;
		private Bitmap imgDisabledOff;
		private Bitmap imgDisabledOn;

		public KRadioButton()
		{
			ResourceManager resources = new ResourceManager("QuarevelControls.ControlImages", GetType().Assembly);

			imgOff = ControlImages.GetImage("RadioButtons", true, 0);
			imgOn = ControlImages.GetImage("RadioButtons", true, 3);
			imgFocus = ControlImages.GetImage("RadioButtons", true, 1);
			imgDisabledOff = ControlImages.GetImage("RadioButtons", true, 2);
			imgDisabledOn = ControlImages.GetImage("RadioButtons", true, 5);

			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			BackColor = Color.Transparent;
			Font = new Font("Tahoma", 9, GraphicsUnit.Point);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;

			// Checked and enabled picks imgOn, checked and disabled imgDisabledOn, unchecked and
			// enabled imgOff, and unchecked and disabled imgDisabledOff.
			Bitmap imgCheck = Checked ? (Enabled ? imgOn : imgDisabledOn) : (Enabled ? imgOff : imgDisabledOff);

			int imgW = imgCheck.Width;
			int imgH = imgCheck.Height;
			Rectangle imgRect = new Rectangle(0, 0, imgW, imgH);

			Rectangle drawRect = this.ClientRectangle;
			// Example: a client height of 20 and minSide 13 give top (20-13)/2 = 3 and bottom
			// (20+13)/2 = 16, so the mark is 13 pixels tall and vertically centred.
			int minSide = Math.Min(SystemInformation.MenuCheckSize.Width, imgW);
			// Only MiddleLeft puts the mark at x 0; every other CheckAlign value puts it against
			// the right edge.
			if (this.CheckAlign == ContentAlignment.MiddleLeft)
				drawRect = Rectangle.FromLTRB(0, (drawRect.Height - minSide) / 2, minSide, (drawRect.Height + minSide) / 2);
			else
				drawRect = Rectangle.FromLTRB(drawRect.Right - minSide - 1, (drawRect.Height - minSide) / 2, drawRect.Right, (drawRect.Height + minSide) / 2);

			g.DrawImage(imgCheck, drawRect, imgRect, GraphicsUnit.Pixel);
		}
	}
}
