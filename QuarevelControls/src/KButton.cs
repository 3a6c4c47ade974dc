/********************************************************
 * KButton.cs
 * 
 * The KButton class, that derives from System.Windows.Forms.Button,
 * adding the ability to display an image.
 *******/
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using GarroLio;
using Quarevel.Controls.Utils;

namespace Quarevel.Controls
{
	/// <summary>
	/// A Button painted entirely from bitmaps chosen by ControlType. Text buttons join a strip of
	/// state images to the current size, cache the result and draw their text over it. Image-button
	/// types draw a glyph, on a round background for undo and redo. The images are loaded on the
	/// first paint by SliceImages. The button can also act as a toggle, or as one push button in a
	/// group of siblings where only one is selected.
	/// </summary>
	public class KButton : Button
	{
		#region Private fields

		// The master list of all images, that contains all images from all other lists.

		// The individual lists of images to use for each state of the button.
		private Bitmap[] images;
		private Bitmap[] imagesSunken;
		private Bitmap[] imagesActive;
		private Bitmap[] imagesDisabled;
		private Bitmap[] imagesPushed;
		private Bitmap[] imagesUnPushed;
		/// <summary>
		/// These are the four state rows cut from the strip; images, imagesSunken, imagesActive and
		/// imagesDisabled point at rows 0 to 3. The array stays null until the first paint, which
		/// is how OnPaint knows it must call SliceImages.
		/// </summary>
		private Bitmap[][] allImages;

		// The Round background button images
		private Bitmap imgRound;
		private Bitmap imgRoundSunken;
		private Bitmap imgRoundActive;
		private Bitmap imgRoundDisabled;

		// The button glyph images
		private Bitmap imgGlyph;
		private Bitmap imgGlyphSunken;
		private Bitmap imgGlyphActive;
		private Bitmap imgGlyphDisabled;

		/// <summary>
		/// mouseIsDown and mouseIsOver together make up IsSunken. Every mouse event updates one of
		/// them and repaints.
		/// </summary>
		private bool mouseIsDown;
		private bool mouseIsOver;
		private bool isMousePressed;

		/// <summary>
		/// The size of the first normal slice. It is used as the border on each side when sizing
		/// and placing the text, and stays zero until SliceImages runs.
		/// </summary>
		private int cWidth;
		private int cHeight;

		/// <summary>
		/// Measured on every paint. SetText relies on the value from the paint that its first
		/// Refresh triggers.
		/// </summary>
		private Size textSize;
		private bool autoSize;
		private bool isExpanded;

		private bool isPushButton;
		private bool isToggleButton; 
		private string pushButtonFace;
		private bool selectePushButton;

		private GarroLio.ECustomControlType ctrlType;

		private Bitmap icon;
		/// <summary>
		/// Cache for text buttons. bmp holds the composed face and is rebuilt only when the joined
		/// background bitmap or the text changes, or when redrawingNeeded has been set by a font or
		/// color change.
		/// </summary>
		protected bool isToggled;
		protected string prevText;
		protected Bitmap prevBmp;
		protected Bitmap bmp;
		protected bool redrawingNeeded;

		//custom button events
		public delegate void ButtonPushedHandler(object sender);	

		#endregion

		#region public fields

		/// <summary>
		/// Uses its own flag rather than the base AutoSize. When it is set, OnPaint resizes the
		/// button to fit its measured text and icon.
		/// </summary>
		public bool AutoSize
		{
			set { autoSize = value; }
			get { return autoSize; }
		}

		public bool IsExpanded
		{
			get { return isExpanded; }
			set 
			{ 
				isExpanded = value; 
				// Repaints so a disclosure button swaps between its collapsed and expanded arrow.
				ThreadSafeAccess.InvokeRefresh(this);
			}
		}

		public bool IsPushButton
		{
			get 
			{ return isPushButton; }
			set 
			{ isPushButton = value; }
		}

		public bool IsToggleButton
		{
			get { return isToggleButton; }
			set { isToggleButton = value; }
		}

		public bool IsFlatButton { get; set; }

		public String PushButtonFace
		{
			get { return this.pushButtonFace; }
			set { this.pushButtonFace = value; }
		}
		public bool IsSelectePushButton
		{
			get 
			{ return this.selectePushButton; }
			// Any assignment selects this button, whatever the value. It clears the selection on
			// each sibling KButton that is a push button, repaints them, and then raises
			// ButtonPushed.
			set 
			{ 
				if(Parent != null) 
				{
					foreach(Control cb in Parent.Controls)
					{
						KButton kb = cb as KButton;
						if( kb != null && kb != this && kb.IsPushButton)
						{
							kb.selectePushButton = false;
							kb.Refresh();

						}
					}
				}
				this.selectePushButton= true; 
				this.Refresh();

				if (this.ButtonPushed != null)
					ButtonPushed(this);
			}
		}

