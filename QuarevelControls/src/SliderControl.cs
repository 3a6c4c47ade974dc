using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;

using GarroLio;

namespace Quarevel.Controls
{
	/// <summary>
	/// Custom drawn slider control.
	/// </summary>
	public class SliderControl : System.Windows.Forms.Control
	{

		/// <summary>
		/// Event Handler Delegate
		/// </summary>
		public delegate void SliderValueHandler( object obj, SliderArgs args );

		/// <summary>
		/// Event raised once the cursor has been dropped
		/// </summary>
		public event SliderValueHandler SliderValueChanged;

		/// <summary>
		/// Event raised as the cursor is being dragged
		/// </summary>
		public event SliderValueHandler SliderValueChanging;

		/// <summary>
		/// The current value of the slider
		/// </summary>
		[Category("Behavior"),]
		public float CurrentValue
		{
			get { return curValue; }
			set { curValue = value; } 
		}


		/// <summary>
		/// The minimum value of the slider
		/// </summary>
		[Category("Behavior")]
		public float MinValue
		{
			get { return minValue; }
			set { minValue = value; } 
		}


		/// <summary>
		/// The maximum value of the slider
		/// </summary>
		[Category("Behavior")]
		public float MaxValue
		{
			get { return this.maxValue; }
			set { this.maxValue = value; }
		}


		/// <summary>
		/// The increment val of the clicking arrows
		/// </summary>
		[Category("Behavior")]
		public float SmallValue
		{
			get { return this.smallValue; }
			set { this.smallValue = value; }
		}


		/// <summary>
		/// The big increment value of the clicking the trail
		/// </summary>
		[Category("Behavior")]
		public float BigValue
		{
			get { return this.bigValue; }
			set { this.bigValue = value;}
		}


		/// <summary>
		/// Flag to indicate whether or not to show the tick labels
		/// </summary>
		[Category("Appearance")]
		public bool ShowScale
		{
			get { return this.showScale; }
			set { this.showScale = value; }
		}


		/// <summary>
		/// Enum used to keep track of what region was clicked on
		/// </summary>
		private enum EClickRegion
		{
			None,
			LeftSlider,
			RightSlider,
			Cursor,
			LeftTrail,
			RightTrail,
		}



		/// <summary>
		/// CursorWidth is subtracted from the control width to get trailWidth, the number of pixels
		/// the cursor can travel.
		/// </summary>
		private const int CursorWidth = 18;		// width of the cursor area
		private const int TrailDeltaHeight = 3;	// indicates the difference in the height of the track and the ends
		private const int TrailDeltaWidth  = 4;	// indicates the difference in the width of the track and the ends

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container	components;

		private float maxValue = 1.0f;
		private float minValue;
		private float smallValue = 0.01f;
		private float bigValue = 0.1f;
		private float curValue = 0.4f;

		private Bitmap  imageLeft;			// left most portion of the slider control
		private Bitmap  imageRight;			// right most portion of the slider control

		private Bitmap  imageCursor;

		private Rectangle rectLeft;	
		private Rectangle rectRight;	
		private Rectangle rectCursor;

		private EClickRegion clickRegion = EClickRegion.None;


		private bool showScale = false;

		private bool inDragMode;

		private int  trailWidth;
		private int  valueRange;	
		private int cursorPosition = 0;
		private float cursorPixInc;
		private bool inKeyPress;
		private float keyPressValue;


		/// <summary>
		/// default ctor
		/// </summary>
		public SliderControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			SetStyle(ControlStyles.SupportsTransparentBackColor,true);
			SetStyle(ControlStyles.DoubleBuffer,true);

			this.BackColor = Color.Transparent;

			int height = 0;

			ResourceManager resourceManager = new ResourceManager("QuarevelControls.ControlImages", this.GetType().Assembly);
			
			this.imageLeft  = (Bitmap)resourceManager.GetObject("SliderLeft");
			height  = this.imageLeft.Height  > height ? this.imageLeft.Height : height;

			this.imageRight = (Bitmap)resourceManager.GetObject("SliderRight");
			height = this.imageRight.Height > height ? this.imageRight.Height : height;

