/*
 * A WinForms slider that draws a trail, optional tick marks, a cursor bitmap and an optional label
 * and value line. It turns mouse, wheel, arrow-key and touch-pan input into a float between
 * MinValue and MaxValue, in steps of SmallValue. Input handlers write curValue directly and raise
 * SliderValueChanging while movement goes on. They raise SliderValueChanged once it ends: on mouse
 * up, key up, the wheel timer, a finished gesture, SetValue or a double-click reset. Every paint
 * rebuilds the slider bitmap through GetSliderImage, which calls InitSlider first, so the step
 * count, pixel scale and cursor rectangle follow size and range changes. Hit tests use the
 * rectangles from the last paint. Holding Control over the slider focuses it without a click, and
 * releasing Control clears the form's active control.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;


using System.ComponentModel;


using GarroLio;
using Quarevel.Utils;
using Quarevel.Controls.Win32;

namespace Quarevel.Controls
{
	/// <summary>
	/// Both slider events also raise PropertyChanged for CurrentValue, which is the only property
	/// this class reports through INotifyPropertyChanged.
	/// </summary>
	public class KSlider : Control, INotifyPropertyChanged
	{
		#region Constants and Fields
		
		/// <summary>
		/// Sees each window message before the base control does and raises TouchPan, which
		/// TouchPanned handles; the base WndProc is passed in as its fallback.
		/// </summary>
		private TouchSupport touchSupport;
		private System.ComponentModel.Container components;
		
		/// <summary>
		/// OnEnter builds textFont from the Selected constants and OnLeave from the plain ones;
		/// both sets hold equal values, so a focus change swaps in an equal font.
		/// </summary>
		private const string TextFontType = "Tahoma";
		private const GraphicsUnit TextFontUnit = GraphicsUnit.Point;
		private const FontStyle TextFontWeigth = FontStyle.Regular;
		private const float TextFontSize = 8.6f;
		private const FontStyle TextFontWeigthSelected = FontStyle.Regular;
		private const float TextFontSizeSelected = 8.6f;

		private const int SliderOffsetHeight = 2;

		/// <summary>
		/// Width of the normal cursor bitmaps; trailWidth is the control width minus this, 187 px
		/// for the default 200 px control.
		/// </summary>
		private const int CursorWidth = 13;

		/// <summary>
		/// GetSliderImage places the trail 6 px from the left and 4 px above the vertical middle of
		/// the 17 px slider bitmap.
		/// </summary>
		private const int TrailDeltaHeight = 4;
		private const int TrailDeltaWidth = 6;

		/// <summary>
		/// Turns a value into its display text; DrawText, EditValue and IsTextValue call it with no
		/// null check.
		/// </summary>
		public delegate string SliderLabelFunction( float sliderValue );
		public delegate float SliderInvertFunction( float sliderValue );

		/// <summary>
		/// Result of DetermineRegion; a click only acts when press and release fall in the same
		/// region.
		/// </summary>
		enum EClickRegion
		{
			None,
			LeftSlider,
			RightSlider,
			Cursor,
			LeftTrail,
			RightTrail,
			TextVal,
			TextLabel
		}

		/// <summary>
		/// This clue indicated the size of the slider.
		/// </summary>
		public enum ESliderSize
		{	
			Small,
			Normal
		};

		/// <summary>
		/// Signature shared by SliderValueChanged and SliderValueChanging.
		/// </summary>
		public delegate void SliderValueHandler(object obj,SliderArgs args);

#pragma warning disable 67
        /// <summary>
        /// The constructor subscribes ValueChange to this event and to SliderValueChanging, so
        /// every raise also repaints the control.
        /// </summary>
        public event SliderValueHandler SliderValueChanged;
#pragma warning restore 67
		public event SliderValueHandler SliderValueChanging;


		private bool realTimeSlider = false;
		/// <summary>
		/// Exposed as DisableForSmoothing; while true, DrawText keeps the label in ForeColor even
		/// when the control is disabled.
		/// </summary>
		private bool enableSmooth = true;
		public bool RealTime
		{
			get {
				return realTimeSlider;
			}
			set {
				realTimeSlider = value;
			}
		}
		public bool DisableForSmoothing {
			get {
				return enableSmooth;
			}
			set {
				enableSmooth = value;
			}
		}

		/// <summary>
		/// Maps to isSmall, which picks the smaller cursor, trail and tick bitmaps at paint time.
		/// </summary>
		public ESliderSize SliderSize
		{
			get
			{
				if( !isSmall )
					return ESliderSize.Normal;
				else
					return ESliderSize.Small;
			}
			set
			{
				isSmall = value == ESliderSize.Small;
			}
		}

		[ System.ComponentModel.Category("Behavior") ]
		public float CurrentValue
		{
			get
			{ 
				return curValue;
			}

			// Out-of-range values are ignored without error, but the control still repaints; no
			// slider event is raised here, unlike SetValue.
			set
			{
				if( value >= minValue && value <= maxValue )
					curValue = value;
				Refresh();
			}
		}

		[ System.ComponentModel.Category("Behavior") ]
		public float DefaultValue
		{
			get
			{ 
				return defValue;
			}
			// Checked against the limits in effect at set time, so set MinValue and MaxValue
			// first; until set, defValue is 0.
			set
			{
                if (value >= minValue && value <= maxValue)
                    defValue = value;
			}
		}
        

		[ System.ComponentModel.Category("Behavior") ]
		public bool DoubleClickResetsValue
		{
			get
			{
				return useDef;
			}
			set
			{
				useDef = value;
			}
		}

		[ System.ComponentModel.Category("Behavior") ]
		public float MinValue
		{
			get
			{ 
				return minValue;
			}
			// curValue is not clamped to the new limit; the geometry picks the change up at the
			// next paint through InitSlider.
			set
			{
				minValue = value;
			}
		}

		[ System.ComponentModel.Category("Behavior") ]
		public float MaxValue
		{
			get
			{ 
				return maxValue;
			}
			set
			{
				maxValue = value;
			}
		}

		/// <summary>
		/// Step size: the divisor for the step count in InitSlider and the cursor position, and the
		/// arrow-key and wheel increment. It is expected to be above zero.
		/// </summary>
		[ System.ComponentModel.Category("Behavior") ]
		public float SmallValue
		{
			get
			{ 
				return smallValue;
			}

			set
			{
				smallValue = value;
			}
		}

		/// <summary>
		/// Step used instead of SmallValue while Shift is held, for both arrow keys and the wheel.
		/// </summary>
		[ System.ComponentModel.Category("Behavior") ]
		public float BigValue
		{
			get
			{ 
				return bigValue;
			}
			set
			{
				bigValue = value;
			}
		}
		
		
		[ System.ComponentModel.Category("Appearance") ]
		public bool ShowScale
		{
			get
			{ 
				return showScale;
			}
			set
			{
				showScale = value;
			}
		}

		/// <summary>
		/// When on, OnPaint draws the label and value in a band TextHeight pixels high and moves
		/// the slider below it.
		/// </summary>
		[ System.ComponentModel.Category("Appearance") ]
		public bool ShowText
		{
			get
			{ 
				return showText;
			}
			set
			{
				showText = value;
			}
		}
        
		[ System.ComponentModel.Category("Appearance") ]
		public bool ShowValueAsFloat
		{
			get
			{ 
				return isFloatSlider;
			}
			// Replaces LabelFunction in either case, so a custom label function set earlier is
			// lost.
			set
			{
				if( value == true )
					LabelFunction = GetFloatValue;
				else
					LabelFunction = DefaultLabelFunction;  
				isFloatSlider = value;
			}
		}
		
		/// <summary>
		/// Height of the text band and the vertical offset of the slider when ShowText is on;
		/// EditValue also sizes its box from it.
		/// </summary>
		public int TextHeight
		{
			get {
				return textHeight;
			}
			set {
				textHeight = value;
			}
		}
        
		/// <summary>
		/// Height of the slider bitmap built by GetSliderImage, and the height requested for the
		/// normal cursor images.
		/// </summary>
		public int SliderHeight
		{
			get {
				return 17;
			}
		}


		public SliderLabelFunction LabelFunction;
		public SliderInvertFunction UnLabelFunction;
        
		/// <summary>
		/// True once focus was taken because Control was held over the control. OnMouseWheel then
		/// requires Control, and OnMouseLeave and OnKeyUp end the hover session.
		/// </summary>
		bool sliderActivatedByHovering = false;
		/// <summary>
		/// Set by arrow-key movement and cleared by mouse actions; OnLostFocus uses it to take
		/// focus back once.
		/// </summary>
		bool sliderMovedWithKeyboard = false;

		/// <summary>
		/// With the defaults, range 0..1 and step 0.01, InitSlider gets 100 steps.
		/// </summary>
		private float minValue =  0.0f;
		private float maxValue =  1.0f;
		private float smallValue = 0.01f;
		private float bigValue = 0.1f;
		private float defValue;
		private int textHeight = 15;


		private float curValue = 0.4f;
		private bool useDef = true;
        
		/// <summary>
		/// Drives the pressed cursor image while a drag or key press is in progress.
		/// </summary>
		bool IsSliderMoving
		{
			get {
				return this.inDragMode || this.inKeyPress;
			}
		}


		/// <summary>
		/// Blank bitmaps only used for their 13 by 13 size, which sets the width and height of
		/// rectLeft and rectRight.
		/// </summary>
		private Bitmap imageLeft;
		private Bitmap imageRight;
		/// <summary>
		/// Holds the trail image; every paint replaces it with the joined trail built by
		/// GetSliderImage.
		/// </summary>
		private Bitmap imageTrail;
		private Bitmap imageTrailSmall;
        
		// Slider buttons
		private Bitmap imageCursor;
		private Bitmap imageCursorActive;
		private Bitmap imageCursorDisabled;
		private Bitmap imageCursorPressed;
        
		/// <summary>
		/// Priority: disabled image, then for a focused control the pressed image while moving or
		/// the active image, otherwise the normal image.
		/// </summary>
		private Bitmap ImageCursor
		{
			get {
				if( !Enabled )
					return imageCursorDisabled;
				else
					if( this.Focused )
					{
						if( IsSliderMoving )
							return imageCursorPressed;
						return imageCursorActive;
					}
					else
						return imageCursor;
			}
		}

		// Small slider buttons
		private Bitmap imageSmallCursor;
		private Bitmap imageSmallCursorActive;
		private Bitmap imageSmallCursorDisabled;
		private Bitmap imageSmallCursorPressed;

		private Bitmap ImageCursorSmall
		{
			get {
				if( !Enabled )
					return imageSmallCursorDisabled;
				else
					if( this.Focused )
				{
					if( IsSliderMoving )
						return imageSmallCursorPressed;
					return imageSmallCursorActive;
				}
					else
						return imageSmallCursor;
			}
		}

		// Trail images (they must be groups of 3)
		private Bitmap[] trailImages;
		/// <summary>
		/// Enabled and disabled trail pieces, sliced from different frames of the same source;
		/// GetSliderImage joins them to the trail size.
		/// </summary>
		private Bitmap[] trailImagesDisabled;
		private Bitmap[] trailImagesSmall;
		private Bitmap[] trailImagesDisabledSmall;

		private Bitmap imageGraduationBig;
		private Bitmap imageGraduationSmall;
		private Bitmap imageGraduationBigDisabled;
		private Bitmap imageGraduationSmallDisabled;

		// Small trail images
		private Bitmap imageSmallGraduationBig;
		private Bitmap imageSmallGraduationSmall;
		private Bitmap imageSmallGraduationBigDisabled;
		private Bitmap imageSmallGraduationSmallDisabled;

		/// <summary>
		/// rectLeft and rectRight take the text band offset as Y in OnPaint; rectCursor is in
		/// slider bitmap coordinates and is recomputed on every paint.
		/// </summary>
		private Rectangle rectLeft;
		private Rectangle rectRight;
		private Rectangle rectCursor;

		/// <summary>
		/// Region under the last mouse press, compared with the release region in OnMouseUp.
		/// </summary>
		private EClickRegion clickRegion = EClickRegion.None;
		/// <summary>
		/// Set on a mouse-up over the cursor or label; OnDoubleClick resets the value only when it
		/// holds one of those, then clears it.
		/// </summary>
		private EClickRegion clickRegion2xClick = EClickRegion.None;

		private bool showScale = false;
		private bool showText = false;
		private bool isSmall = false;
		/// <summary>
		/// Set after a double-click reset, so the mouse-up that follows in the WinForms event order
		/// returns early and does not act as a trail click.
		/// </summary>
		private bool isDoubleClicked = false;
		private bool inDragMode = false;
		/// <summary>
		/// True during a wheel burst; the wheel timer or OnMouseLeave ends it and raises
		/// SliderValueChanged if the value moved.
		/// </summary>
		private bool inWheelMode = false;
		private bool inKeyPress = false;

		/// <summary>
		/// shiftKeyDown is the Shift state from the last key event, not a live check, and the wheel
		/// scales by it.
		/// </summary>
		private volatile bool shiftKeyDown = false;
		private volatile bool ctrlKeyDown = false;

		private float startDragValue;	// Value the drag operation started from.
		private float startWheelValue;	// Value the wheel operation started from.
		private float keyPressValue;		// Value the key press operation started from.
		/// <summary>
		/// Set in OnMouseDown as the pointer x minus CursorVisibleRect.Left, so dragging keeps the
		/// grab point under the pointer.
		/// </summary>
		private int dragOffset = 0;				// Distance between the cursor and the left side of the slider
		
		/// <summary>
		/// Pixel length covering the whole value range, set in the constructor and in OnResize.
		/// </summary>
		private int trailWidth;

		private int valueRange;		// Maximum range of the control.
		private int cursorPosition;	// Position of the cursor bw 0..valueRange
		/// <summary>
		/// Example: width 200 gives trailWidth 187; range 0..1 with step 0.01 gives valueRange 100
		/// and cursorPixInc 1.87.
		/// </summary>
		private float cursorPixInc;	// how much the cursor should move each increment
		
		private Font textFont;
		private StringFormat textFormat;

		/// <summary>
		/// Polls every 20 ms while the pointer is over the control, catching a Control press made
		/// after the pointer entered.
		/// </summary>
		private System.Windows.Forms.Timer activationTimer;
		/// <summary>
		/// Static, so one wheel settle timer is shared by every KSlider; access is wrapped in lock.
		/// </summary>
		private static Timer sTimer = new Timer();
		/// <summary>
		/// Filled by DrawText; InitSlider sizes the edit box from it when it creates the box.
		/// </summary>
		private Rectangle rectLastValueText = new Rectangle();
		/// <summary>
		/// Created once by InitSlider during the first paint and kept hidden until EditValue shows
		/// it.
		/// </summary>
		private KTextSliderControl txtVal;
		private bool isFloatSlider = false;


		#endregion
        
		public KSlider()
		{
			InitializeComponent();
        
      
			// Passes base.WndProc so messages TouchSupport does not consume can still reach the
			// default handling.
			touchSupport = new TouchSupport(this, new TouchSupport.WndProcDlg(base.WndProc));
			touchSupport.TouchPan += new TouchPanEventHandler(TouchPanned);
			
			
			// Setup the transparency mode
			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			// The whole slider bitmap is rebuilt on each paint, and double buffering keeps that
			// from drawing in visible stages.
			this.SetStyle(ControlStyles.DoubleBuffer, true);
			this.BackColor = Color.Transparent;
            
			this.textFont = new Font(TextFontType, TextFontSize, TextFontWeigth, TextFontUnit);
			this.textFormat = new StringFormat(StringFormatFlags.DirectionRightToLeft);
			
			int maxHeight = 0;
			// Load images
			this.imageRight = new Bitmap( CursorWidth, CursorWidth );
			this.imageLeft = new Bitmap( CursorWidth, CursorWidth );

			// Frames 0 to 3 of the strip are stored as normal, active, pressed and disabled;
			// ImageCursor and ImageCursorSmall choose among them.
			this.imageCursor = ControlImages.GetImage( "SliderButtons", true, 0, new Size( CursorWidth, 17 ) );
			this.imageCursorActive = ControlImages.GetImage( "SliderButtons", true, 1, new Size( CursorWidth, 17 ) );
			this.imageCursorPressed = ControlImages.GetImage( "SliderButtons", true, 2, new Size( CursorWidth, 17 ) );
			this.imageCursorDisabled = ControlImages.GetImage( "SliderButtons", true, 3, new Size( CursorWidth, 17 ) );

			this.imageSmallCursor = ControlImages.GetImage( "SliderButtonsSmall", true, 0, new Size( 11, 14 ) );
			this.imageSmallCursorActive = ControlImages.GetImage( "SliderButtonsSmall", true, 1, new Size( 11, 14 ) );
			this.imageSmallCursorPressed = ControlImages.GetImage( "SliderButtonsSmall", true, 2, new Size( 11, 14 ) );
			this.imageSmallCursorDisabled = ControlImages.GetImage( "SliderButtonsSmall", true, 3, new Size( 11, 14 ) );

			// Load trails
			this.imageTrail = ControlImages.GetImage( "SliderBox" );
			Padding trailMargin = new Padding( 1, 3, 5, 3 );
			trailImages = ControlImages.SliceImage( imageTrail, true, 0, new Size( 8, 8 ), trailMargin );
			trailImagesDisabled = ControlImages.SliceImage( imageTrail, true, 1, new Size( 8, 8 ), trailMargin );

			this.imageGraduationBig = ControlImages.GetImage( "SliderBox", true, 2, new Size( 8, 8 ) );
			this.imageGraduationBigDisabled = ControlImages.GetImage( "SliderBox", true, 3, new Size( 8, 8 ) );
			this.imageGraduationSmall = ControlImages.GetImage( "SliderBox", true, 4, new Size( 8, 8 ) );
			this.imageGraduationSmallDisabled = ControlImages.GetImage( "SliderBox", true, 5, new Size( 8, 8 ) );

			this.imageTrailSmall = ControlImages.GetImage( "SliderBoxSmall" );
			Padding trailMarginSmall = new Padding( 1, 2, 4, 2 );
			trailImagesSmall = ControlImages.SliceImage( imageTrailSmall, true, 0, new Size( 6, 6 ), trailMarginSmall );
			trailImagesDisabledSmall = ControlImages.SliceImage( imageTrailSmall, true, 1, new Size( 6, 6 ), trailMarginSmall );

			this.imageSmallGraduationBig = ControlImages.GetImage( "SliderBoxSmall", true, 2, new Size( 6, 6 ) );
			this.imageSmallGraduationBigDisabled = ControlImages.GetImage( "SliderBoxSmall", true, 3, new Size( 6, 6 ) );
			this.imageSmallGraduationSmall = ControlImages.GetImage( "SliderBoxSmall", true, 4, new Size( 6, 6 ) );
			this.imageSmallGraduationSmallDisabled = ControlImages.GetImage( "SliderBoxSmall", true, 5, new Size( 6, 6 ) );
			
			// maxHeight starts at 0, so this always takes the normal cursor height.
			maxHeight = this.imageCursor.Height > maxHeight ? this.imageCursor.Height : maxHeight;
            
			// Setup control 
			this.Size = new Size( 200, maxHeight );
			// Overrides the height just set: the final size is 200 px wide by the cursor height
			// plus 5.
			this.Height = maxHeight + 5;
            
			this.rectLeft = new Rectangle( new Point(0,0), this.imageLeft.Size );
			// Pins rectRight to the right edge; GetSliderImage moves its X to the trail width on
			// each paint.
			this.rectRight = new Rectangle( new Point( this.Size.Width - this.imageRight.Width, 0 ), this.imageRight.Size );

			this.trailWidth = this.Size.Width - CursorWidth;
            
			this.SliderValueChanging += new SliderValueHandler( ValueChange );
			this.SliderValueChanged += new SliderValueHandler( ValueChange );
			this.EnabledChanged += new EventHandler(ControlEnabledChanged);
			
                        
			LabelFunction = DefaultLabelFunction;
			// Not started here: OnMouseEnter starts it, and OnMouseLeave and Dispose stop it.
			activationTimer = new System.Windows.Forms.Timer();
			activationTimer.Interval = 20;
			activationTimer.Tick += new EventHandler(ActivationTimerTick);
		}
		/// <summary>
		/// Needed because OnMouseEnter checks Control only at the moment of entry; once hover
		/// activation has happened, ticks do nothing.
		/// </summary>
		private void ActivationTimerTick( object sender, EventArgs e ) {
			if( sliderActivatedByHovering )
				return;
			Point mouseLoc = PointToClient( Cursor.Position );
			// Exact comparison: Control with Shift or Alt held does not activate the slider.
			if( ModifierKeys == Keys.Control ) {
				if( ClientRectangle.Contains( mouseLoc ) && !Focused ) {
					this.Focus();
					sliderActivatedByHovering = true;
					ctrlKeyDown = true;
				}
			}
		}


		/// <summary>
		/// valueRange and cursorPixInc are not recomputed here; InitSlider does that on the next
		/// paint from the new trailWidth.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
            this.trailWidth = this.Size.Width - CursorWidth;
		}

        
		/// <summary>
		/// Recomputes the geometry from the current range. Example: range 0..100, step 1, trail 187
		/// px gives valueRange 100 and cursorPixInc 1.87.
		/// </summary>
		public void InitSlider()
		{
			valueRange = (int)Math.Round( (this.maxValue - this.minValue) / this.smallValue ) ;
			this.cursorPixInc = (float)this.trailWidth  / (float)valueRange;

			CalcCursorRectangle();
			// Runs on every paint: the edit box is made once.
			if( txtVal != null )
				return;

			txtVal = new KTextSliderControl( this );
			txtVal.Font = ( textFont );
			// Temporary location; EditValue moves and resizes the box each time it opens.
			txtVal.Location = new Point( Width - 50, TextHeight );
			txtVal.Size = rectLastValueText.Size;
			txtVal.Visible = false;
			txtVal.Parent = this;
			// Records this slider in lastEditedSlider, so ControlGotFocus can carry editing to the
			// next slider that gets focus.
			txtVal.LostFocus += new EventHandler( ValueTextLostFocus );
			txtVal.BorderStyle = BorderStyle.FixedSingle;
			txtVal.BackColor = Color.FromArgb( 190, 190, 190 );
			txtVal.AcceptsReturn = false;
			Controls.Add( txtVal );
			txtVal.CausesValidation = true;
		}

		/// <summary>
		/// Truncates toward zero: 0.4 shows "0", 12.9 shows "12" and -0.7 shows "0".
		/// </summary>
		private static string DefaultLabelFunction( float sliderValue )
		{
				return ((int)sliderValue).ToString();
		}

		/// <summary>
		/// One decimal place: 0.4 shows "0.4" and 12.34 shows "12.3".
		/// </summary>
		private static string GetFloatValue( float sliderValue ) {
				return string.Format( "{0:f1}", sliderValue );
		}


		private void CalcCursorRectangle()
		{
			// Example: range 0..100, step 1, cursorPixInc 1.87 and value 50 give 50 * 1.87 = 93.5,
			// truncated to 93, minus 1 = 92. At MinValue the result is -1.
			this.cursorPosition = (int)(((this.curValue - this.minValue) * this.cursorPixInc) / this.smallValue) - 1;
			// Y uses the normal cursor height even for the small size; only the rectangle size
			// differs.
			if( this.isSmall )
				this.rectCursor = new Rectangle( new Point( this.cursorPosition, this.SliderHeight - this.imageCursor.Height ), this.imageSmallCursor.Size );
			else
				this.rectCursor = new Rectangle( new Point( this.cursorPosition, this.SliderHeight - this.imageCursor.Height ), this.imageCursor.Size );
		}

		/// <summary>
		/// Moves rectCursor into control coordinates for hit testing: 6 px left, half the 13 px
		/// cursor, and down by TextHeight when ShowText is on.
		/// </summary>
		private Rectangle CursorVisibleRect
		{
			get {
				Rectangle ret = new Rectangle( this.rectCursor.Location, this.rectCursor.Size );
				// left 
				ret.Offset( -imageCursor.Width / 2, 0 );
				if( ShowText ) {
					ret.Offset( 0, TextHeight );
				}
				return ret;
			}
		}

		/// <summary>
		/// Widens the cursor hit area. Example: a visible rectangle at (20,15) sized 13x17 offsets
		/// to (15,13), then inflates by 10 and 4 on each side to (5,9) sized 33x25.
		/// </summary>
		private Rectangle CursorExpandedRect
		{
			get {
				Rectangle ret;
				Rectangle rectMain = CursorVisibleRect;
				ret = new Rectangle( rectMain.Location, CursorVisibleRect.Size );
				ret.Offset( -5, -2 );
				ret.Inflate( 10, 4 );
				return ret;
			}
		}

		/// <summary>
		/// Messages that touch support reports as handled never reach the base window procedure.
		/// </summary>
		protected override void WndProc(ref Message m) {
			if( touchSupport.HandleEvent(ref m) ) {
				return;
			}
			base.WndProc (ref m);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Runs whether or not disposing is true, so the activation timer stops ticking for a
			// disposed control.
			activationTimer.Stop();
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );

		}


		/// <summary>
		/// Returns a value specifying wheather the left mouse button
		/// was clicked over the left part of the slider (a trail).
		/// </summary>
		private bool IsLeftTrail( int x, int y )
		{
			// The width is the cursor X, so at MinValue, where the X is -1, the rectangle is empty
			// and no left-trail hit is possible.
			Point p = new Point( this.rectLeft.X, this.rectLeft.Y );
			Size s = new Size( this.rectCursor.X, this.rectCursor.Height );
			Rectangle rect = new Rectangle( p, s );
			return rect.Contains( x, y );
		}

		/// <summary>
		/// Returns a value specifying wheather the left mouse button
		/// was clicked over the right part of the slider (a trail).
		/// </summary>
		private bool IsRightTrail( int x, int y )
		{
			// Starts at the cursor's right edge and ends near rectRight.X, which each paint sets
			// to the trail width.
			Point p = new Point( this.rectCursor.X + this.rectCursor.Width, this.rectRight.Y );
			Size s = new Size( this.rectRight.X - this.rectCursor.X - this.rectCursor.Width / 2, this.rectCursor.Height );
			Rectangle rect = new Rectangle( p, s );
			return rect.Contains( x, y );
		}


		/// <summary>
		/// Fixed 100 px box at the top right. Its height is rectRight.Y, the text band offset, so
		/// nothing hits it while ShowText is off.
		/// </summary>
		private bool IsTextValue( int x, int y )
		{
			string str = LabelFunction( curValue );
			int txtw = 100;
			Point p = new Point( this.Width - txtw - this.rectRight.Width/2, 0 );
			Size s = new Size(txtw, this.rectRight.Y );
			Rectangle rect = new Rectangle( p, s );
			return rect.Contains( x, y );
		}

		/// <summary>
		/// Order decides overlaps: the trails win over the enlarged cursor area, and the value box
		/// wins over the label band. y &lt; TextHeight counts even when ShowText is off.
		/// </summary>
		private EClickRegion DetermineRegion( int x, int y )
		{
			if( IsLeftTrail( x, y ) )
				return EClickRegion.LeftTrail;
			if( IsRightTrail( x, y ) )
				return EClickRegion.RightTrail;
			if( CursorExpandedRect.Contains( x, y ) )
				return EClickRegion.Cursor;
			if( IsTextValue( x,y ) )
				return EClickRegion.TextVal;
			if( y < TextHeight )
				return EClickRegion.TextLabel;
			return EClickRegion.None;
		}

		/// <summary>
		/// Initializes the components aviable on the designer.
		/// </summary>
    	private void InitializeComponent()
		{
		}

		/// <summary>
		/// This function call will raise the SliderValueChanged event that 
		/// indicates that the value of the slider has changed.
		/// </summary> 
		private void RaiseValueChanged( float val )
		{
			// PropertyChanged is raised even when nobody handles the slider event.
			if( SliderValueChanged != null )
			SliderValueChanged( this, new SliderArgs( val ) );
			OnPropertyChanged( new PropertyChangedEventArgs("CurrentValue") );
		}
		/// <summary>
		/// This function call will raise the SliderValueChanged event that 
		/// indicates that the value of the slider has changed.
		/// </summary> 
		private void RaiseValueChanged()
		{
			this.RaiseValueChanged( curValue );
		}

		/// <summary>
		/// This function call will raise the SliderValueChanging event that 
		/// indicates that the value of the slider has changed.
		/// </summary> 
		private void RaiseValueChanging( float val )
		{
			if( SliderValueChanging != null )
      			SliderValueChanging( this, new SliderArgs( val ) );
			OnPropertyChanged( new PropertyChangedEventArgs("CurrentValue") );
		}
		/// <summary>
		/// This function call will raise the SliderValueChanging event that 
		/// indicates that the value of the slider has changed.
		/// </summary> 
		private void RaiseValueChanging()
		{
			this.RaiseValueChanging( curValue );
		}

		/// <summary>
		/// Changes the value of the slider, moving its cursor. If the new value is different from the 
		/// current one, and RISE the SliderValueChanged event.
		/// </summary>
		public void SetValue( float newValue )
		{
			// If the value has changed then rise the KSliderValueChanged event.
    		float oldval = CurrentValue;
			// If newValue is outside MinValue..MaxValue the setter keeps the old value, yet the
			// event is still raised with that old value.
			if (oldval != newValue)
			{
				this.CurrentValue = newValue;
				this.RaiseValueChanged();
			}
		}

		/// <summary>
		/// Start editing the value of the slider, if aviable.
		/// </summary>
		private void EditValue()
		{
			// Does nothing before the first paint, because InitSlider creates the edit box there.
			if( txtVal == null )
				return;
			string str = LabelFunction(curValue);
			// A trailing "%" from a custom label function is dropped, so the box holds only the
			// number.
			if( str.EndsWith("%")) str = str.Substring( 0, str.Length - 1 );
			int txtw = 50;
			txtVal.Location = new Point( Width - txtw, 0 );
			txtVal.Multiline = true;
			// Heights below 15 are scaled by the vertical DPI ratio; then 2 px are added.
			// TextHeight 15 gives a 17 px box.
			txtVal.Size = new Size(txtw, (this.textHeight < 15 ? (int)(this.textHeight * GraphicsUtils.DpiRatioY) : this.textHeight) + 2);
			txtVal.Text = str;
			txtVal.Visible = true;
			txtVal.Focus();
			// Selects the whole text, so typing replaces the old value.
			txtVal.Select( 0, txtVal.Text.Length );
		}
            

		/// <summary>
		/// The reset applies only if the preceding mouse-up landed on the cursor or the label and
		/// the value differs from DefaultValue.
		/// </summary>
		protected override void OnDoubleClick(EventArgs e)
		{
			base.OnDoubleClick( e );
			bool isFirstAction;
			isFirstAction = (clickRegion2xClick == EClickRegion.Cursor) ||
				(clickRegion2xClick == EClickRegion.TextLabel);
			if( DoubleClickResetsValue )
				if( isFirstAction )
					if( CurrentValue != DefaultValue )
					{
						CurrentValue = DefaultValue;
						this.RaiseValueChanged();
						isDoubleClicked = true;
					}
			clickRegion2xClick = EClickRegion.None;
		}


		/// <summary>
		/// Starts polling for Control and, if Control is already held on entry, focuses at once as
		/// a hover activation.
		/// </summary>
		protected override void OnMouseEnter(EventArgs e) {
			this.activationTimer.Start();
			base.OnMouseEnter( e );
			if( !Focused ) {
				if( ModifierKeys == Keys.Control ) {
					this.Focus();
					sliderActivatedByHovering = true;
					ctrlKeyDown = true;
				}
			}
		}
		/// <summary>
		/// While Control stays held with the pointer inside, focus is taken straight back and the
		/// hover activation is kept. After arrow-key movement, focus is also taken back once and
		/// the flag is cleared.
		/// </summary>
		protected override void OnLostFocus(EventArgs e) {
			base.OnLostFocus (e);
			if( ModifierKeys == Keys.Control ) {
				Point mouseLoc = Cursor.Position;
				mouseLoc = PointToClient( mouseLoc );
				if( ClientRectangle.Contains( mouseLoc ) ) {
					this.Focus();
					sliderActivatedByHovering = true;
					ctrlKeyDown = true;
				}
			} else {
				sliderActivatedByHovering = false;
			}
			if( sliderMovedWithKeyboard ) {
				sliderMovedWithKeyboard = false;
				Focus();
			}
		}

		/// <summary>
		/// Only a hover-activated session is ended here: a pending wheel change is reported, and
		/// drag and key state are cleared.
		/// </summary>
		protected override void OnMouseLeave(EventArgs e) {
			activationTimer.Stop();
			if( sliderActivatedByHovering ) {
				if( this.inWheelMode && startWheelValue != this.curValue )
				{
					this.RaiseValueChanged();
					inWheelMode = false;
				}
				this.clickRegion = EClickRegion.None;
				this.inDragMode = false;
				this.inKeyPress = false;
            
				this.Refresh();
				sliderActivatedByHovering = false;
			}
			base.OnMouseLeave(e);
		}
        
		protected override void OnMouseDown(MouseEventArgs e)
		{
			this.sliderMovedWithKeyboard = false;
			base.OnMouseDown( e );
			if( !Focused )
				Focus();
			// The region is stored for OnMouseUp, which acts only when the release falls in the
			// same region.
			this.clickRegion = DetermineRegion( e.X, e.Y );

			System.Console.WriteLine("Click region is " + clickRegion + " (" + e.X + "," + e.Y + ") from " + CursorVisibleRect);
			if( this.clickRegion == EClickRegion.Cursor )
			{
				this.inDragMode = true;
				this.startDragValue = this.curValue;
				// Example: pointer at x 30 with the visible cursor left at 24 gives dragOffset 6.
				this.dragOffset = e.X - this.CursorVisibleRect.Left;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			try {
				// The finally block still runs on this early return and clears the click and drag
				// state.
				if( isDoubleClicked ) {
					isDoubleClicked = false;
					return;
				}
				this.sliderMovedWithKeyboard = false;
				base.OnMouseUp(e);
				EClickRegion newClickRegion = DetermineRegion( e.X, e.Y );
				// Cleared before the region check, so only a completed click on the cursor or
				// label arms a double-click reset.
				clickRegion2xClick = EClickRegion.None;
				if( this.clickRegion == newClickRegion )
				{
					if( this.clickRegion == EClickRegion.Cursor ||
						this.clickRegion == EClickRegion.TextLabel )
						this.clickRegion2xClick = clickRegion;
					if( this.clickRegion == EClickRegion.LeftTrail )
					{
						int lx = e.X;
						// Clicks left of half the cursor width minus 1, 5 px for a 13 px cursor,
						// are ignored.
						if( e.X >= (this.CursorVisibleRect.Width / 2 - 1) )
						{
							// Only for steps up to about 1, the click x is moved left by half the
							// cursor width and clamped at 0 before mapping.
							if( this.smallValue <= 1.01f )
								lx = Math.Max(e.X - this.CursorVisibleRect.Width / 2, 0);

							// Maps the click x to a value, rounded to the nearest whole smallValue
							// step. With range 0..100, smallValue 1 and a 187 px trail, lx 94 gives
							// 94 * 100 / 187 = 50.3 steps, stored as 50.
							this.curValue = (float)Math.Round(((float)lx * valueRange) / trailWidth) * smallValue + minValue;
							this.Invalidate();
							this.RaiseValueChanged();
						}
					}
					if( this.clickRegion == EClickRegion.RightTrail )
					{
						int lx = e.X;
						if( this.smallValue <= 1.01f )
							lx = e.X - this.CursorVisibleRect.Width / 2;

						// Same rounding as the left trail, but the result is clamped at MaxValue.
						this.curValue = Math.Min((float)Math.Round((float)lx * valueRange / trailWidth) * smallValue + minValue, maxValue);
						this.Invalidate();
						this.RaiseValueChanged();
					}
					if( this.clickRegion == EClickRegion.TextVal ) {
						this.EditValue();
					}
				}
				// A finished drag always raises SliderValueChanged, even when the value ended
				// where it started.
				if( this.inDragMode )
					this.RaiseValueChanged();
			} finally {
				this.clickRegion = EClickRegion.None;
				this.inDragMode = false;
				this.Refresh();
			}
		}

		/// <summary>
		/// Works like a mouse drag: each pan step raises SliderValueChanging and the finished
		/// gesture raises SliderValueChanged.
		/// </summary>
		private void TouchPanned( object sender, TouchPanEventArgs args ) {
			inDragMode = true;

			int lx;
			float newValue;

			Point pos = args.NewPosition;
			lx = pos.X - args.Offset.X + imageCursor.Size.Width / 2 + 1;

			if (lx < 0)
				lx = 0;
			if (lx > trailWidth)
				lx = trailWidth;

			// Integer division snaps down to whole steps: lx 94, valueRange 100 and trailWidth 187
			// give 9400 / 187 = 50 steps.
			newValue = (float)((lx * valueRange / trailWidth) * smallValue) + minValue;

			// The position in the final event is not applied; the value from the last pan step is
			// reported.
			if( args.GestureFinished ) {
				this.RaiseValueChanged();
				this.inDragMode = false;
				return;
			}
			if( this.curValue != newValue ) {
				this.curValue = newValue;
				this.Invalidate();
				this.RaiseValueChanging();
			}
		}


		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if( this.inDragMode )
			{
				// Reverses the grab: dragOffset is taken off and half the cursor width plus 1 is
				// added back, then the result is clamped to the trail.
				int lx = e.X - this.dragOffset + imageCursor.Size.Width / 2 + 1;
				if( lx < 0 )
					lx = 0;
				if( lx > this.trailWidth )
					lx = this.trailWidth;
				// Truncates to whole steps, unlike the rounding in trail clicks. Example: lx 101,
				// valueRange 100, trailWidth 187 give 54 steps, 0.54 with step 0.01.
				float newRange = (float)((lx * valueRange / trailWidth) * smallValue) + minValue;

                if (this.curValue != newRange)
                {
                    this.curValue = newRange;
                    this.Invalidate();
                    this.RaiseValueChanging();
                }
			}
		}

		override protected bool IsInputKey(Keys keyData)
		{
			bool retVal = base.IsInputKey (keyData);
            
			if(keyData == (Keys.LButton | Keys.MButton | Keys.Space | Keys.Shift))
				return true;
    
			if(keyData == (Keys.LButton | Keys.RButton | Keys.MButton | Keys.Space | Keys.Shift))
				return true;
    
			// Inverts the base answer for the arrow keys, Shift and Control, so they reach
			// OnKeyDown instead of being taken for focus navigation.
			if(keyData == Keys.Right || keyData == Keys.Left || keyData == Keys.Shift || keyData == Keys.Control)
				return !retVal;
			return retVal;

		}


		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			return base.ProcessCmdKey (ref msg, keyData);
		}


		// Moves the slider left or right if the user is pressing the corresponding arrow keys
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			MiscUtils.TraceMsg( "Key downed: val={0}, shift={1}, mod={2}, 3={3}", e.KeyValue, e.Shift, e.Modifiers, e.KeyCode );

			this.shiftKeyDown = e.Shift;

			float delta;

			// Example: bigValue 0.1, curValue 0.95, max 1: Shift+Right limits delta to 0.05 and
			// lands exactly on 1.0.
			delta = e.Shift ? this.bigValue : this.smallValue;
            
			if(e.KeyCode != Keys.ShiftKey)
			{
				if(e.KeyCode == Keys.Right)
				{
					this.sliderMovedWithKeyboard = true;
					delta = Math.Min(delta, this.maxValue - this.CurrentValue);
					// The value at the start of the press is kept, so OnKeyUp raises
					// SliderValueChanged only if the whole press changed it.
					if (!this.inKeyPress)	// preserve original value.
						this.keyPressValue = this.curValue;
					
					float newValue = this.curValue + delta;
					if( newValue <= this.maxValue )
						this.curValue = newValue;
					this.Refresh();
					this.RaiseValueChanging();
				}
				if(e.KeyCode == Keys.Left)
				{
					this.sliderMovedWithKeyboard = true;
					delta = Math.Min(delta, Math.Abs(this.minValue - this.CurrentValue));
					if (!this.inKeyPress)	// preserve original value.
						this.keyPressValue = this.curValue;

					float newValue = this.curValue - delta;
					if( newValue >= this.minValue )
						this.curValue = newValue;
					this.Refresh();
					this.RaiseValueChanging();
				} 
				if(e.KeyCode == Keys.Space)
				{
					EditValue();
				}
			}
			// While Control is held inKeyPress stays false, so each key repeat captures
			// keyPressValue again and the pressed cursor image is not shown.
			if(!e.Control)
				this.inKeyPress = true;
		}
  
		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			// Releasing Control after a hover activation clears the active control of the
			// enclosing Form and resets all movement state; this walk expects a non-null Parent.
			if( ctrlKeyDown == true && !e.Control ) {
				Control p = Parent;
				while( p.Parent != null && !(p is Form) )
					p = p.Parent;
				if( p is Form ) {
					( (Form)p ).ActiveControl = null;
				}

				this.clickRegion = EClickRegion.None;
				this.inDragMode = false;
				this.inKeyPress = false;
				this.Refresh();
				this.ctrlKeyDown = false;
				this.sliderActivatedByHovering = false;
			}
			

			// Reports the end of arrow-key movement once, comparing against the value captured on
			// the first key down.
			if(e.KeyCode == Keys.Right || e.KeyCode == Keys.Left)
				if(this.keyPressValue != this.curValue)
					this.RaiseValueChanged();
			this.shiftKeyDown = (e.Shift);
			this.inKeyPress = false;
			this.Refresh();
		}
  

        
        // Timer used to implement the wheel behaviour
		private void startWheelTimer()
		{
			lock( sTimer )
			{
				if(sTimer.Enabled)
					sTimer.Stop();
         
				sTimer.Interval = 1000;
				sTimer.Tick += new EventHandler( TimerTick );
				sTimer.Start(); 
			}
		}
        
		/// <summary>
		/// Stops the shared timer and detaches this handler; inWheelMode is cleared in finally even
		/// if an event handler throws.
		/// </summary>
		private void TimerTick(object sender, EventArgs e)
		{
			lock( sTimer )
			{
				try {
					sTimer.Stop(); 
					sTimer.Tick -= new EventHandler( TimerTick );
					if(inWheelMode && startWheelValue != this.curValue)
					{
						this.RaiseValueChanged();
					}
				} finally {
					inWheelMode = false;
				}
			}
		}
        

		// Wheel event - move the moving cursor according to wheel delta.
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// Wheel messages can arrive while the pointer is outside, and those are ignored.
			if( !ClientRectangle.Contains( e.Location ) )
				return;
			// A hover-activated slider reacts to the wheel only while exactly Control is held.
			if( sliderActivatedByHovering && ModifierKeys != Keys.Control )
				return;
			sliderMovedWithKeyboard = false;
			base.OnMouseWheel( e );
			
			// Preserve start of wheel moving value.
			if(!inWheelMode)
			{
				this.startWheelValue = this.curValue;
				inWheelMode = true;
			}
			
			// determine the new value of the slider based in the wheel movement and the slider range.
			float scrollCount = (float)e.Delta / (float)System.Windows.Forms.SystemInformation.MouseWheelScrollDelta;
			
			if( this.shiftKeyDown )
				scrollCount *= this.bigValue / this.smallValue;
			
			float newValue = this.curValue + scrollCount * this.smallValue;
			
			// Check the new value is in the min..max range,
			// If not, the curValue its the maximum or minimum value of its limits.
			if(newValue > this.maxValue)
				newValue = this.maxValue;
			
			if(newValue < this.minValue)
				newValue = this.minValue;
			
			this.curValue = newValue;
			this.Refresh();
			this.RaiseValueChanging();
			
			// since the timer will raise the event SliderValueChanged if the value has changed 
			// during period of time, the timer has to be set up after the value is set.
			this.startWheelTimer();
		}
		/// <summary>
		/// Scales bmIn into a new w by h bitmap by drawing it over the whole target rectangle.
		/// </summary>
		private static Bitmap ResizeImage(Bitmap bmIn, int w, int h) {
			Bitmap outImage = new Bitmap(w, h);
			Graphics g = Graphics.FromImage(outImage);
			Rectangle rect = new Rectangle( 0, 0, w, h );
			g.DrawImage( bmIn, rect );
			g.Dispose();
			return outImage;
		}
		// Draws the text in the specied position according to the Label property value.
		private void DrawText( Graphics g )
		{
			Brush brush = new SolidBrush(ForeColor);
			string str = LabelFunction(this.curValue);
			SizeF textSz = g.MeasureString( str, textFont );
			Size sz = textSz.ToSize();
			Point p = new Point( Width - sz.Width - this.rectRight.Width / 2, 0 );
			rectLastValueText = new Rectangle( p, sz );
			// Stores a box twice the value text's width, placed just left of the value, for
			// InitSlider to size the edit box.
			rectLastValueText.X = p.X - sz.Width * 2;
			rectLastValueText.Width = sz.Width * 2;
            // The label turns DarkGray when disabled unless enableSmooth is true; the value always
            // uses ForeColor.
            g.DrawString( Text, textFont, (Enabled || enableSmooth) ? brush : Brushes.DarkGray, this.rectLeft.Width / 2, p.Y );
            g.DrawString( str, textFont, brush, p.X, p.Y );
		}

		/// <summary>
		/// Changes the image colors to tone it up or down.
		/// </summary>
		private static Bitmap GetColorTonedImage( Bitmap bm, short redToAdd, short greenToAdd, short blueToAdd ) {
			for( int i = 0; i < bm.Width; i++)
				for( int j = 0; j < bm.Height; j++ ) {
					Color origPixel = bm.GetPixel( i, j );
					Color pixel;
					if( origPixel != Color.White ) {
						pixel = Color.FromArgb( origPixel.A,
							Math.Min( 255, Math.Max( 0, origPixel.R + redToAdd ) ),
							Math.Min( 255, Math.Max( 0, origPixel.G + greenToAdd ) ),
							Math.Min( 255, Math.Max( 0, origPixel.B + blueToAdd ) ) );
					} else {
						pixel = origPixel;
					}
					bm.SetPixel( i,  j, pixel );
				}
			return bm;
		}
		/// <summary>
		/// Changes the image colors to tone it up or down.
		/// </summary>
		private static Bitmap GetGrayTonedImage(Bitmap bmIn, short toneToAdd)
		{
			return GetColorTonedImage( bmIn, toneToAdd, toneToAdd, toneToAdd );
		}
		
		/// <summary>
		/// Returns the bitmap of the moving cursor according to the value
		/// it is pointing to. valueRatio have to by between 0 and 1.
		/// </summary>		
		private Bitmap GetMovingArrowImage( float valRatio )
		{
			// The copy keeps imageCursor itself unchanged; valRatio 0.5 adds 50 to each channel.
			Bitmap bm = new Bitmap( imageCursor );
			Byte toneVal = (Byte)(valRatio * 100);
			return KSlider.GetGrayTonedImage( bm, toneVal );
		}
        
		// Gets the entire image of the control.
    	private Bitmap GetSliderImage()
		{
			Bitmap imageSlider = new Bitmap( this.Width, this.SliderHeight );
			Graphics gs = Graphics.FromImage( imageSlider );
			this.InitSlider();
			int h = this.SliderHeight/2;
			Rectangle imageTrailRect = new Rectangle( 
				TrailDeltaWidth, h - TrailDeltaHeight,
				this.trailWidth, 8 + this.imageLeft.Height % 2 );
			Rectangle trailRect = new Rectangle( imageTrailRect.Location, imageTrailRect.Size );
			
			// The right trail hit test measures against this X, which equals the trail width.
			this.rectRight = new Rectangle( new Point( trailRect.Width, this.rectRight.Y ), this.imageRight.Size );
			trailRect.Inflate( 1, 1 );

			trailRect.Height = 8;
			Bitmap[] trImages = Enabled ? trailImages : trailImagesDisabled;
			if( isSmall ) {
				trailRect.Height = 6;
				trImages = Enabled ? trailImagesSmall : trailImagesDisabledSmall;
			}
			imageTrail = ControlImages.BuildJoinedControl( trImages, trailRect.Size, true );
			gs.DrawImage( imageTrail, trailRect );
		
			if(this.showScale)
			{
				int steps = 1; // <-- One x the big graduation  
				int gradEvery = 10; // <-- 10 x the little graduation  
				int i = 0;
				Bitmap bm_big = isSmall ? imageSmallGraduationBig : imageGraduationBig;
				Bitmap bm_small = isSmall ? imageSmallGraduationSmall : imageGraduationSmall;
				Bitmap bm_big_dis = isSmall ? imageSmallGraduationBigDisabled : imageGraduationBigDisabled;
				Bitmap bm_small_dis = isSmall ? imageSmallGraduationSmallDisabled : imageGraduationSmallDisabled;
				Bitmap imageGraduationBigNow = Enabled ? bm_big : bm_big_dis;
				Bitmap imageGraduationSmallNow = Enabled ? bm_small: bm_small_dis;
				int wndWidth = trailRect.Width-1;
				// With steps 1, the tick spacing is (trail width - 1) / 10. For a 200 px control
				// the trail is 189 px after Inflate, giving a spacing of 18.8 and 11 ticks, the
				// first and last big.
				float groups = (float)wndWidth / (float)steps;
				float tinyTicksCount = (float)groups / (float) gradEvery;
				for( float counter=0; counter<=trailRect.Width; counter+=tinyTicksCount)
				{
					Bitmap bm = i % gradEvery == 0 ? imageGraduationBigNow : imageGraduationSmallNow;
					float xo = (float)(counter);
					// Centres each tick bitmap near the trail start offset: an 8 px tick moves by
					// 6 - 5 = 1.
					xo += 6 - (float)(bm.Width/2+1);
					PointF origin = new PointF( xo, rectCursor.Top - 4);
					gs.DrawImage( bm, Point.Round( origin ) );
					++i;
				}
			}
			Rectangle rectCursorDrawed = this.rectCursor;
			// The cursor is drawn 1 px right of rectCursor, which the hit tests do not include.
			rectCursorDrawed.X += 1;
			gs.DrawImage( this.isSmall ? this.ImageCursorSmall : this.ImageCursor, rectCursorDrawed.Location );

			gs.Dispose();

			return imageSlider;
		}

		/// <summary>
		/// DrawText runs before GetSliderImage, so rectLastValueText is filled before InitSlider
		/// first creates the edit box.
		/// </summary>
		protected override void OnPaint( PaintEventArgs pe )
		{
			Graphics g = pe.Graphics;
			int offSetH = 0;
			if(this.showText)
			{
				offSetH = this.TextHeight;
				this.DrawText(g);
			}

			// Moves the left and right hit rectangles below the text band so trail hit tests match
			// the drawn slider.
			this.rectLeft.Y = this.rectRight.Y = offSetH;
			Bitmap imageSlider = this.GetSliderImage();
			g.DrawImage(imageSlider, 0, offSetH);
			imageSlider.Dispose();
			
			base.OnPaint( pe );
		}

		/// <summary>
		/// Subscribed to both slider events in the constructor.
		/// </summary>
		private void ValueChange( object obj, SliderArgs args )
		{
			this.Refresh();
		}

		/// <summary>
		/// Rebuilds the font and repaints through the overloads below; the overloads with a sender
		/// are not event handlers.
		/// </summary>
		protected override void OnEnter(EventArgs e) {
			base.OnEnter (e);
			OnEnter( this, e );
		}

		protected override void OnLeave(EventArgs e) {
			base.OnLeave (e);
			OnLeave( this, e );
		}

		protected void OnEnter(object sender, EventArgs e)
		{
			this.textFont = new Font(TextFontType, TextFontSizeSelected, TextFontWeigthSelected, TextFontUnit);
			this.Refresh();
		}

		protected void OnLeave(object sender, EventArgs e)
		{
			this.textFont = new Font(TextFontType, TextFontSize, TextFontWeigth, TextFontUnit);
			this.Refresh();
		}

		private void ControlEnabledChanged(object sender, EventArgs e)
		{
			this.Refresh();
		}

		/// <summary>
		/// Attaches ControlGotFocus to every descendant of ctrl but not to ctrl itself; each
		/// further call attaches it again.
		/// </summary>
		public static void RegisterFocusChanges( Control ctrl )
		{
			foreach( Control c in ctrl.Controls ) {
				if( c.HasChildren )
					RegisterFocusChanges( c );
				c.GotFocus += new EventHandler( ControlGotFocus );
			}
		}
		/// <summary>
		/// Set when a slider's edit box loses focus and cleared by the next ControlGotFocus.
		/// </summary>
		private static KSlider lastEditedSlider = null;
		/// <summary>
		/// If the control gaining focus is a different KSlider from the one whose edit box just
		/// lost focus, its edit box opens; any other control simply clears the record.
		/// </summary>
		private static void ControlGotFocus (object sender, EventArgs e) {
			KSlider newFocusSlider = sender as KSlider;
			if( newFocusSlider == null ) {
				lastEditedSlider = null;
			}
			if( lastEditedSlider != null && lastEditedSlider != newFocusSlider ) {
				newFocusSlider.EditValue();
			}
			lastEditedSlider = null;
		}
		private void ValueTextLostFocus( object sender, EventArgs e ) {
			lastEditedSlider = this;
		}
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged( PropertyChangedEventArgs e ) {
			if( PropertyChanged != null )
				PropertyChanged( this, e );
		}
    }
}