		public GarroLio.ECustomControlType ControlType
		{
			get { return this.ctrlType;}
			set 
			{
				this.ctrlType = value;
			}
		}


		#endregion

		#region properties

		/// <summary>
		/// Buttons of these types skip the text drawing and are painted by BuildImageButton.
		/// </summary>
		private bool IsImageButton
		{
			get { return this.ControlType == ECustomControlType.eZoomIn ||
						 this.ControlType == ECustomControlType.eZoomOut ||
						 this.ControlType == ECustomControlType.eUndo ||
						 this.ControlType == ECustomControlType.eRedo ||
						 this.ControlType == ECustomControlType.eCloseButtonGlyph ||
						 this.ControlType == ECustomControlType.eMaximizeButtonGlyph ||
						 this.ControlType == ECustomControlType.eMinimizeButtonGlyph;
			}
		}

		/// <summary>
		/// Only undo and redo get a round background. The other image buttons draw the glyph alone,
		/// at the glyph's own size.
		/// </summary>
		private bool IsRoundedButton
		{
			get { return this.ControlType == ECustomControlType.eUndo ||
						 this.ControlType == ECustomControlType.eRedo;
			}
		}

		/// <summary>
		/// The button looks sunken only while it is pressed and the pointer is still over it, so
		/// dragging off the button restores the normal look.
		/// </summary>
		private bool IsSunken
		{
			get { return this.mouseIsDown && this.mouseIsOver; }
		}

		#endregion

		#region Constructors

