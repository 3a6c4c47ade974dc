using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using AldeFen;
using AldeFen.Utils;
using GarroLio;
using Quarevel.Utils;
using Quarevel.Controls.Win32;

namespace Quarevel.Controls
{
	/// <summary>
	/// This control handles the display of a ImagePro-type image
	/// and manages seleciton boxes.
	/// </summary>
	public unsafe class DisplayableImageControl : System.Windows.Forms.Control,
		IDisplayableImage
	{
		public delegate void ZoomChangedHandler(float factor);
		public delegate void DisplayImageChangedHandler(PhotoImage photo);
        /// <summary>
        /// Handler for a change of zoom factor and position of upper left corner of image
        /// </summary>
        public delegate void ZoomAndPanHandler (float factor, int x, int y);

        #region Touch Events
        public event TouchPanEventHandler TouchPanned
        {
            add { touchSupport.TouchPan += value; }
            remove { touchSupport.TouchPan -= value; }
        }
        public event Quarevel.Controls.Win32.TouchZoomEventHandler TouchZoomed
        {
            add { touchSupport.TouchZoom += value; }
            remove { touchSupport.TouchZoom -= value; }
        }

        protected bool AllowPanInertia
        {
            get { return touchSupport.AllowPanInertia; }
            set { touchSupport.AllowPanInertia = value; }
        }

        // Even though this class uses its own mouse event handling, we need to
        // call TouchSupport's HandleEvent() function here and not just in
        // MouseAdapter, because Windows Forms and .NET only get relevant touch events
        // at this stage, and not at the mouse event handling stage.
        protected override void WndProc(ref Message m)
        {
            // A message handled by TouchSupport is not passed to the base procedure.
            if (touchSupport.HandleEvent(ref m))
                return;

            base.WndProc(ref m);
        }
        #endregion

		/// <summary>
		/// This matches the Win32 header in sequential layout, with one extra colors field at the
		/// end that biSize excludes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
			public class BITMAPINFO
		{
			public int  biSize = 0;
			public int  biWidth = 0;
			public int  biHeight = 0;
			public short biPlanes = 0;
			public short biBitCount = 0;
			public int  biCompression = 0;
			public int  biSizeImage = 0;
			public int  biXPelsPerMeter = 0;
			public int  biYPelsPerMeter = 0;
			public int  biClrUsed = 0;
			public int  biClrImportant = 0;
			public int colors = 0;
		}

        [DllImport("gdi32.dll", EntryPoint = "StretchDIBits", SetLastError = true)]
        static extern int StretchDIBits(
            IntPtr        hdc,
            int         XDest,        // x-coord of destination upper-left corner
            int         YDest,        // y-coord of destination upper-left corner
            int         nDestWidth,   // destination rectangle width Pixels
            int         nDestHeight,  // destination rectangle height Pixels
            int         XSrc,         // x-coord of source upper-left corner
            int         YSrc,         // y-coord of source upper-left corner
            int         nSrcWidth,    // source rectangle width Pixels
            int        nSrcHeight,    // source rectangle height Pixels
            IntPtr     lpBits,        // The DIB pixels.
            IntPtr        lpBitsInfo,    // A structure that contains information about the DIB.
            uint           iUsage,        // color-data usage
            uint           dwRop);        // raster operation code

        [DllImport("Gdi32.dll", EntryPoint = "SetStretchBltMode", SetLastError = true)]
        static extern int SetStretchBltMode(IntPtr hdc, StretchMode iStretchMode);

        public const int SRCCOPY = 0x00CC0020; /* dest = source                   */

        // Stretching mode definitions
        enum StretchMode
        {
            STRETCH_ANDSCANS = 1,
            STRETCH_ORSCANS = 2,
            STRETCH_DELETESCANS = 3,
            STRETCH_HALFTONE = 4,
        }

        #region Public members

        /// <summary>
        /// Value by which we multiply image bigger scaling
        /// </summary>
        private float factor = 1.0f;

        /// <summary>
        /// Smallest allowable zoom factor
        /// </summary>
        private float minFactor = 0.1f;

        /// <summary>
        /// Largest allowable zoom factor
        /// </summary>
        private float maxFactor = 10f;

        /// <summary>
        /// Changing the limits does not re-clamp the current factor. They apply from the next zoom
        /// request.
        /// </summary>
        public float MinimumZoomFactor
        {
            get { return minFactor; }
            set { minFactor = value; }
        }
        public float MaximumZoomFactor
        {
            get { return maxFactor; }
            set { maxFactor = value; }
        }

        public Size ScaledSize
        {
            // SizeF.ToSize truncates, as ImageWidth and ImageHeight do.
            get { return new SizeF ((float)(Photo.Width*ScaledFactor), (float)(Photo.Height*ScaledFactor)).ToSize(); }
        }

		/// <summary>
		/// Value that determines whether or not this control should do its own double-buffering
		/// </summary>
		public bool EnableDoubleBuffering { get; set; }

		/// <summary>
		/// Boolean value that determines whether the selection box is visible or not
		/// </summary>
		private bool boxHidden=false;

		public bool IsBoxHidden
		{
			get { return (boxHidden); }
			set { boxHidden = value; }
		}

		/// <summary>
		/// Color to display around the image when no image is displayed
		/// </summary>
		private Color noImageColor;

		/// <summary>
		/// The color to display around the image when no image is displayed
		/// </summary>
		public Color NoImageColor
		{
			get { return noImageColor; }
			set { noImageColor = value; }
		}

		/// <summary>
		/// Value that determines whether image is centered when it is smaller than control's
		/// displayed surface
		/// </summary>
        private bool centerImageHorizontal = true;
        private bool centerImageVertial = true;

        public bool CenterImageHorizontal
        {
            get { return centerImageHorizontal; }
            set { centerImageHorizontal = value; }
        }
        public bool CenterImageVertical
        {
            get { return centerImageVertial; }
            set { centerImageVertial = value; }
        }
        public Point ImageOffset { get; set; }
        public Rectangle ImageBounds
        {
            get { return imageBounds; }
        }

        private bool showBoxes;
        public bool ShowBoxes
        {
            get { return showBoxes; }
            // Turning boxes off also hides the selection box. Turning them on does not show it
            // again.
            set { showBoxes = value;  if (value == false) showBox = false;  }
        }

        /// <summary>
        /// Unmanaged BITMAPINFO header of the pixel buffer being displayed
        /// </summary>
		System.IntPtr bitMapInfoPtr = System.IntPtr.Zero;

        /// <summary>
        /// Points are in image pixel coordinates.
        /// </summary>
        List<ColoredPoint> highlightPointList;
        public List<ColoredPoint> HighlightPoints
        {
            get
            {
                if (highlightPointList == null) return null;
                // The getter returns a copy, so changing it does not affect the markers. It
                // returns null until markers are set.
                return new List<ColoredPoint>(highlightPointList);
            }
            set
            {
                // The caller's list is kept by reference, so later edits to it show on the next
                // paint.
                highlightPointList = value;
                forceRefresh = true;
                Refresh();
            }
        }
        public void AddHighlightPoint(Point pt, Color color)
        {
            if (highlightPointList == null)
                highlightPointList = new List<ColoredPoint>();
            highlightPointList.Add(new ColoredPoint(pt, color));
            forceRefresh = true;
            Refresh();
        }
        public void RemoveHighlightPoint(Point pt, Color color)
        {
            // This removes only the first matching point. The list is created only by
            // AddHighlightPoint or the HighlightPoints setter, so one of them must run first.
            highlightPointList.Remove(new ColoredPoint(pt, color));
            forceRefresh = true;
            Refresh();
        }

        public enum EDrawingMode { Standard, DrawDIB, StretchDIB };
        private EDrawingMode drawingMode = EDrawingMode.Standard;

        public EDrawingMode DrawingMode
        {
            get { return drawingMode; }
            set
            {
                // The non-standard modes keep a buffer for the whole image. Standard mode keeps a
                // screen-sized buffer that is rendered per view.
                if (drawingMode != value)
                {
                    drawingMode = value;

                    if (drawingMode != EDrawingMode.Standard)
                    {
                        DeleteDibDrawableBitmap();
                        if (photoImage != null)
                            CreateDibDrawableBitmap();
                    }
                    else
                    {
                        DeleteDibDrawableBitmap();
                        if (photoImage != null)
                            CreateWindowSizedDibDrawableBitmap();
                    }
                    forceRefresh = true;
                    this.Refresh();
                }
            }
        }

        private bool FastDrawingRecommended
        {
            get
            {
                return true;
            }
        }

		/// <summary>
		/// Gets or sets the photo displayed
		/// </summary>
		public PhotoImage Photo
		{
			get { return photoImage; }
			set { SetPhotoImage(value); }
		}

		public int ImageWidth
		{
			// A photo must be set. The value is truncated, so a width of 1001 at 0.5 gives 500.
			get { return (int)(photoImage.Width * ScaledFactor); }
		}
		public int ImageHeight
		{
			get { return (int)(photoImage.Height * ScaledFactor); }
		}

        bool showCrosshairs;
        public bool ShowCrosshairs
        {
            get { return showCrosshairs; }
            set 
            {
                showCrosshairs = value;
                forceRefresh = true;
                Refresh();
            }
        }

        Point crosshairLocation = new Point();
        public Point CrosshairLocation
        {
            get { return crosshairLocation; }
            set
            {
                crosshairLocation = value;
                forceRefresh = true;
                Refresh();
            }
        }

		/// <summary>
		/// Proxy for MouseMove mouse event
		/// </summary>
		public event MouseEventHandler ImageMouseMove
		{
			add { this.MouseMove += value; }
			remove { this.MouseMove -= value; }
		}

        /// <summary>
        /// Event that notifies subscribers when the user changes the zoom level
        /// </summary>
        public event ZoomChangedHandler ZoomChanged;

        public event DisplayImageChangedHandler DisplayImageChanged;

        // Notifies subscribers when the image changes.
        void FireImageChangedEvent(PhotoImage newPhoto) // for display only
        {
            if (DisplayImageChanged != null)
                DisplayImageChanged(newPhoto);
        }

        /// <summary>
        /// Event that notifies subscribers when the image displayed is navigated
        /// to a new position within the image. NOTE: this does not fire when the 
        /// control is re-sized, or the controlling form is re-shaped, or on any
        /// other type of redrawing.
        /// </summary>
        public event EventHandler ImagePositionChanged;

        protected void FireImagePositionChangedEvent()
        {
            if (ImagePositionChanged != null)
                ImagePositionChanged(this, new EventArgs());
        }

        /// <summary>
        /// Gets or sets the exposure level of the displayed image and redraws it
        /// </summary>
        public float ExposureLevel
        {
            get { return exposureLevel; }
            set
            {
                exposureLevel = value;
                forceRefresh = true;
                Refresh();
            }
        }

        public void ExposureUp()
        {
            // Each call halves the exposure factor passed to the conversion, for example 1.0 to
            // 0.5. ExposureDown doubles it.
            ExposureLevel /= 2f;
        }

        public void ExposureDown()
        {
            ExposureLevel *= 2f;
        }

        protected override void OnMouseHover(EventArgs e)
        {
            base.OnMouseHover(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
        }

        #endregion

        #region Protected/Private members
		/// <summary>
		/// Handles touch gestures for this control
		/// </summary>
		private TouchSupport touchSupport;

		/// <summary>
		/// Buffer holding the pixels that are drawn on the screen
		/// </summary>
		private PBuffer pixelBuf;

		/// <summary>
		/// Row stride of the pixel buffer
		/// </summary>
		private int pixelBufRowStride;

		/// <summary>
		/// Pen used for ghosting boxes
		/// </summary>
		private Pen boxPen;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Whether image display should be refreshed even if x and y have not changed
		/// </summary>
        protected bool forceRefresh = true;

        protected PictureBox pictureBox;

        /// <summary>
        /// The exposure level of the displayed image.
        /// </summary>
        float exposureLevel = 1.0f;

		/// <summary>
		/// The image being displayed
		/// </summary>
		PhotoImage photoImage;

		/// <summary>
		/// Position of upper-left corner of displayed image on the full image
		/// </summary>
		int currentX = 0;

		/// <summary>
		/// Position of upper-left corner of displayed image on the full image
		/// </summary>
		int currentY = 0;

		/// <summary>
		/// Requested position of upper-left corner of displayed image on the full image
		/// </summary>
		int x;

		/// <summary>
		/// Requested position of upper-left corner of displayed image on the full image
		/// </summary>
		int y;

		/// <summary>
		/// Temporary buffer, released when the image changes
		/// </summary>
		byte[] tBuffer;

        /// <summary>
        /// Used in this.Refresh() to determine if we worry about the zoom being different
        /// </summary>
        private float currentFactor;

		/// <summary>
		/// Left margin of where the image actually appears when using "centerImageHorizontal"
		/// since the image is usually not wide enough to fill the displayable area to left
		/// and right edge, causing small margins around  the image.
		/// </summary>
		int screenImageOffsetLeft = 0;

		/// <summary>
		/// Top margin of where the image actually appears when using "centerImageVertical"
		/// since the image is usually not wide enough to fill the displayable area to top
		/// and bottom edge, causing small margins around  the image.
		/// </summary>
		int screenImageOffsetTop = 0;

		/// <summary>
		/// Bounding rectangle of visible source image, updated on paint event
		/// </summary>
        protected Rectangle imageBounds;

        /// <summary>
        /// Path for currently selected "magnetic lasso" shape, defined in terms of source image (not screen)
        /// </summary>
        GraphicsPath selectPath;

		/// <summary>
		/// Array of source (pixel space) ghost rectangles to draw (like the highlight kaboom effect when undo is pressed)
		/// </summary>
        List<GhostingRectangle> boxes = new List<GhostingRectangle>();
        Rectangle selectBox = Rectangle.Empty;
        bool showBox = false;

		/// <summary>
		/// Determines whether the path is shown
		/// </summary>
		bool showPath = false;

        /// <summary>
        /// Determines whether we just need to refresh the crop tool box
        /// </summary>
        protected bool refreshBox = false;

		/// <summary>
		/// The screen width of the user's screen
		/// </summary>
		int maxWidth;

		/// <summary>
		/// The screen height of the user's screen
		/// </summary>
		int maxHeight;
		#endregion

		#region Constructors
		/// <summary>
		/// Constructor for display control
		/// </summary>
		public DisplayableImageControl()
		{
            // Generated by VSDN
            InitializeComponent();

            // base.WndProc binds the delegate to the base implementation, so TouchSupport can pass
            // messages on without re-entering the override.
            touchSupport = new TouchSupport(this, base.WndProc);
            touchSupport.ConstrainPanDirection = false;

            noImageColor = Color.FromArgb(196, 196, 196);

            maxWidth = Screen.PrimaryScreen.Bounds.Width;
			maxHeight = Screen.PrimaryScreen.Bounds.Height;

			// Below is a list of flags that affect DisplayableImageControl's flicker.
			SetStyle(ControlStyles.ResizeRedraw, true);
			// Opaque with an empty OnPaintBackground means nothing erases the control. OnPaint
			// must cover the whole drawing rectangle, margins included.
			SetStyle(ControlStyles.Opaque, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);

			// This has to be done ONLY on XP, otherwise there is a big slow-down
			if (GarroLio.RegistryAccess.IsXpOrLower)
				SetStyle (ControlStyles.DoubleBuffer, true);

            boxPen = new Pen (new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.Gray, Color.Transparent), 1);
		}
		#endregion

		[DllImport("Msvfw32.dll", EntryPoint = "DrawDibDraw", SetLastError = true)]
        static extern bool DrawDibDraw(
            IntPtr hdd,         // DrawDib display context
            IntPtr hdc,         // The DC on which we draw
            int xDst,
            int yDst,
            int dxDst,
            int dyDst,
            IntPtr lpbi,   // A structure that contains information about the DIB.
            IntPtr lpBits,        // The DIB pixels.
            int xSrc,
            int ySrc,
            int dxSrc,
            int dySrc,
            uint wFlags);

        /// <summary>
        /// Copies a block of memory.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(byte* pDest, byte* pSrc, int length);

        /// <summary>
        /// Mono has neither gdi32 StretchDIBits nor msvfw32 DrawDib; there OnPaint draws the same
        /// 24-bit DIB in pixelBuf through DrawDibBufferManaged instead.
        /// </summary>
        static readonly bool isMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Draws src of the bufWidth x bufHeight 24-bit DIB in pixelBuf into dest, stretching like
        /// StretchDIBits. src counts rows from the top of the picture; bottomUp tells that the
        /// buffer stores the last row first, as a DIB with positive height does. The pixels are
        /// copied into a 32-bit bitmap first, since libgdiplus cannot draw a 24-bit bitmap made
        /// over outside memory.
        /// </summary>
        void DrawDibBufferManaged(Graphics g, Rectangle dest, Rectangle src, int bufWidth, int bufHeight, bool bottomUp)
        {
            src.Intersect(new Rectangle(0, 0, bufWidth, bufHeight));
            if (src.Width <= 0 || src.Height <= 0)
                return;
            using (var bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                var data = bmp.LockBits(new Rectangle(0, 0, src.Width, src.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < src.Height; y++)
                    {
                        int row = bottomUp ? bufHeight - 1 - (src.Y + y) : src.Y + y;
                        byte* from = (byte*)pixelBuf.Address + (long)row * pixelBufRowStride + src.X * 3;
                        byte* to = (byte*)data.Scan0 + (long)y * data.Stride;
                        for (int x = 0; x < src.Width; x++, from += 3, to += 4)
                        {
                            to[0] = from[0];
                            to[1] = from[1];
                            to[2] = from[2];
                            to[3] = 255;
                        }
                    }
                }
                finally
                {
                    bmp.UnlockBits(data);
                }
                g.DrawImage(bmp, dest);
            }
        }

		#region Coordinate Conversion
		/// <summary>
		/// Converts a point in the source coordinate-space (pixel) into one in the displayed coordinate
		/// space (screen).
		/// </summary>
		/// <param name="pixelPoint">A point in pixel space</param>
		/// <returns>A point in screen space</returns>
        public Point Pixel2Screen(Point pixelPoint)
		{
			// The result is truncated after scaling and scrolling. At ScaledFactor 2, currentX 100
			// and offset 10, pixel X 60 maps to 60*2-100+10 = 30.
			int screenX = (int)(pixelPoint.X * this.ScaledFactor - currentX) + screenImageOffsetLeft;
			int screenY = (int)(pixelPoint.Y * this.ScaledFactor - currentY) + screenImageOffsetTop;
			return new Point(screenX, screenY);
		}

		/// <summary>
		/// Converts a point in the displayed coordinate space (screen) into one in the source
		/// coordinate-space (pixel).
		/// </summary>
		/// <param name="screenPoint">A point in screen space</param>
		/// <returns>A point in pixel space</returns>
        public Point Screen2Pixel(Point screenPoint)
		{
			// This is the inverse of Pixel2Screen: screen X 30 gives (30+100-10)/2 = 60. The cast
			// truncates toward zero, so points up to one scaled pixel left of or above the image
			// map to 0, not to a negative value.
			int pixelX = (int)((screenPoint.X + currentX - screenImageOffsetLeft)/this.ScaledFactor);
			int pixelY = (int)((screenPoint.Y + currentY - screenImageOffsetTop)/this.ScaledFactor);
			return new Point (pixelX, pixelY);
		}

        /// <summary>
        /// Converts a GraphicsPath in the source coordinate-space (pixel) into one in the displayed coordinate
        /// space (screen).
        /// </summary>
        /// <param name="path">A path in pixel space</param>
        /// <returns>A path in screen space</returns>
        public GraphicsPath PixelPath2Screen(GraphicsPath path)
        {
            // The path is scaled first and translated second, because the offsets are in screen
            // units. The result keeps fractional coordinates, unlike Pixel2Screen. The input path
            // is cloned and left unchanged.
            GraphicsPath returnPath = (GraphicsPath) path.Clone();
            Matrix m = new Matrix();
            m.Scale(ScaledFactor, ScaledFactor);
            returnPath.Transform (m);
            m = new Matrix();
            m.Translate(-currentX+screenImageOffsetLeft, -currentY+screenImageOffsetTop);
			returnPath.Transform (m);
			return returnPath;
		}

        /// <summary>
        /// Converts a GraphicsPath in the displayed coordinate space (screen) into one in the source
        /// coordinate-space (pixel).
        /// </summary>
        /// <param name="path">A path in screen space</param>
        /// <returns>A path in pixel space</returns>
        public GraphicsPath Screen2PixelPath(GraphicsPath path)
        {
            // The steps run in the reverse order of PixelPath2Screen: the screen offsets are
            // removed first, then the scale is divided out.
            GraphicsPath returnPath = (GraphicsPath) path.Clone();
            Matrix m = new Matrix();
            m.Translate(currentX-screenImageOffsetLeft, currentY-screenImageOffsetTop);
			returnPath.Transform (m);
            m = new Matrix();
            m.Scale(1/ScaledFactor, 1/ScaledFactor);
			returnPath.Transform (m);
			return returnPath;
		}

        /// <summary>
        /// Converts a size in the source coordinate-space (pixel) into one in the displayed coordinate
        /// space (screen).
        /// </summary>
        /// <param name="pixelSize">A size in pixel space</param>
        /// <returns>A size in screen space</returns>
        public Size Size2Screen(Size pixelSize)
        {
            int screenX = (int)(pixelSize.Width * this.ScaledFactor);
            int screenY = (int)(pixelSize.Height * this.ScaledFactor);
            return new Size(screenX, screenY);
        }

		/// <summary>
		/// Gets a rectangle on the source image coordinates based on the selected
		/// MouseAction and select box on click.
		/// </summary>
		public Rectangle GetImageRectangle (Point location, Size size)
		{
			Rectangle preChkcropRect = new Rectangle();

			// location and size are in screen units and are converted to pixels here. The
			// rectangle is then clipped to the image.
			int mouseupX = (int) ((location.X + currentX - screenImageOffsetLeft)/this.ScaledFactor);
			int mouseupY = (int) ((location.Y + currentY - screenImageOffsetTop)/this.ScaledFactor);
			
			if (mouseupX > 0 && mouseupX < photoImage.Width) // check to see if the drag was from out of image bounds
				preChkcropRect.X = mouseupX;
			
			if (mouseupY > 0 && mouseupY < photoImage.Height) // check to see if the drag was from out of image bounds
				preChkcropRect.Y = mouseupY;
			
			preChkcropRect.Size = size;
            preChkcropRect.Size = new Size((int)(preChkcropRect.Width / this.ScaledFactor), (int)(preChkcropRect.Height / this.ScaledFactor));

			// For a drag starting left of the image, X stays 0 and the width loses the part
			// outside. For example, mouseupX -20 with a 100-pixel width leaves 80.
			if (mouseupX < 0) 
				preChkcropRect.Width -= Math.Abs(mouseupX);
			if (mouseupY < 0)
				preChkcropRect.Height -= Math.Abs(mouseupY);
			
			// Clips at the right edge: X 900 with width 200 on a 1000-wide image leaves width 100.
			if (preChkcropRect.X+preChkcropRect.Width >=  photoImage.Width)
				preChkcropRect.Width -= ((preChkcropRect.X+preChkcropRect.Width) - photoImage.Width);
			if (preChkcropRect.Y+preChkcropRect.Height >= photoImage.Height)
				preChkcropRect.Height -= ((preChkcropRect.Y+preChkcropRect.Height) - photoImage.Height);

			return preChkcropRect;
		}

        public Point GetImagePoint(Point mousePoint)
        {
            Point preChkPoint = Point.Empty;

            int mouseupX = (int)((mousePoint.X + currentX - screenImageOffsetLeft) / this.ScaledFactor);
            int mouseupY = (int)((mousePoint.Y + currentY - screenImageOffsetTop) / this.ScaledFactor);

            // Outside the image the result is Point.Empty, which callers cannot tell apart from
            // pixel (0, 0).
            if (mouseupX >= 0 && mouseupX < photoImage.Width && mouseupY >= 0 && mouseupY < photoImage.Height)
            {
                preChkPoint = new Point(mouseupX, mouseupY);
            }
            return preChkPoint;
        }

		#endregion

		#region Image Buffer Management
        /// <summary>
        /// Both fields are reset after freeing, so a second call does nothing.
        /// </summary>
        void DeleteDibDrawableBitmap()
        {
			if (pixelBuf != null)
			{
				pixelBuf.Dispose();
				pixelBuf = null;
			}
			
			if (this.bitMapInfoPtr != System.IntPtr.Zero)
			{
				Marshal.FreeHGlobal(bitMapInfoPtr);
				bitMapInfoPtr = System.IntPtr.Zero;
			}
        }

        void CreateDibDrawableBitmap()
        {
            MiscUtils.TraceMsg("Start CreateDibDrawableBitmap");

            // The previous buffer and header are freed before being replaced.
            DeleteDibDrawableBitmap();
			
			int srcRowStride = photoImage.RowStride;

			// This local shadows the field, which is assigned only after allocation succeeds.
			int pixelBufRowStride = QuarevelLib.CalcRowStride(photoImage.Width, photoImage.SamplesPerPixel);
			pixelBuf = MemoryManager.AllocOptimal(pixelBufRowStride * photoImage.Height, true);
			this.pixelBufRowStride = pixelBufRowStride;
				
            var prof = QuarevelLib.GetDefaultDisplayProfileName(Screen.FromControl(this)) ?? "";
				
			// Exposure and the display profile are baked into the full-image buffer here. After
			// that, ExposureLevel changes reach it only when the buffer is rebuilt by a change of
			// photo or drawing mode.
			InteropPM.createDibDrawableBitmap(
				photoImage.Width,
				photoImage.Height,
				srcRowStride,
				pixelBufRowStride,
				photoImage.SamplesPerPixel,
				photoImage.BitsPerSample, 
				photoImage.PixelAverage*exposureLevel,
				PreCalculated.Instance.ScalingRatios,
				photoImage.IsHdr ?  PreCalculated.Instance.ExponentsOfTwo : null,
				photoImage.IccProfile,
				photoImage.ProfileLen,
                prof,
				photoImage.ImageBuffer,
				pixelBuf);
			
			BITMAPINFO bmi = new BITMAPINFO();
			// biSize must be the 40-byte header size. The class is 44 bytes (nine ints, two shorts
			// and the trailing colors int), and subtracting that trailing int leaves 40.
			bmi.biSize = Marshal.SizeOf (typeof(BITMAPINFO))-Marshal.SizeOf(typeof(int));
			bmi.biWidth = photoImage.Width;
			bmi.biHeight = photoImage.Height;
			bmi.biPlanes = 1;
			// 24 bits per pixel with compression 0 (BI_RGB) means uncompressed RGB.
			bmi.biBitCount = 24;
			bmi.biCompression = 0;
			bmi.biSizeImage = 0;
			bmi.biXPelsPerMeter = bmi.biYPelsPerMeter = 0;
			bmi.biClrUsed = bmi.biClrImportant = 0;
			bmi.colors = 0;

			// This is the new way
			bitMapInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf (typeof(BITMAPINFO)));
			Marshal.StructureToPtr (bmi, bitMapInfoPtr, false);


            MiscUtils.TraceMsg("End CreateDibDrawableBitmap");

        }

