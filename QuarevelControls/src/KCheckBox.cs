/********************************************************
 * KCheckBox.cs
 * 
 * KCheckBox class implements the custom styling for this 
 * Control type. Uses custom drawn images for the checked
 * and unchecked states
 *******/
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Resources;

using GarroLio;

namespace Quarevel.Controls
{
	/// <summary>
	/// Draws its own check image and text in place of the system checkbox. The image is chosen by
	/// Checked, Enabled and CustomControlSize, and any size other than Small uses the full-size
	/// images.
	/// </summary>
	public class KCheckBox : CheckBox
	{

		#region Private fields

		// The two images we use as matte layers in this control
		private Bitmap imgOff;
		private Bitmap imgOn;

		// The two images we use as matte layers in this control, for small size
		private Bitmap imgOffSmall;
		private Bitmap imgOnSmall;

		// The four images we use for the disabled state
		private Bitmap imgOffDisabled;
		private Bitmap imgOnDisabled;

		private Bitmap imgOffSmallDisabled;
		private Bitmap imgOnSmallDisabled;
        #endregion

        #region public fields

        /// <summary>
		/// the custom control size, whichs affects vertical incr. positioning
		/// </summary>
		public ECustomControlSize CustomControlSize { get; set; }
		#endregion

		#region Properties

		private Bitmap ImageOn
		{
			get	{
				if (this.Enabled)
					return this.CustomControlSize != ECustomControlSize.Small ? imgOn : imgOnSmall;
				else
					return this.CustomControlSize != ECustomControlSize.Small ? imgOnDisabled : imgOnSmallDisabled;
			}
		}

		private Bitmap ImageOff
		{
		
			get{
			if (this.Enabled)
				return this.CustomControlSize != ECustomControlSize.Small ? imgOff : imgOffSmall;
			else
				return this.CustomControlSize != ECustomControlSize.Small ? imgOffDisabled : imgOffSmallDisabled;
			}
		}

		#endregion

		#region Constructors

		public KCheckBox()
		{
			System.Resources.ResourceManager resourceMan = new ResourceManager("QuarevelControls.ControlImages", this.GetType().Assembly);
			// Row indexes into the CheckBox and CheckBoxSmall strips: 0 unchecked, 3 checked, 2
			// unchecked and disabled, 5 checked and disabled.
			this.imgOff = ControlImages.GetImage("CheckBox", true, 0);
			this.imgOn = ControlImages.GetImage("CheckBox", true, 3);
			this.imgOffSmall = ControlImages.GetImage("CheckBoxSmall", true, 0);
			this.imgOnSmall = ControlImages.GetImage("CheckBoxSmall", true, 3);
			imgOffDisabled = ControlImages.GetImage("CheckBox", true, 2);
			imgOnDisabled = ControlImages.GetImage("CheckBox", true, 5);
			imgOffSmallDisabled = ControlImages.GetImage("CheckBoxSmall", true, 2);
			imgOnSmallDisabled = ControlImages.GetImage("CheckBoxSmall", true, 5);


			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            this.BackColor = Color.Transparent;
			this.Font = new Font("Tahoma", 9, GraphicsUnit.Point);

		}

		#endregion
		#region Private methods

        private Color GetFirstParentNonTransparentColor()
        {
            Control c = this;
            while (c != null && c.BackColor == Color.Transparent)
                c = c.Parent;

            if (c == null)
                return Control.DefaultBackColor;
            else
                return c.BackColor;
        }

        #endregion

		#region Public methods

		#endregion

		#region Paint

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			this.InvokePaintBackground(this, e);
			Bitmap checkImg = Checked ? ImageOn : ImageOff;
			Rectangle sr = new Rectangle(0, 0, checkImg.Width, checkImg.Height);
			Rectangle dr = this.ClientRectangle;

            // The check is drawn as a square whose side is the smaller of the system menu-check
            // width and the image width, centred vertically. With a client height of 20 and a side
            // of 13 it spans from 3 to 16. It sits at the left for MiddleLeft and otherwise
            // against the right edge with a 1-pixel gap.
            Size sizeChk = SystemInformation.MenuCheckSize;
			int imgW = Math.Min(sizeChk.Width, checkImg.Width);

			if (this.CheckAlign == ContentAlignment.MiddleLeft)
				dr = Rectangle.FromLTRB(0, (dr.Height - imgW) / 2, imgW, (dr.Height + imgW) / 2);
			else
			{
                dr = Rectangle.FromLTRB(dr.Right - imgW - 1 , (dr.Height - imgW) / 2, dr.Right, (dr.Height + imgW) / 2);
			}

			g.DrawImage(checkImg, dr, sr, GraphicsUnit.Pixel);

			// Now the text
			int txtStart = Math.Max(SystemInformation.MenuCheckSize.Width, checkImg.Width);

			Rectangle rt = this.ClientRectangle;
			rt.Offset(txtStart, 0);


			Brush textBrush = this.Enabled ? new SolidBrush(this.ForeColor) :
				SystemBrushes.GrayText;

			StringFormat drawFormat = new StringFormat();
			drawFormat.Alignment = StringAlignment.Near;
			drawFormat.LineAlignment = StringAlignment.Center;

			// Enabled text uses ForeColor. Disabled text is drawn through ControlPaint's disabled
			// style against BackColor.
			if (this.Enabled)
				g.DrawString(this.Text, this.Font, textBrush, rt, drawFormat);
			else
				ControlPaint.DrawStringDisabled(g, this.Text, this.Font, this.BackColor, rt, drawFormat);
		}
		#endregion
	}
}