		public KButton() : base()
		{
			System.Resources.ResourceManager resourceMan = new ResourceManager("QuarevelControls.ControlImages", this.GetType().Assembly);

			// Set styles to remove all conventional button appearance
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			// Double buffering plus painting only in WM_PAINT lets OnPaint draw the whole face
			// without flicker. ResizeRedraw repaints whenever the size changes, including when
			// OnPaint itself resizes the button.
			SetStyle(ControlStyles.DoubleBuffer, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			ResizeRedraw = true;
		}

		public KButton(GarroLio.ECustomControlType ctrlType)
			:this()
		{
			this.ControlType = ctrlType;
		}

		#endregion

		#region misc

		/// <summary>
		/// Picks a strip name by ctrlType, falling back to ButtonsWorkflow for types not listed,
		/// and cuts it into state images. Disclosure buttons also load two arrow glyphs and cut
		/// with a 4-pixel margin instead of 8. Image buttons load glyph rows 0 to 3 (normal,
		/// sunken, active, disabled) and, when rounded, the matching round backgrounds.
		/// </summary>
		private void SliceImages()
		{
			int offsetCutFromMargins = 8;

			string str = "ButtonsWorkflow";
			if (this.ctrlType == ECustomControlType.eWorkflow)
				str = "ButtonsWorkflow";
			if (this.ctrlType == ECustomControlType.eWorkflowNoHilight)
				str = "ButtonsWorkflowNoHighlight";
			if (this.ctrlType == ECustomControlType.eTutorial)
				str = "ButtonsTutorial";

			//disclosure
			if (this.ctrlType == ECustomControlType.eDisclosure)
			{
				str = "ButtonsDisclosure";
				this.imgGlyph = Quarevel.Controls.ControlImages.GetImage("DisclosureArrow");
				this.imgGlyphSunken = Quarevel.Controls.ControlImages.GetImage("DisclosureArrowExpanded");
				offsetCutFromMargins = 4;
			}

			//push button
			if (this.ctrlType == ECustomControlType.ePushButton)
				str = "ButtonsProcess";
			if (this.ctrlType == ECustomControlType.ePushButtonApply)
				str = "ButtonsProcessApply";
			if (this.ctrlType == ECustomControlType.ePushButtonDark)
				str = "ButtonsProcessDark";

			string imgName;
			if (IsImageButton)
			{
				if (this.IsRoundedButton)
				{
					this.imgRound = ControlImages.GetImage("ButtonsRound", true, 0);
					this.imgRoundSunken = ControlImages.GetImage("ButtonsRound", true, 1);
					this.imgRoundActive = ControlImages.GetImage("ButtonsRound", true, 2);
					this.imgRoundDisabled = ControlImages.GetImage("ButtonsRound", true, 3);
				}

				imgName = this.ctrlType == ECustomControlType.eUndo ? "ButtonsUndoGlyph" :
					this.ctrlType == ECustomControlType.eZoomIn ? "ButtonsZoomInGlyph" :
					this.ctrlType == ECustomControlType.eZoomOut ? "ButtonsZoomOutGlyph" :
					this.ctrlType == ECustomControlType.eRedo ? "ButtonsRedoGlyph" :
					this.ctrlType == ECustomControlType.eCloseButtonGlyph ? "Windowframe_Close_buttons" :
					this.ctrlType == ECustomControlType.eMinimizeButtonGlyph ? "Windowframe_Min_buttons" :
					"Windowframe_Max_buttons";

				this.imgGlyph = ControlImages.GetImage(imgName, true, 0);
				this.imgGlyphSunken = ControlImages.GetImage(imgName, true, 1);
				this.imgGlyphActive = ControlImages.GetImage(imgName, true, 2);
				this.imgGlyphDisabled = ControlImages.GetImage(imgName, true, 3);

			}

			//get multiple images for all states
			Bitmap bmp = ControlImages.GetImage(str);
			this.allImages = new Bitmap[4][];
			// The strip is cut into four state rows. Each row uses a square cell whose side equals
			// the strip width, so a 24-pixel-wide strip gives 24x24 cells.
			for (int ct = 0; ct < 4; ct++)
				this.allImages[ct] = ControlImages.SliceImage(bmp, ct, new Size(bmp.Width, bmp.Width), offsetCutFromMargins);

			this.images = this.allImages[0];
			this.imagesSunken = this.allImages[1];
			this.imagesActive = this.allImages[2];
			this.imagesDisabled = this.allImages[3];

			//push button
			Bitmap bmpPush = ControlImages.GetImage(this.pushButtonFace == null?"ButtonPush3": this.pushButtonFace);
			this.imagesUnPushed = ControlImages.SliceImage(bmpPush, 0, new Size(bmpPush.Width,bmpPush.Height/2), offsetCutFromMargins);
			this.imagesPushed = ControlImages.SliceImage(bmpPush, 1, new Size(bmpPush.Width,bmpPush.Height/2), offsetCutFromMargins);


			//get the button end/border sizes:
			this.cWidth = images[0].Width;
			this.cHeight = images[0].Height;
		}

		/// <summary>
		/// The first Refresh repaints so that OnPaint measures the new text and loads the slices.
		/// The size is then the text width + 10 + 2 × cWidth by the text height + 2 × cHeight. For
		/// text of 60x15 with 8x8 slices this gives 86x31. The second Refresh draws at the new
		/// size.
		/// </summary>
		public void SetText(string txt)
		{
			this.Text = txt;
			this.Refresh();
			this.Size = new Size(this.textSize.Width + 10 + this.cWidth * 2,
				this.cHeight * 2 + this.textSize.Height); 

			this.Refresh();
		}

		private void InitializeComponent()
		{
			this.Font = new Font("Tahoma", 12, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
		}

		private System.Drawing.Image GetCurrentIconImage()
		{
			if (this.Image != null || 
				(this.ImageList != null && 
				this.ImageList.Images != null && 
				this.ImageList.Images.Count > 0))
			{
				if (this.Image != null)
					return this.Image;
				else
					return this.ImageList.Images[this.ImageIndex];
			}
			else
				return null;
		}

		Font curFont = new Font("Tahoma", 12, FontStyle.Bold, GraphicsUnit.Pixel, (byte)0);
		#endregion

		#region events

		public event ButtonPushedHandler ButtonPushed;
		public Bitmap Icon
		{
			set { this.icon = value; }
			get{ return this.icon; }
		}
		protected override void OnClick(EventArgs e)
		{
			// A toggle flips before base.OnClick, so Click handlers see the new state. A push
			// button is selected only after those handlers have run, and that selection then
			// raises ButtonPushed.
			if (this.IsToggleButton)
				this.IsToggled = !this.IsToggled;
			base.OnClick (e);
			
			if (this.IsPushButton)
				this.IsSelectePushButton = true;

		}
		public bool IsToggled
		{
			set 
			{ 
				this.isToggled = value;
				this.Refresh();
			}
			get { return this.isToggled; }
		}

		public override Color ForeColor
		{
			get { return base.ForeColor; }
			// Setting ForeColor or Font marks the cached face for rebuilding on the next paint,
			// since neither change alters the text or the background bitmap.
			set { base.ForeColor = value; redrawingNeeded = true; }
		}

		public override Font Font
		{
			set { base.Font = value; redrawingNeeded = true; }
			get { return base.Font; }
		}
		#endregion

		#region painting

		//paint the button:
		protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
		{
			this.InvokePaintBackground(this, e);
			if (this.allImages == null)
				SliceImages();

			Graphics g = e.Graphics;
			bool hasIcon = icon != null;

			// Get the correct set of images to use
			Bitmap[] imgs = images;
			if (this.IsSunken)
				imgs = imagesSunken;
			if (!Enabled)
				imgs = imagesDisabled;

			//push button
			if (this.isPushButton || this.IsToggleButton)
				imgs = IsSelectePushButton || this.IsToggled ? imagesPushed : imagesUnPushed;


			// Get the size of the text we'll be drawing and the center point of 
			// the button
			this.textSize = g.MeasureString(this.Text, Font).ToSize();

			//do the autosizing here
			if (this.autoSize)
			{
				// With an icon, the width grows by the icon width and the height becomes the
				// larger of icon height + 2 × cHeight and the text-based height. Setting Size here
				// causes another paint because of ResizeRedraw.
				Size s = new Size(this.textSize.Width + 10 + this.cWidth * 2,
					this.cHeight * 2 + this.textSize.Height); 

				//if there's an icon:
				if (hasIcon)
				{
					this.Size = new Size(s.Width + icon.Width, Math.Max(this.cHeight * 2 + this.icon.Height,s.Height ));
				}
				else
				{
					this.Size = s; 
				}

			}

			// Get an internal area for the text rectangle
			int textWidth = Math.Max(this.Width - (2 * this.cWidth),this.textSize.Width) ;

			int textHeight = this.Height - (2 * this.cHeight);


			if (IsImageButton)
			{
				// Image buttons are drawn straight to the screen without the cache. Clearing
				// prevBmp makes the cache check fail on any later text-style paint.
				BuildImageButton(g);
                this.prevBmp = null;
				return;
			}

			// Get the text brush we'll draw the text with
			Brush theBrush;
			// Disclosure and dark push buttons use ForeColor and the rest use the default brush.
			// When disabled, ePushButton uses DarkGray and every other type uses Gray.
			if (this.Enabled)
				theBrush = (this.ControlType == ECustomControlType.eDisclosure  || this.ControlType == GarroLio.ECustomControlType.ePushButtonDark) ?
					new SolidBrush(this.ForeColor) : ControlImages.DefaultFontBrush;
			else
				theBrush = this.ControlType == GarroLio.ECustomControlType.ePushButton? Brushes.DarkGray : Brushes.Gray;

			// For a disabled button on a parent whose back color is not fully opaque, the text is
			// drawn on the screen after the cached face instead of into it. This reads Parent, so
			// the button must be parented before it paints.
			bool shouldMakeParentPass = this.Parent.BackColor.A != 255 &&
				!this.Enabled ;

			Bitmap newBmp = ControlImages.BuildJoinedControl(imgs, this.Size, false);

           // prevBmp is compared by reference, so the face is rebuilt whenever BuildJoinedControl
           // returns a different object.
           if (newBmp != prevBmp || this.Text != this.prevText || this.redrawingNeeded)
			{
				if (bmp != null)
				{
					bmp.Dispose();
					bmp = null;

				}
				
				bmp = new Bitmap(Size.Width, Size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				
				Graphics bg = Graphics.FromImage(bmp);
				
				bg.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
				bg.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver; 
				
				// Cleared to the parent's back color, so transparent pixels of the state images
				// take on the parent color.
				bg.Clear(this.Parent.BackColor);
				
				if (!this.IsFlatButton)
					bg.DrawImage(newBmp, 0, 0);
				
				if (this.ControlType == ECustomControlType.eDisclosure)
				{
					Bitmap imgTriangle = new Bitmap(IsExpanded ? this.imgGlyphSunken : this.imgGlyph);
					// The arrow gets equal left and top margins of (Height − arrow height) / 2, so
					// a 24-pixel button with a 12-pixel arrow places it at (6,6). It is brightened
					// by 0.9 on dark parents, or by 0.3 for flat buttons on light ones.
					int topPos = (this.Height - imgTriangle.Height) / 2;
					if (ControlImages.IsDark(this))
						ControlImages.ChangeLightLevel(imgTriangle, 0.9f);
					else if (!ControlImages.IsDark(this) &&  IsFlatButton)
						ControlImages.ChangeLightLevel(imgTriangle, 0.3f);

					bg.DrawImage(imgTriangle, new Rectangle( topPos, topPos, imgTriangle.Width, imgTriangle.Height), 
						new Rectangle(new Point(0, 0), imgTriangle.Size), 
						GraphicsUnit.Pixel);
					imgTriangle.Dispose();
				}
				
				// Choose the contents of the button
				StringFormat drawFormat = new StringFormat();
                drawFormat.Alignment = StringAlignment.Center;
                drawFormat.LineAlignment = StringAlignment.Center;
				// The icon goes at the top-left of the inner area, moved 2 pixels when sunken. The
				// text is centred in the whole client area, moved 1 pixel when sunken.
				RectangleF btnRect = new RectangleF(this.cWidth, this.cHeight, textWidth, textHeight);
				if (this.IsSunken)
					btnRect.Offset(2, 2);
				if (hasIcon)
					bg.DrawImage(this.icon, btnRect.X , btnRect.Y);
				
				if (!shouldMakeParentPass)
				{
					btnRect = this.ClientRectangle;
					if (this.IsSunken )
						btnRect.Offset(1, 1);

					bg.DrawString(this.Text, Font, theBrush, btnRect, drawFormat);
					// Cleared only when the text went into the cache. In the pass-through case it
					// is cleared further down, after the text is drawn directly.
					this.redrawingNeeded = false;
				}
				
				this.prevBmp = newBmp;
				this.prevText = this.Text;
				bg.Dispose();
			}
			
			g.DrawImage(bmp, 0, 0);
			if (shouldMakeParentPass)
				{
				StringFormat drawFormat = new StringFormat();
				drawFormat.Alignment = StringAlignment.Center;
				drawFormat.LineAlignment = StringAlignment.Center;
				RectangleF btnRect = this.ClientRectangle;
				if (this.IsSunken )
					btnRect.Offset(1, 1);
				
				g.DrawString(this.Text, Font, theBrush, btnRect, drawFormat);
				this.redrawingNeeded = false;
			}

		}

		RectangleF CalculateTextCenterRectangle(Graphics g, RectangleF btnRect)
		{
			SizeF tsize = g.MeasureString(this.Text, this.Font, this.Width);
			return new RectangleF((btnRect.Width - tsize.Width) / 2, 
				(btnRect.Height - tsize.Height) / 2, 
				tsize.Width,
				tsize.Height);
		}

		/// <summary>
		/// State priority is disabled over sunken over focused over normal. The button takes the
		/// background's size, or the glyph's size when there is no background, so the glyph must
		/// not be null in that case. The glyph is centred on the background: a 32-pixel background
		/// with a 16-pixel glyph places it at (8,8).
		/// </summary>
		private void BuildImageButton(Graphics g)
		{
			Bitmap bg = imgRound;
			Bitmap glyph = imgGlyph;
			
			// Work out the correct images to use	
			if (this.Focused)
			{
				bg = imgRoundActive;
				glyph = imgGlyphActive;
			}
			
			if (this.IsSunken)
			{
				bg = imgRoundSunken;
				glyph = imgGlyphSunken;
			}
			if (!Enabled)
			{
				bg = imgRoundDisabled;
				glyph = imgGlyphDisabled;
			}


			// Work out the new size of the button based on the image to be used as
			// the backgorund field
			this.Size = bg != null? bg.Size : glyph.Size;
            Point glyphLoc = bg != null? new Point((bg.Width - glyph.Width) / 2, (bg.Height - glyph.Height) / 2) : new Point(0,0);


			// Draw the images onto the button (round bg and circular glyph)
			if (bg != null)
				g.DrawImage(bg, new Rectangle(new Point(0, 0), bg.Size));

			if (glyph != null)
				g.DrawImage(glyph, new Rectangle(glyphLoc, glyph.Size));

		}

		#endregion

		#region events

		protected override void OnEnabledChanged (EventArgs e)
		{
			base.OnEnabledChanged (e);
			// Repaints so that the disabled images and brush take effect.
			this.Refresh();
		}

		protected override void OnMouseDown (MouseEventArgs e)
		{
			base.OnMouseDown (e);
			mouseIsDown = true;
			isMousePressed = true;
			this.Refresh();
		}

		protected override void OnMouseUp (MouseEventArgs e)
		{
			base.OnMouseUp (e);
			mouseIsDown = false;
			isMousePressed = false;
			this.Refresh();
		}

		protected override void OnMouseEnter (EventArgs e)
		{
			base.OnMouseEnter (e);
			mouseIsOver = true;
			this.Refresh();
		}

		protected override void OnMouseLeave (EventArgs e)
		{
			base.OnMouseLeave (e);
			mouseIsOver = false;
			this.Refresh();
		}
		#endregion

		#region disposing
		protected override void Dispose(bool disposing)
		{
			// The cached face is disposed after the base class. prevBmp is only dropped, not
			// disposed.
			base.Dispose(disposing);

			if (bmp != null) bmp.Dispose(); 
			bmp = null;

			prevBmp = null;
		}

		#endregion

	}
}