			this.imageCursor = ControlImages.GetImage("SliderCursor", true);
			height = this.imageCursor.Height > height ? this.imageCursor.Height : height;

			// Size is set before rectRight and trailWidth, which read Size.Width. The extra 5
			// pixels of height leave room below the tallest image.
			this.Size = new Size(200, height);

			this.Height = height + 5;

			this.rectLeft   = new Rectangle(new Point(0, 0), this.imageLeft.Size);
			// rectRight and trailWidth are set from the 200-pixel width here and are
			// recomputed in OnResize when the control is resized.
			this.rectRight  = new Rectangle(new Point(Size.Width - this.imageRight.Width , 0), this.imageRight.Size);
			this.trailWidth = this.Size.Width - SliderControl.CursorWidth;
		}


		/// <summary>
		/// Call this after MinValue, MaxValue and SmallValue are set. Until then valueRange and
		/// cursorPixInc are zero, so the cursor is drawn at x = -1. Example: width 200, range 0 to
		/// 1 and step 0.01 give valueRange 100 and cursorPixInc 1.82.
		/// </summary>
		public void InitSlider()
		{
			this.valueRange = (int) ((this.maxValue - this.minValue) / this.smallValue);
			this.cursorPixInc = (float)this.trailWidth / (float)this.valueRange;
			CalcCursorRectangle();
		}


		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			if (this.imageRight == null)
				return;
			this.rectRight  = new Rectangle(new Point(Size.Width - this.imageRight.Width , 0), this.imageRight.Size);
			this.trailWidth = this.Size.Width - SliderControl.CursorWidth;
			if (this.valueRange != 0)
				this.cursorPixInc = (float)this.trailWidth / (float)this.valueRange;
		}
		

		private void CalcCursorRectangle()
		{
			// cursorPixInc * valueRange is about trailWidth, which scales the value offset, taken as a
			// fraction of the range, to pixels. With the numbers above, 0.4 gives (int)72.8 - 1 = 71.
			this.cursorPosition = (int)((this.curValue - this.minValue) / (this.maxValue - this.minValue) * this.cursorPixInc * this.valueRange) - 1; 
			this.rectCursor = new Rectangle(new Point(this.cursorPosition, this.Size.Height - this.imageCursor.Height), this.imageCursor.Size);
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// This is the area between the left end image and the cursor. When the cursor overlaps the
		/// end image the width is negative and Contains returns false.
		/// </summary>
		private bool isLeftTrail(int x, int y)
		{
			Point pt = new Point(this.rectLeft.X + this.rectLeft.Width, this.rectLeft.Y);
			Size size = new Size(this.rectCursor.X - pt.X, this.rectCursor.Height);		
			Rectangle rect = new Rectangle(pt, size);
			return rect.Contains(x, y);
		}

		private bool isRightTrail(int x, int y)
		{
			Point pt = new Point(this.rectCursor.X + this.rectCursor.Width, this.rectCursor.Y);
			Size size = new Size(this.rectRight.X - pt.X, this.rectCursor.Height);		
			Rectangle rect = new Rectangle(pt, size);
			return rect.Contains(x, y);
		}

		/// <summary>
		/// The cursor is tested first, so it wins where it overlaps an end image.
		/// </summary>
		private EClickRegion DetermineRegion(int x, int y)
		{
			if (this.rectCursor.Contains(x, y))
				return EClickRegion.Cursor;

			if (this.rectLeft.Contains(x, y))
				return EClickRegion.LeftSlider;

			if (this.rectRight.Contains(x, y))
				return EClickRegion.RightSlider;

			if (isLeftTrail(x, y))
				return EClickRegion.LeftTrail;

			if (isRightTrail(x, y))
				return EClickRegion.RightTrail;

			return EClickRegion.None;
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}
		#endregion

		private void RaiseValueChanged(float val)
		{
			if (this.SliderValueChanged != null)
				this.SliderValueChanged(this, new SliderArgs(val));
		}

		private void RaiseValueChanged()
		{
			RaiseValueChanged(this.curValue);
		}



		private void RaiseValueChanging(float val)
		{
			if (this.SliderValueChanging != null)
				this.SliderValueChanging(this, new SliderArgs(val));
		}

		private void RaiseValueChanging()
		{
			RaiseValueChanging(this.curValue);
		}
		

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);

			if (!this.Focused)
				this.Focus();

			this.clickRegion = this.DetermineRegion(e.X, e.Y);
			
			if (this.clickRegion == EClickRegion.Cursor)
			{
				this.inDragMode = true;
			}
		}

		
		/// <summary>
		/// A step is applied only when press and release land in the same region. The end images
		/// step by SmallValue and the trail steps by BigValue. Each result is clamped to
		/// MinValue..MaxValue, and SliderValueChanged is raised even if the value was already at
		/// the limit.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			try 
			{

				base.OnMouseUp(e);
				EClickRegion upRegion = this.DetermineRegion(e.X, e.Y);

				if (this.inDragMode)
					RaiseValueChanged();

				if (this.clickRegion == upRegion)
				{

					if (this.clickRegion == EClickRegion.LeftSlider)
					{
						float newVal = this.curValue - this.smallValue;
						if (newVal > this.minValue)
							this.curValue = newVal;
						else
							this.curValue = this.minValue;

						Invalidate();
						RaiseValueChanged();
					}

					if (this.clickRegion == EClickRegion.RightSlider)
					{
						float newVal = this.curValue + this.smallValue;
						if (newVal < this.maxValue)
							this.curValue = newVal;
						else
							this.curValue = this.maxValue;

						Invalidate();
						RaiseValueChanged();
					}

					if (this.clickRegion == EClickRegion.LeftTrail)
					{
						float newVal = this.curValue - this.bigValue;
						if (newVal > this.minValue)
							this.curValue = newVal;
						else
							this.curValue = this.minValue;

						Invalidate();
						RaiseValueChanged();
					}

					if (this.clickRegion == EClickRegion.RightTrail)
					{
						float newVal = this.curValue + this.bigValue;
						if (newVal < this.maxValue)
							this.curValue = newVal;
						else
							this.curValue = this.maxValue;

						Invalidate();
						RaiseValueChanged();
					}
				}
			}
			finally
			{
				// Drag state is cleared here even when a SliderValueChanged handler throws.
				this.clickRegion = EClickRegion.None;
				this.inDragMode = false;
			}
		}



		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			if (this.inDragMode)
			{
				// Offsets the pointer so the centre of the cursor follows it, then clamps it to
				// 0..trailWidth. The value becomes the fraction of the trail covered, scaled to MinValue..MaxValue.
				int mouseLoc = e.X - this.imageLeft.Size.Width - this.imageCursor.Size.Width/2 + 1;
				if (mouseLoc < 0)
					mouseLoc = 0;

				if (mouseLoc > this.trailWidth) 
					mouseLoc = this.trailWidth;

				this.curValue = this.minValue + (float)mouseLoc/(float)this.trailWidth * (this.maxValue - this.minValue);
				Invalidate();

				// Only SliderValueChanging is raised while dragging.
				RaiseValueChanging();
			}
		}


		protected override bool IsInputKey(Keys keyData)
		{
			bool isInputKey = base.IsInputKey(keyData);

			// The base control treats arrow keys as navigation keys. Inverting its answer routes
			// them to OnKeyDown instead of moving focus.
			if ((keyData & ~Keys.Shift) == Keys.Right ||
				(keyData & ~Keys.Shift) == Keys.Left  ||
				keyData == Keys.Shift)
				return  !isInputKey;
			
			return isInputKey;
		}


		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			return base.ProcessCmdKey(ref msg, keyData);
		}


		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
				
			// Holding Shift switches the key step from SmallValue to BigValue.
			float increment = e.Shift ? this.bigValue : this.smallValue;

			if (e.KeyCode != Keys.ShiftKey)
			{				
				if(e.KeyCode == Keys.Right)
				{
					// Key auto-repeat sends several KeyDowns per press. Only the first one records
					// the starting value that OnKeyUp compares against.
					if (!this.inKeyPress)
					{
						this.keyPressValue = this.curValue;
					}

					float value = this.curValue + increment;
					// A step that would reach or pass MaxValue is dropped, so the value stays
					// where it was instead of clamping.
					if (value < this.maxValue)
						this.curValue = value;

					Refresh();
					RaiseValueChanging();
				}

				if(e.KeyCode == Keys.Left)
				{
					if (!this.inKeyPress)
					{
						this.keyPressValue = this.curValue;
					}

					float value = this.curValue - increment;
					// Likewise, a step that would reach or pass MinValue is dropped.
					if (value > this.minValue)
						this.curValue = value;

					Refresh();
					RaiseValueChanging();
				}
			}

			this.inKeyPress = true;

		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp (e);

			if(e.KeyCode == Keys.Right || e.KeyCode == Keys.Left)
			{
				// SliderValueChanged is raised once per press, and only when the value ends
				// different from where the press started.
				if (this.keyPressValue != curValue)
				{
					RaiseValueChanged();
				}
			}
			
			this.inKeyPress = false;
		}
		
		
		protected override void OnPaint(PaintEventArgs pe)
		{
			// The frame is composed in an off-screen bitmap and copied to the screen in one draw.
			Bitmap newImg = new Bitmap(Width, Height);
			Graphics gr = System.Drawing.Graphics.FromImage(newImg);			

			CalcCursorRectangle();

			
			// (+/-) v-center the bar image
			int barY = (this.imageLeft.Height - (this.imageLeft.Height % 2))/2;

			// The track is centred on the end images and widened by TrailDeltaWidth into each end.
			// For a 15-pixel image barY is 7 and the track is 3*2+1 = 7 pixels high.
			Rectangle rect = new Rectangle(this.imageLeft.Width - SliderControl.TrailDeltaWidth, barY - SliderControl.TrailDeltaHeight, 
				this.Size.Width - this.imageLeft.Width - this.imageRight.Width + SliderControl.TrailDeltaWidth * 2, 
				SliderControl.TrailDeltaHeight * 2 + this.imageLeft.Height % 2);
			
			Rectangle whiteBack = new Rectangle(rect.Location, rect.Size);
			whiteBack.Inflate(1, 1);
			Brush whiteBrush = Brushes.White; 
			
			gr.FillRectangle(whiteBrush,whiteBack);

			float ratio = (float)(this.curValue - this.minValue)/(this.maxValue - this.minValue);

			float startVal=51f,endVal=153f;

			// Both gradient ends brighten by up to 102 as ratio goes from 0 to 1. At 0.4 the start
			// is 91 and the end is 193.
			int endBorder	 = (int)(endVal+ratio*(102f));
			int startBorder = (int)(startVal+ratio*(102f));
			
			Color startBorderColor = Color.FromArgb(startBorder, startBorder, startBorder);
			Color endBorderColor = Color.FromArgb(endBorder, endBorder, endBorder);

			System.Drawing.Drawing2D.LinearGradientBrush linBrush = new System.Drawing.Drawing2D.LinearGradientBrush(rect, 
				startBorderColor, endBorderColor, System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
			
			gr.FillRectangle(linBrush, rect);

			gr.DrawImage(this.imageLeft, this.rectLeft);
			gr.DrawImage(this.imageRight, this.rectRight);

			#region draw cursor

			Bitmap cursor = new Bitmap(this.imageCursor);
		
			Color curCursorColor;

			byte brightness = (byte)(ratio*100);
		
			for (int i=0; i < cursor.Width; i++)
			{
				for (int j=0; j<cursor.Height; j++)
				{
					Color pixelColor =  cursor.GetPixel(i,j);
					if(pixelColor!=Color.White)
					{
						curCursorColor = Color.FromArgb(pixelColor.A,Math.Min(255,pixelColor.R + brightness),Math.Min(255,pixelColor.G + brightness),Math.Min(255,pixelColor.B + brightness));
					}
					else
						curCursorColor = pixelColor;
				
					cursor.SetPixel(i,j,curCursorColor);
				}
			}

			gr.DrawImage(this.imageCursor, this.rectCursor);
			#endregion

			pe.Graphics.DrawImage(newImg,0,0);
			gr.Dispose();
			newImg.Dispose();
			cursor.Dispose();
			base.OnPaint (pe);
		}

	}
}