		/// <summary>
		/// This method does not free a previous buffer or header. Callers call
		/// DeleteDibDrawableBitmap first.
		/// </summary>
		public void CreateWindowSizedDibDrawableBitmap ()
		{
			int pixelBufRowStride = 
				QuarevelLib.CalcRowStride(
				this.maxWidth,
				this.photoImage.SamplesPerPixel);

			// The buffer is sized to the primary screen captured at construction, not to the
			// control.
			pixelBuf = MemoryManager.AllocOptimal(pixelBufRowStride * this.maxHeight, 
				true);
			this.pixelBufRowStride = pixelBufRowStride;

			BITMAPINFO bmi = new BITMAPINFO();
			bmi.biSize = Marshal.SizeOf (typeof(BITMAPINFO))-Marshal.SizeOf(typeof(int));
			bmi.biWidth = maxWidth;
			// A negative height makes the DIB top-down, so row 0 of the buffer is the top screen
			// row.
			bmi.biHeight = -maxHeight; // Top-down mode
			bmi.biPlanes = 1;
			bmi.biBitCount = 24;
			bmi.biCompression = 0;
			bmi.biSizeImage = 0;
			bmi.biXPelsPerMeter = bmi.biYPelsPerMeter = 0;
			bmi.biClrUsed = bmi.biClrImportant = 0;
			bmi.colors = 0;

			// This is the new way
			bitMapInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf (typeof(BITMAPINFO)));
			Marshal.StructureToPtr (bmi, bitMapInfoPtr, false);


		}

        #endregion

        #region Image Display Changing

        /// <summary>
        /// Sets a new reference of the given image as the displayed image, unless it is
        /// already the displayed image.
        /// </summary>
        /// <param name="photoImage">Image to set</param>
        public void SetPhotoImageCopy(PhotoImage photoImage)
        {
            // The control takes ownership of the image it shows and disposes it when it is
            // replaced or when the control is disposed. A new reference is taken, so the caller's
            // reference stays usable. Passing the image already shown takes no extra reference,
            // because it is not disposed in that case.
            if (this.photoImage != photoImage)
                SetPhotoImage(photoImage.GetNewRef());
            else
                SetPhotoImage(photoImage);
        }

        delegate void SetPhotoHandler(PhotoImage image, float factor);

        /// <summary>
		/// Sets the image to display
		/// </summary>
		/// <param name="photoImage">PhotoImage to display</param>
        public virtual void SetPhotoImage(PhotoImage photoImage)
        {
            if (this.InvokeRequired)
            {
                // This marshals to the UI thread through the two-argument overload. The factor
                // read here on the calling thread is written back before the image is set.
                this.Invoke(new SetPhotoHandler(SetPhotoImage), photoImage, factor);
                return;
            }
            bool fireImagePositionsChanged;
            // The scroll position is reset when there is no previous image, no new image, or the
            // size differs. The position event fires only if the position was not already at the
            // origin.
            if (photoImage == null || this.photoImage == null || photoImage.Size != this.photoImage.Size)
            {
                fireImagePositionsChanged = x != 0 || y != 0;
                currentX = currentY = x = y = 0;
            }
            else
                fireImagePositionsChanged = false;

			// The previous image is disposed only when a different instance replaces it. Setting
			// the same instance again keeps it alive.
			if (this.photoImage != null && this.photoImage != photoImage)
				this.photoImage.Dispose();

			this.photoImage = photoImage;


            tBuffer = null;

            if (DrawingMode != EDrawingMode.Standard)
            {
                DeleteDibDrawableBitmap();
                if (photoImage != null)
                    CreateDibDrawableBitmap();
            }
            else
            {
                DeleteDibDrawableBitmap();
                if (photoImage != null)
                    CreateWindowSizedDibDrawableBitmap();
            }

            forceRefresh = true;
            Refresh();

            // Refresh runs before the events, so handlers see the new image drawn and the screen
            // offsets already updated for coordinate conversion.
            FireImageChangedEvent(photoImage);

            if (fireImagePositionsChanged)
                FireImagePositionChangedEvent();
		}

        public virtual void SetPhotoImage(PhotoImage photoImage, float factor)
		{
			// The factor is stored without clamping to the minimum and maximum.
			this.factor = factor;
			SetPhotoImage (photoImage);
		}

        /// <summary>
        /// Gets or sets the zoom factor. 1.0 = Pixel (1:1) magnification
        /// </summary>
       [Browsable(false)]
		public virtual float ZoomFactor
		{
			get { return (factor); }
			set { SetZoom (value); }
		}

        public bool IsDPIAware { get; set; }

        protected float ScaledFactor
        {
            get
            {
                // With DPI awareness the zoom is scaled for drawing and conversion only. At factor
                // 1 and DpiRatioY 1.5, one image pixel spans 1.5 screen pixels, while ZoomFactor
                // still reports 1.
                if (IsDPIAware)
                    return factor*GraphicsUtils.DpiRatioY;

                return factor;
            }
        }

        protected void SetZoomWithoutRefresh (float factor)
        {
            // With the defaults, a request of 20 becomes 10 and 0.05 becomes 0.1.
            if (factor < minFactor)
                factor = minFactor;

            if (factor > maxFactor)
                factor = maxFactor;

            this.factor = factor;

            forceRefresh = true;
        }

        delegate void SetZoomHandler(float factor);

        /// <summary>
        /// Internal setter for zoom. Clamps the zoom and detects no-ops.
        /// </summary>
        void SetZoom(float factor)
        {
            // The no-op test compares against the unclamped request. Asking for 12 while already
            // at the maximum of 10 still passes, gets clamped to 10, and refreshes.
            if (Math.Abs(this.factor - factor) < 0.001)
                return;
            if (this.InvokeRequired)
            {
                this.Invoke(new SetZoomHandler(SetZoom), factor);
                return;
            }
            SetZoomWithoutRefresh(factor);
            forceRefresh = true;
            Refresh();
        }

		/// <summary>
		/// Set the zoom to be a certain factor of the current zoom. Useful
		/// when you want to reset back to 1:1 zoom, 3:1 zoom, etc.
		/// </summary>
		/// <param name="factor">The zoom factor to set</param>
		public void ZoomTo (float factor)
		{
			// The current factor is multiplied by the argument: at factor 2, ZoomTo(4) gives 8.
			ZoomFactor = this.factor * factor;
		}

		public void SetZoomAndImagePosition(float factor, int x, int y)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new ZoomAndPanHandler(SetZoomAndImagePosition), factor, x, y);
				return;
			}
			
			// If the factor is unchanged, SetZoom returns without refreshing, so a changed
			// position is drawn here before the event fires.
			bool positionChanged = this.x != x || this.y != y;

			this.x = x;
			this.y = y;
			SetZoom(factor);
			
			if (positionChanged)
			{
				Refresh();
				FireImagePositionChangedEvent();
			}
		}
		#endregion

		#region Image Border Management
		/// <summary>
		/// The border display variables
		/// </summary>
		private bool border=false;

		public bool HasBorder
		{
			get { return (border); }
			set { border = value; }
		}

		/// <summary>
		/// The border color
		/// </summary>
		private Color borderColor = Color.White;

		public Color BorderColor
		{
			get { return (borderColor); }
			set { borderColor = value; }
		}

		/// <summary>
		/// The border thickness
		/// </summary>
		private int borderWidth = 2;

		public int BorderWidth
		{
			get { return (borderWidth); }
			set { borderWidth = value; }
		}
		#endregion

        #region Selection Tool
        public void ShowRectangleBox(Rectangle pixelRect)
        {
            if (pixelRect != selectBox)
            {
                MiscUtils.TraceMsg("------------> ShowRectangleBox: rect={0}", pixelRect);
                selectBox = pixelRect;
            }
            showBox = true;
            DrawBox();
        }

        public void ResetPath()
        {
            selectPath = null;
            this.Refresh();
        }

        /// <summary>
        /// The path is kept by reference and must stay undisposed while it is shown.
        /// </summary>
        public void ShowPath(GraphicsPath drawPath)
        {
            showPath = true;
            selectPath = drawPath;
            this.Refresh();
        }
        /// <summary>
        /// Draws the new path that has been given
        /// </summary>
        /// <param name="pathPoints">The points of the path</param>
        public void ShowPath(Point[] pathPoints)
        {
            GraphicsPath path = new GraphicsPath();
            // The points are copied into a list, so the padding never changes the caller's array.
            List<Point> points = new List<Point> (pathPoints);

            // With fewer than two points the method returns and the currently shown path stays as
            // it was.
            if (points == null || points.Count <= 1)
                return;

            // AddBeziers needs 3n+1 points. The last point is repeated until the count fits: 2
            // points become 4, and 5 points become 7.
            while (points.Count < 4 || ((points.Count - 4) % 3 != 0))
                points.Add (points[points.Count - 1]);

            path.AddBeziers(points.ToArray());
           
            this.ShowPath(path);
        }

        public void ShowPathLines(Point[] pathPoints)
        {
            GraphicsPath path = new GraphicsPath();
            List<Point> points = new List<Point>(pathPoints);

            if (points == null || points.Count <= 1)
                return;

            // The same padding is applied here. Repeated points only add zero-length segments to
            // the lines.
            while (points.Count < 4 || ((points.Count - 4) % 3 != 0))
                points.Add(points[points.Count - 1]);

            path.AddLines (points.ToArray());

            this.ShowPath(path);
        }

        public void ShowPath()
        {
            // This shows the last path again. If it is null, OnPaint draws nothing.
            this.ShowPath(selectPath);
        }

        public void HidePath()
        {
            showPath = false;
            Refresh();
        }

		/// <summary>
        /// Hide tool tip (all shape types)
		/// </summary>
        public void HideRectangleBox()
		{
			UnDrawBox();
        }

		public void SetNewImagePosition(int x, int y, bool force)
		{
			// The comparison runs on the calling thread. Only a real position change is marshalled
			// to the UI thread and raises the event.
			if (this.x != x || this.y != y)
			{
				if (this.InvokeRequired)
				{
					this.Invoke( new SetImagePositionHandler(SetNewImagePosition), x, y, force);
					return;
				}

				this.x = x;
				this.y = y;
                // force is assigned, not combined with the existing flag, so false clears a
                // pending forced redraw. In standard mode a changed position is still redrawn
                // because OnPaint sees the scroll.
                forceRefresh = force;
				Refresh();

				FireImagePositionChangedEvent();
            }
		}

		public void SetNewImagePosition(int x, int y)
		{
			this.SetNewImagePosition(x, y, false);
        }
        public void SetNewImagePosition()
        {
            this.SetNewImagePosition(x, y, true);
        }
		private delegate void SetImagePositionHandler(int x, int y, bool force);

		/// <summary>
		/// Hide tool tip
		/// </summary>
		public void UnDrawBox()
		{
            // Nothing happens if no box has ever been painted or the box is already hidden.
            if (prevDrawRect != Rectangle.Empty && showBox == true)
			{
                showBox = false;
				Refresh();
			}
		}
        /// <summary>
        /// Sets the ghosting box with the given coords
        /// </summary>
        /// <param name="index">The index of the box to paint</param>
        /// <param name="boxPath">The path of the box</param>
        public void SetGhostingBox(int index, GraphicsPath boxPath)
        {
            // index must be within the list, or the List indexer throws.
            boxes[index] = new GhostingRectangle(boxPath, true);
            Refresh();
        }
        /// <summary>
        /// Adds a new ghosting box to paint with the given coords
        /// </summary>
        /// <param name="boxPath">The path of the box</param>
        public void AddGhostingBox(GraphicsPath boxPath)
        {
            boxes.Add(new GhostingRectangle(boxPath, true));
            Refresh();
        }
        /// <summary>
        /// Removes the box at the specified index
        /// </summary>
        /// <param name="index">The index of the box to remove</param>
        public void RemoveGhostingBox(int index)
        {
            boxes.RemoveAt(index);
            Refresh();
        }
		/// <summary>
		/// Draw.
		/// </summary>
		public void DrawBox ()
		{
            showBox = true;
            Refresh();
		}

		public void DrawBox(Bitmap image)
		{
            DrawBox();
		}

        /// <summary>
        /// Draw the retangle boxes that show for each undo
        /// </summary>
        private void DrawGhostingBoxes(Graphics g)
        {
            try
            {
                Pen whiteBoxPen = new Pen(Color.FromArgb(221, 221, 221), 2);
                foreach (GhostingRectangle rect in boxes)
                {
                    GraphicsPath path = rect.GhostingRect;
                    whiteBoxPen.DashStyle = DashStyle.Solid;
                    // Ghost paths are in pixel space and are converted on every paint, following
                    // the current zoom and scroll.
                    g.DrawPath(whiteBoxPen, this.PixelPath2Screen(path));
                }
                whiteBoxPen.Dispose();
            }
            catch (Exception e)
            {
                MiscUtils.TraceMsg("!!!!!!!!!!Got error drawing ghosting rectangle: " + e);
            }
        }

		/// <summary>
		/// Draws the border around the image,
		/// </summary>
		/// <param name="g">Graphics</param>
		/// <param name="imageDrawRect">The rectangle in which the full image is being drawn</param>
		private void DrawBorderAroundImage(Graphics g, Rectangle imageDrawRect)
		{
			if (border)
			{
				Pen borderPen = new Pen (borderColor, (float)borderWidth);
				// The pen is centred on the rectangle outline, so moving in by half the width
				// keeps the stroke inside: width 2 gives an offset of 1.
				int offset = borderWidth >> 1;
				g.DrawRectangle (borderPen, screenImageOffsetLeft + offset,
					screenImageOffsetTop + offset, 
					imageDrawRect.Width - 2*screenImageOffsetLeft + BorderBounds.Horizontal - borderWidth, 
					imageDrawRect.Height - 2*screenImageOffsetTop + BorderBounds.Vertical - borderWidth);
			}

		}

        /// <summary>
        /// Gets the index of containing ghostboxes.
        /// </summary>
        /// <param name="containedPoint">The point on the displayed image</param>
        /// <returns>The index of the ghosting box, or -1 if none contains the point</returns>
        public int GetContainingGhostingBoxIndex(Point containedPoint)
        {
            // if the point is in any ghostingBox
            for (int i = 0; boxes != null && i < boxes.Count; i++)
            {
                GhostingRectangle rectangle = boxes[i];
                GraphicsPath path = rectangle.GhostingRect;
                // The ghost paths are stored in pixel space, and the point is tested against them
                // unconverted. The first match in insertion order wins.
                if (path.IsVisible(containedPoint))
                {
                    MiscUtils.TraceMsg("GetContainingGhostingBoxIndex: ghost box rect = {0} -> {1} ", rectangle.GhostingRect, path);
                    return i;
                }
            }
            return -1;
        }

        public bool PointInSelectBox(Point containedPoint)
        {
            // The box is stored in pixels and converted with the current zoom and scroll before
            // the test, so containedPoint is in screen units.
            Rectangle screenRect = new Rectangle(this.Pixel2Screen(this.selectBox.Location),
                new Size((int) (this.selectBox.Width * this.ScaledFactor),
                (int) (this.selectBox.Height * this.ScaledFactor)));
            return screenRect.Contains(containedPoint);
        }
        public bool PointInSelectPath(Point containedPoint)
        {
            if (selectPath != null)
            {
                // selectPath is held in pixel space, and the point is tested against it
                // unconverted.
                return selectPath.IsVisible(containedPoint);
            }
            return false;
        }

		/// <summary>
		/// Converts a rectangle in the source image space (pixel) to the displayed
		/// image space (screen).
		/// </summary>
		/// <param name="pixRect">A rectangle in pixel space</param>
		/// <returns>Returns a rectangle in screen space</returns>
        public Rectangle PixelRectToScreen(Rectangle pixRect)
		{
			return new Rectangle(this.Pixel2Screen(pixRect.Location),
				new Size((int)(pixRect.Width*this.ScaledFactor),
				(int)(pixRect.Height*this.ScaledFactor)));
        }

		/// <summary>
		/// A path shown as a ghosting box
		/// </summary>
		public class GhostingRectangle
		{
			private GraphicsPath bezierPath;
			private bool showDashed;

			public GraphicsPath GhostingRect
			{
				get { return bezierPath; }
				set { bezierPath = value; }
			}

			public bool ShowDashed
			{
				get { return showDashed; }
				set { showDashed = value; }
			}

			public GhostingRectangle (GraphicsPath initPath, bool dashed)
			{
				// A null path becomes an empty one, so drawing and hit testing need no null
				// checks.
				bezierPath = initPath != null ? initPath : new GraphicsPath();
				showDashed = dashed;
			}
		}

		/// <summary>
		/// RemoveHighlightPoint relies on the default field-by-field struct equality. Color
		/// equality also compares the known-color name, so Color.Red does not match
		/// Color.FromArgb(255, 0, 0).
		/// </summary>
		public struct ColoredPoint
		{
			public Point Point;
			public Color Color;

			public ColoredPoint (Point point, Color color)
			{
				this.Point = point;
				this.Color = color;
			}
		}

		#endregion

		#region Screen Drawing
        /// <summary>
        /// The screen rectangle of the last-drawn selection box, or an empty Rectangle structure if none has
        /// yet been drawn
        /// </summary>

        private Rectangle prevDrawRect = Rectangle.Empty;
        private Rectangle cropRect = Rectangle.Empty;

        protected override void OnPaint(PaintEventArgs e)
        {
            var oldClip = e.Graphics.Clip;

            var drawingRect = DrawingRectangle;

            e.Graphics.Clip = new Region(drawingRect);

            // Creating a Bitmap with zero width or height throws. A zero-size clip, from a
            // collapsed control or margins that take all of it, returns before that.
            if ((int)e.Graphics.ClipBounds.Width == 0 || (int)e.Graphics.ClipBounds.Height == 0)
                return;

            if (photoImage == null)
            {
                e.Graphics.Clear(this.BackColor);
                return;
            }

            using (var bm = new Bitmap ((int)e.Graphics.ClipBounds.Width, (int)e.Graphics.ClipBounds.Height))
            {
                // With double buffering, everything is drawn into bm and copied to the screen once
                // at the end. Otherwise bm is allocated but left unused.
                var g = EnableDoubleBuffering ? Graphics.FromImage(bm) : e.Graphics;
                try
                {

                    if (photoImage == null)
                    {
                        MiscUtils.TraceMsg ("Image for {0} is null!!!!", Name);
                        g.FillRectangle(new SolidBrush(this.BackColor), e.ClipRectangle);
                        return;
                    }

                    // figure out which rectangle we're putting the picture into
                    // so we can figure out the correct orientation
					int srcX = (int)(this.x / this.ScaledFactor);
					int srcY = (int)(this.y / this.ScaledFactor);
					int qWidth = drawingRect.Width;
					int qHeight = drawingRect.Height;

                    int srcWidth = (int)(drawingRect.Width/this.ScaledFactor);
                    int srcHeight = (int)(drawingRect.Height/this.ScaledFactor);
                    // When the view reaches past the image's right edge, the destination width
                    // shrinks by the same ratio. For a 1000-wide image with srcX 800 and srcWidth
                    // 400, the ratio is 0.5 and qWidth halves.
                    if (srcWidth > (photoImage.Width - srcX))
                    {
                        float factor = (float)(photoImage.Width - srcX)/(float)srcWidth;
                        if (HasBorder)
                        {
                            // With a border, the source is shifted left instead so the view stays
                            // filled. In the example, srcX becomes 600, srcWidth stays 400, and
                            // the ratio returns to 1. When srcX ends at 0 or below, the image is
                            // narrower than the view, so the whole width is the source and
                            // qWidth scales by the image's share of the view.
                            srcX -= (srcWidth - (photoImage.Width - srcX));
							if (srcX > 0)
							{
								srcWidth = photoImage.Width - srcX;
								factor = (float)(photoImage.Width - srcX)/(float)srcWidth;
							}
							else
							{
								factor = (float)photoImage.Width/(float)srcWidth;
								srcX = 0;
								srcWidth = photoImage.Width;
							}
                            qWidth = (int)(qWidth*factor);
                        }
                        else
                        {
                            srcWidth = photoImage.Width - srcX;
                            qWidth = (int)(qWidth*factor);
                        }
                    }
                    if (srcHeight > (photoImage.Height - srcY))
                    {
                        float factor = (float)(photoImage.Height - srcY)/(float)srcHeight;
                        if (HasBorder)
                        {
                            // Same shift as for the width, applied to rows.
                            srcY -= (srcHeight - (photoImage.Height - srcY));
							if (srcY > 0)
							{
								srcHeight = photoImage.Height - srcY;
								factor = (float)(photoImage.Height - srcY)/(float)srcHeight;
							}
							else
							{
								factor = (float)photoImage.Height/(float)srcHeight;
								srcY = 0;
								srcHeight = photoImage.Height;
							}
                            qHeight = (int)(qHeight*factor);
                        }
                        else
                        {
                            srcHeight = photoImage.Height - srcY;
                            qHeight = (int)(qHeight*factor);
                        }
                    }

					int leftStart = drawingRect.Left;
					int topStart = drawingRect.Top;

					// The image is centred only when it is narrower than the view. ImageOffset
					// applies only when centring is off.
					if (this.CenterImageHorizontal)
					{
						if (qWidth < drawingRect.Width)
						{
							leftStart = drawingRect.Left + (drawingRect.Width - qWidth)/2;
						}
					}
					else
					{
						leftStart += this.ImageOffset.X;
					}

					if (this.CenterImageVertical)
					{
						if (qHeight < drawingRect.Height)
						{
							topStart = drawingRect.Top + (drawingRect.Height - qHeight)/2;
						}
					}
					else
					{
						topStart += this.ImageOffset.Y;
					}

					// Every coordinate conversion depends on these offsets from the last paint.
					// They include the drawing rectangle's left and top margin.
					screenImageOffsetLeft = leftStart;
					screenImageOffsetTop = topStart;

					Console.WriteLine ("DispImage: imageDrawRect: Width={0} Height={1} dstWidth={2} dstHeight={3} New top-left=({4},{5})", drawingRect.Width,drawingRect.Height, qWidth, qHeight, leftStart, topStart);

					if (this.DrawingMode != EDrawingMode.Standard)
					{
						var graphics = g;
                        var hdc = isMono ? IntPtr.Zero : graphics.GetHdc();

                        if (isMono) DrawDibBufferManaged(graphics, new Rectangle(drawingRect.Left + leftStart, drawingRect.Top + topStart, qWidth, qHeight), new Rectangle(srcX, srcY, srcWidth, srcHeight), photoImage.Width, photoImage.Height, true); else
                        try
                        {
                            if (DrawingMode == EDrawingMode.DrawDIB)
                            {
                                DrawDibDraw(
                                    GraphicsUtils.DrawDIBHandle,
                                    hdc,
                                    drawingRect.Left + leftStart,
                                    drawingRect.Top + topStart,
                                    qWidth,
                                    qHeight,
                                    bitMapInfoPtr,
                                    pixelBuf.Address,
                                    srcX,
                                    srcY,
                                    srcWidth,
                                    srcHeight,
                                    0);
                            }
                            else
                            {
                                const int rasterOp = SRCCOPY;


                                // HALFTONE averages source pixels while the full-size buffer is
                                // scaled to the view.
                                SetStretchBltMode(hdc, StretchMode.STRETCH_HALFTONE);

                                StretchDIBits(hdc,
                                    drawingRect.Left + leftStart,
                                    drawingRect.Top + topStart,
                                    qWidth,
                                    qHeight,
                                    srcX,
                                    photoImage.Height - srcY - srcHeight,
                                    srcWidth,
                                    srcHeight,
                                    pixelBuf.Address,
                                    bitMapInfoPtr,
                                    0,
                                    rasterOp);

                            }

                        }
                        finally
                        {
                            graphics.ReleaseHdc(hdc);
                        }

                        // With the Opaque style nothing else paints outside the image, so the
                        // bands beside it are filled here.
                        if (qWidth < drawingRect.Width || qHeight < drawingRect.Height)
						{
							SolidBrush brush = new SolidBrush (this.BackColor);

							if (qWidth < drawingRect.Width)
							{
								// left
								graphics.FillRectangle (brush,
									drawingRect.Left, drawingRect.Top, leftStart, drawingRect.Height);
								// right
								graphics.FillRectangle (brush,
									qWidth + drawingRect.Left + leftStart, drawingRect.Top,
									drawingRect.Width - qWidth - leftStart, drawingRect.Height);
							}

							if (qHeight < drawingRect.Height)
							{
								// top
								graphics.FillRectangle (brush, 
									drawingRect.Left, drawingRect.Top, 
									drawingRect.Width, topStart);
								// bottom
								graphics.FillRectangle (brush, 
									drawingRect.Left, qHeight + drawingRect.Top + topStart, 
									drawingRect.Width, drawingRect.Height - qHeight - topStart);
							}
						}

						// The bounds assume equal margins on both sides, as centring produces.
						imageBounds = new Rectangle(screenImageOffsetLeft,
							screenImageOffsetTop,
							drawingRect.Width - 2 * screenImageOffsetLeft,
							drawingRect.Height - 2 * screenImageOffsetTop);

						DrawBorderAroundImage(graphics, drawingRect);
					} 
					else
					{
						// This compares the requested position with the one the buffer was last
						// rendered for.
						bool scrolled = this.currentX != this.x || this.currentY != this.y;

                        if (photoImage != null && photoImage.HasBuffer && pixelBuf != null)
                        {
                            // Either we need to refresh the image was moved due to scrolling
                            // or the box moved along the selected image
                            //
                            // both of these coniditions we need to redraw the entire image

                            if (scrolled || forceRefresh || refreshBox)
                            {
                                // The default profile is attached to the image itself before
                                // conversion.
                                if (photoImage.IccProfile == null)
                                    photoImage.SetDefaultColorProfile();

                                if (forceRefresh || scrolled)
                                {
                                    MiscUtils.TraceMsg("-------Image moved or was resized.  Redrawing.");

                                    var rect = new Rectangle(0, 0, drawingRect.Width, drawingRect.Height);
                                    MiscUtils.TraceMsg("Rectangle for {0} is {1}", photoImage.ShortFileName, rect);

                                    try
                                    {
                                        var sr = PreCalculated.Instance.ScalingRatios;
                                        var profile = photoImage.IccProfile;
                                        var expTwo = PreCalculated.Instance.ExponentsOfTwo;

                                        // When the position and the factor both changed, the
                                        // buffer is first re-rendered at the old position with the
                                        // new factor. This happens before the move calls below.
                                        if (this.x != currentX || this.y != currentY)
                                        {
                                            if (this.factor != currentFactor)
                                            {
                                                InteropPM.CopyScaledBitmapFromBufferOptimized(
                                                                             drawingRect.Width,
                                                                             drawingRect.Height,
                                                                             photoImage.Width,
                                                                             photoImage.Height,
                                                                             pixelBufRowStride,
                                                                             photoImage.RowStride,
                                                                             photoImage.SamplesPerPixel,
                                                                             photoImage.BitsPerSample,
                                                                             currentX,
                                                                             currentY,
                                                                             currentX,
                                                                             currentY,
                                                                             ScaledFactor,
                                                                             photoImage.PixelAverage * exposureLevel,
                                                                             pixelBuf,
                                                                             photoImage.ImageBuffer,
                                                                             sr,
																photoImage.IsHdr ? expTwo : null, // pass null expOfTwo for exposed image
                                                                             profile,
                                                                             photoImage.ProfileLen,
                                                QuarevelLib.GetDefaultDisplayProfileName(Screen.FromControl(this)) ?? ""
                                                );
                                            }
                                        }

                                        // When both axes moved, the buffer is brought from
                                        // (currentX, currentY) to (x, y) in two calls. The first
                                        // moves horizontally while holding currentY. The second
                                        // moves vertically from (x, currentY). Each call starts
                                        // where the previous one left the buffer, so the two calls
                                        // must stay in this order.
                                        if (this.x != currentX && this.y != currentY)
                                        {
                                            InteropPM.CopyScaledBitmapFromBufferOptimized(
                                                                         drawingRect.Width,
                                                                         drawingRect.Height,
                                                                         photoImage.Width,
                                                                         photoImage.Height,
                                                                         pixelBufRowStride,
                                                                         photoImage.RowStride,
                                                                         photoImage.SamplesPerPixel,
                                                                         photoImage.BitsPerSample,
                                                                         currentX,
                                                                         currentY,
                                                                         this.x,
                                                                         currentY,
                                                                         ScaledFactor,
                                                                         photoImage.PixelAverage * exposureLevel,
                                                                         pixelBuf,
                                                                         photoImage.ImageBuffer,
                                                                         sr,
                                            photoImage.IsHdr ? expTwo : null, // pass null expOfTwo for exposed image
                                                                         profile,
                                                                         photoImage.ProfileLen,
                                                QuarevelLib.GetDefaultDisplayProfileName(Screen.FromControl(this)) ?? ""
                                                );


                                            InteropPM.CopyScaledBitmapFromBufferOptimized(
                                                                         drawingRect.Width,
                                                                         drawingRect.Height,
                                                                         photoImage.Width,
                                                                         photoImage.Height,
                                                                         pixelBufRowStride,
                                                                         photoImage.RowStride,
                                                                         photoImage.SamplesPerPixel,
                                                                         photoImage.BitsPerSample,
                                                                         this.x,
                                                                         currentY,
                                                                         this.x,
                                                                         this.y,
                                                                         ScaledFactor,
                                                                         photoImage.PixelAverage * exposureLevel,
                                                                         pixelBuf,
                                                                         photoImage.ImageBuffer,
                                                                         sr,
                                            photoImage.IsHdr ? expTwo : null, // pass null expOfTwo for exposed image
                                                                         profile,
                                                                         photoImage.ProfileLen,
                                                QuarevelLib.GetDefaultDisplayProfileName(Screen.FromControl(this)) ?? ""
                                                );
                                        }
                                        else
                                        {
                                            // One call covers a move on a single axis. It also
                                            // covers a forced redraw with no move, where the start
                                            // and end positions are the same.
                                            InteropPM.CopyScaledBitmapFromBufferOptimized(
                                                                         drawingRect.Width,
                                                                         drawingRect.Height,
                                                                         photoImage.Width,
                                                                         photoImage.Height,
                                                                         pixelBufRowStride,
                                                                         photoImage.RowStride,
                                                                         photoImage.SamplesPerPixel,
                                                                         photoImage.BitsPerSample,
                                                                         currentX,
                                                                         currentY,
                                                                         this.x,
                                                                         this.y,
                                                                         ScaledFactor,
                                                                         photoImage.PixelAverage * exposureLevel,
                                                                         pixelBuf,
                                                                         photoImage.ImageBuffer,
                                                                         sr,
                                            photoImage.IsHdr ? expTwo : null, // pass null expOfTwo for exposed image
                                                                         profile,
                                                                         photoImage.ProfileLen,
                                                QuarevelLib.GetDefaultDisplayProfileName(Screen.FromControl(this)) ?? ""
                                                );
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed conversion is logged, and the buffer keeps
                                        // whatever it held.
                                        MiscUtils.TraceMsg("ControlDisplay Caught:\n {0}", ex);
                                        MiscUtils.TraceMsg("Image Dump is:\n{0}", photoImage.GetDebugDump());
                                    }
                                }
                            }
                        }
					}

					// Recording the drawn position and factor is what lets the next paint detect
					// scrolling and zoom changes. This step is skipped when an exception reaches
					// the outer handler, so the next paint renders again.
					forceRefresh = false;
					refreshBox = false;
					currentX = this.x;
					currentY = this.y;
					currentFactor = this.factor;
				}
				catch (Exception ex)
				{
					MiscUtils.TraceMsg ("Error repainting background:\n{0}", ex);
				}

				// In standard mode the buffer already holds the scaled view, so it is copied 1:1.
				if (this.DrawingMode == EDrawingMode.Standard)
				{

					var graphics = g;
					var hdc = isMono ? IntPtr.Zero : graphics.GetHdc();

					if (isMono) DrawDibBufferManaged(graphics, new Rectangle(drawingRect.Left + screenImageOffsetLeft, drawingRect.Top + screenImageOffsetTop, drawingRect.Width, drawingRect.Height), new Rectangle(0, 0, drawingRect.Width, drawingRect.Height), maxWidth, maxHeight, false); else
					try
					{
							const int rasterOp = SRCCOPY;

							SetStretchBltMode (hdc, StretchMode.STRETCH_DELETESCANS);

							// The buffer is top-down and sized to the screen. The
							// drawing-rectangle-sized area from (0, 0) is taken with no vertical
							// flip.
							StretchDIBits (hdc, 
								drawingRect.Left + screenImageOffsetLeft,
								drawingRect.Top + screenImageOffsetTop,
								drawingRect.Width,
								drawingRect.Height,
								0,
								0,
								drawingRect.Width,
								drawingRect.Height,
								pixelBuf.Address,
								bitMapInfoPtr,
								0,
								rasterOp);
					}
					finally 
					{
						graphics.ReleaseHdc(hdc);
					}

                    SolidBrush brush = new SolidBrush (noImageColor);

                    if (screenImageOffsetLeft > 0)
                    {
                        g.FillRectangle (brush, 
                            drawingRect.Left, drawingRect.Top, 
                            screenImageOffsetLeft, drawingRect.Height);
                        // The right band starts one pixel earlier and is one pixel wider, so it
                        // overlaps the image edge by a pixel. The bottom band below does the same.
                        g.FillRectangle (brush, 
                            drawingRect.Width - screenImageOffsetLeft - 1, drawingRect.Top, 
                            screenImageOffsetLeft + 1, drawingRect.Height);
                    }

                    if (screenImageOffsetTop > 0)
                    {
                        g.FillRectangle (brush, 
                            drawingRect.Left, drawingRect.Top, 
                            drawingRect.Width, screenImageOffsetTop);
                        g.FillRectangle (brush, 
                            drawingRect.Left, drawingRect.Height - screenImageOffsetTop - 1, 
                            drawingRect.Width, screenImageOffsetTop + 1);
                    }

                    imageBounds = new Rectangle(screenImageOffsetLeft,
                        screenImageOffsetTop,
                        drawingRect.Width - 2 * screenImageOffsetLeft,
                        drawingRect.Height - 2 * screenImageOffsetTop);

                    DrawBorderAroundImage(g, drawingRect);
				}

                if (highlightPointList != null)
                {
                    foreach (var point in highlightPointList)
                    {
                        Point rightPoint = this.Pixel2Screen(point.Point);
                        // Markers are in pixel space. Those more than 6 screen pixels outside the
                        // drawing rectangle are skipped.
                        if (rightPoint.X + 6 >= 0 && rightPoint.Y + 6 >= 0 && rightPoint.X - 6 < drawingRect.Width &&
                            rightPoint.Y - 6 < drawingRect.Height)
                        {
                            g.FillRectangle(new SolidBrush(point.Color), rightPoint.X - 2, rightPoint.Y - 2, 5, 5);
                            // A 6-wide outline covers 7 pixels and frames the 5-pixel fill with
                            // one pixel on each side.
                            g.DrawRectangle(new Pen(Color.Black), rightPoint.X - 3, rightPoint.Y - 3, 6, 6);
                        }
                    }
                }


                // show the cropping rectangle box
                if (showBox && selectBox != Rectangle.Empty && !boxHidden)
                {
                    // All five rectangles are built in pixel space and converted afterwards.
                    // topRect covers the columns left of the box and botRect the columns right of
                    // it. leftRect is the strip above the box and rightRect the strip below.
                    cropRect = new Rectangle(selectBox.Location, selectBox.Size);

                    Rectangle topRect = new Rectangle(0, 0, cropRect.Left, photoImage.Height);
                    Rectangle botRect = new Rectangle(cropRect.Right, 0, photoImage.Width - cropRect.Right,
                                                        photoImage.Height);
                    Rectangle leftRect = new Rectangle(cropRect.Left, 0, cropRect.Width + 1, cropRect.Top);
                    Rectangle rightRect = new Rectangle(cropRect.Left, cropRect.Bottom, cropRect.Width + 1,
                                                        photoImage.Height - cropRect.Bottom);

                    cropRect = PixelRectToScreen(cropRect);
                    topRect = PixelRectToScreen(topRect);
                    botRect = PixelRectToScreen(botRect);
                    leftRect = PixelRectToScreen(leftRect);
                    rightRect = PixelRectToScreen(rightRect);
                    // UnDrawBox acts only once this holds a non-empty rectangle, so a box must
                    // have been painted at least once.
                    prevDrawRect = cropRect;

                    try
                    {
                        Pen whitePen = new Pen(Color.FromArgb(221, 221, 221), 1);
                        whitePen.DashStyle = DashStyle.Dash;
                        g.DrawRectangle(whitePen, cropRect);

                        // The shade outside the box uses alpha 76 of 255, about 30% black. It is
                        // drawn only when double buffering is enabled.
                        if (EnableDoubleBuffering)
                        {
                            SolidBrush brush = new SolidBrush(Color.FromArgb(76, 0, 0, 0));
                            g.FillRectangle(brush, topRect);
                            g.FillRectangle(brush, botRect);
                            g.FillRectangle(brush, leftRect);
                            g.FillRectangle(brush, rightRect);
                            brush.Dispose();
                        }

                        whitePen.Dispose();
                    }
                    catch (Exception ex)
                    {
                        MiscUtils.TraceMsg("!!!!!!!!!!Got error drawing rectangle: " + ex);
                    }
                }

                //Show the tool path
                if (showPath && selectPath != null)
                {
                    try
                    {
                        Pen whitePen = new Pen(Color.FromArgb(221, 221, 221), 2);
                        whitePen.DashStyle = DashStyle.Custom;
                        // Dash lengths are multiples of the pen width, so with width 2 this gives
                        // 5-pixel dashes and 5-pixel gaps.
                        whitePen.DashPattern = new float[] { 2.5F, 2.5F };
                        g.DrawPath(whitePen, PixelPath2Screen(this.selectPath));
                        whitePen.Dispose();
                    }
                    catch (Exception ex)
                    {
                        MiscUtils.TraceMsg("!!!!!!!!!!Got error drawing rectangle: " + ex);
                    }                    
                }

                // show the ghosting boxes after an undo
                if (showBoxes)
                {
                    DrawGhostingBoxes(g);
                }

                // Show the crosshairs if need be
                if (this.ShowCrosshairs)
                {
                    // The ends are the image edges in pixel space, so the lines stop at the image,
                    // not at the control's edges.
                    Point topCrosshair = Pixel2Screen(new Point(crosshairLocation.X, 0));
                    Point botCrosshair = Pixel2Screen(new Point(crosshairLocation.X, photoImage.Height));
                    Point leftCrosshair = Pixel2Screen(new Point(0, crosshairLocation.Y));
                    Point rightCrosshair = Pixel2Screen(new Point(photoImage.Width, crosshairLocation.Y));
                    Pen redPen = new Pen(Color.FromArgb(255, 0, 0), 1);

                    g.DrawLine(redPen, topCrosshair, botCrosshair);
                    g.DrawLine(redPen, leftCrosshair, rightCrosshair);
                    redPen.Dispose();
                }

                if (EnableDoubleBuffering)
                {
                    e.Graphics.DrawImage(bm, Point.Empty);
                    // Only the Graphics created from bm is disposed. e.Graphics belongs to the
                    // paint event.
                    g.Dispose();
                }
            }

            e.Graphics.Clip = oldClip;
        }

		/// <summary>
		/// Default margin that this control draws within
		/// </summary>
		protected virtual Padding DrawingMargins
		{
			// Subclasses override this to draw within a smaller area.
			get { return new Padding (0, 0, 0, 0); }
		}

		/// <summary>
		/// By how much we want our control to shrink the border, which will then undershoot the
		/// next frame.
		/// </summary>
		protected virtual Padding BorderBounds
		{
			get { return new Padding (0, 0, 0, 0); }
		}


		protected Rectangle DrawingRectangle
		{
			get 
			{ 
				// The rectangle is the control minus the margins: 10 on every side of a 472×336
				// control gives (10, 10, 452, 316).
				var pad = this.DrawingMargins;
                return new Rectangle(
                    pad.Left,
					this.DrawingMargins.Top,
					this.Width - this.DrawingMargins.Left - this.DrawingMargins.Right,
                    this.Height - this.DrawingMargins.Top - this.DrawingMargins.Bottom);
			}
		}

        /// <summary>
        /// Implemented to "swallow" erase messages
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }
        #endregion


        #region Key Handling
		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Keys 1, 2 and 3 switch the drawing mode while the control has focus, rebuilding the
			// display buffer each time.
			if (e.KeyCode == Keys.D1)
			{
				DrawingMode = EDrawingMode.Standard;
			} 
			else if (e.KeyCode == Keys.D2)
			{
				DrawingMode = EDrawingMode.DrawDIB;
			} 
			else if (e.KeyCode == Keys.D3)
			{
				DrawingMode = EDrawingMode.StretchDIB;
			} 

			base.OnKeyDown (e);
        }
		#endregion

		protected override void Dispose( bool disposing )
		{
			// Only the photo is disposed on this path. The pixel buffer and header below are freed
			// on both paths.
			if (disposing)
			{
				// Dispose of nonmemory resources, such as file handles and DB connections.
				if (components != null) 
				{
					components.Dispose();
				}

				if (photoImage != null)
				{
					photoImage.Dispose();
					photoImage = null;
				}

			}

			// Dispose memory resources, called when Dispose(false) or we're in the finalizer.
			if (pixelBuf != null)
			{
				pixelBuf.Dispose();
				pixelBuf = null;
			}

			if (bitMapInfoPtr != System.IntPtr.Zero)
			{
				Marshal.FreeHGlobal(bitMapInfoPtr);
				bitMapInfoPtr = System.IntPtr.Zero;
			}

			base.Dispose( disposing );
        }

		#region Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
        {
            this.Size = new System.Drawing.Size(472, 336);
        }    
        #endregion

        public void Refresh(bool force)
        {
            MiscUtils.TraceMsg("In DisplayableImageControl.Refresh(). force={0}", force.ToString());

            // The flag is only ever set here, never cleared.
            if (force)
                this.forceRefresh = true;

            Refresh();
        }

	}
}
