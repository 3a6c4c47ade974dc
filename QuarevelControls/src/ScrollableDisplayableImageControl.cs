/*
 * Shows a photo from the base DisplayableImageControl with scrollbars, drag panning, mouse-wheel
 * scrolling, Ctrl+wheel zoom and touch pan and zoom. The scrollbars and the image offset are kept
 * in step in both directions. Scrollbar events pan the image through PanToImpl, while PanTo and
 * SetScrollbarPosition move the scrollbars to match an image offset, with ignoreScrollEvents or a
 * detached Scroll handler keeping one from feeding back into the other. SetScrollValues shows,
 * hides and sizes the scrollbars whenever the photo, zoom or control size changes. Wheel messages
 * are caught by an application-wide message filter, registered in the constructor and removed in
 * Dispose, and passed to RaiseMouseWheelEvent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AldeFen;
using Quarevel.Controls.Win32;
using System.ComponentModel;
using Quarevel.Utils;
using GarroLio;
using Quarevel.Controls.Win32.Dialogs;

namespace Quarevel.Controls
{
	/// <summary>
	/// Drag state (dragging, dragPoint, dragImageX/Y) and the scroll-suppression flags are shared
	/// by the mouse, touch and scrollbar handlers, so any new path that moves the image should
	/// respect them.
	/// </summary>
	public class ScrollableDisplayableImageControl : DisplayableImageControl, INotifyPropertyChanged
	{

		#region Events & Delegates

		/// <summary>
		/// Raised only by RaiseMouseWheelEvent after a Ctrl+wheel zoom; OnMouseWheel and plain
		/// wheel scrolling do not raise it.
		/// </summary>
		public event EventHandler MouseWheelScrolled;
		/// <summary>
		/// Called by MouseMessageFilter with screen coordinates. Returning true tells the filter to
		/// swallow the wheel message; false lets normal dispatch continue.
		/// </summary>
		public bool RaiseMouseWheelEvent(MouseEventArgs e)
		{
            // The filter supplies screen coordinates, unlike OnMouseWheel, so they are converted
            // to client coordinates before the hit test.
            Point clientPoint = this.PointToClient(new Point(e.X, e.Y));
            // Only the area left of the vertical bar and above the horizontal bar reacts; the
            // bars' Left and Top bound this area whether or not they are shown.
            if (allowScrolling && clientPoint.X >= 0 && clientPoint.X < scrollVertical.Left && clientPoint.Y >= 0 && clientPoint.Y < scrollHorizontal.Top)
			{

                KScrollBar scrollable = null;
				// Zooms only when Control is the sole modifier; Ctrl+Shift falls through to
				// scrolling.
				if (Control.ModifierKeys == Keys.Control)
				{
					// One notch is 120 units. Each whole notch multiplies by 1.1 (negative delta)
					// or 0.9, and integer division drops partial notches, so a delta under 120
					// leaves the factor at 1. Example: Delta 240 gives 0.81.
					float newFactor = 1;
                    for (int ndx = 0; ndx < Math.Abs(e.Delta / 120); ndx++)
                    {
                        newFactor *= e.Delta < 0 ? 1.1f : 0.9f;
                    }
                    // Dividing by the step means Delta 240 raises the zoom by about 23% (1/0.81),
                    // while Delta -120 lowers it by a factor of 1.1.
                    float fact = ZoomFactor / newFactor;
					if ( fact < MinimumZoomFactor)
					{
						fact = MinimumZoomFactor;
					}
					else if (fact > MaximumZoomFactor)
					{
						fact = MaximumZoomFactor;
					}
					// Goes through the ZoomFactor setter, so SetZoom keeps the view centre and the
					// setter raises PropertyChanged.
					ZoomFactor = fact;
					if ( MouseWheelScrolled != null )
					{
						MouseWheelScrolled(this, new EventArgs());
					}
					return true;
				}
				// The vertical bar wins when both bars are shown. When neither is shown, nothing
				// scrolls and the method returns false.
				if ( scrollHorizontal.Visible  && !scrollVertical.Visible)
				{
                    scrollable = scrollHorizontal;
				}
				else if ( !scrollHorizontal.Visible && scrollVertical.Visible )
				{
                    scrollable = scrollVertical;
				}
				else if ( scrollHorizontal.Visible && scrollVertical.Visible )
				{
                    scrollable = scrollVertical;
				}
                if (scrollable != null)
				{
                    // The raw delta is applied in scrollbar units, so one forward notch (+120)
                    // moves the bar back by 120.
                    int newVal = scrollable.Value - e.Delta;
                    if (newVal < scrollable.Minimum)
						newVal = scrollable.Minimum;
                    // Maximum - LargeChange is the last value at which the thumb still fits, the
                    // same bound that SetHorizontalScrollValue and SetVerticalScrollValue enforce.
                    if (newVal > scrollable.Maximum - scrollable.LargeChange)
						newVal = scrollable.Maximum - scrollable.LargeChange;
                    if (scrollable.Visible)
                    {
                        scrollable.Value = newVal;
						return true;
					}
				}
			}
			return false;
		}

		#endregion Events & Delegates

		#region Constructors/Destructors

		/// <summary>
		/// allowDragging starts false, so dragging stays off until AllowDragging is set.
		/// </summary>
		public ScrollableDisplayableImageControl()
		{
			// InitializeComponent calls virtual calls.  Pay attention!
			allowScrolling = true;

			InitializeComponent();
			// The filter is application-wide, which is why Dispose removes it.
			eventPreFilter = new MouseMessageFilter(this);
			Application.AddMessageFilter(eventPreFilter);
            // Scrolling is the default pan behaviour, which matches touchPanBehaviour's default
            // value of Scroll.
            TouchPanned += new TouchPanEventHandler(ScrollFromTouchPan);
            // The gesture factor multiplies the current zoom before clamping. Example: zoom 2 with
            // factor 1.5 asks for 3, which is then cut to MaximumZoomFactor if that is lower.
            this.TouchZoomed += (object sender, TouchZoomEventArgs args) =>
            {
                float newFactor = this.ZoomFactor * (float)args.Factor;
                if (newFactor < MinimumZoomFactor)
                    newFactor = MinimumZoomFactor;
                else if (newFactor > MaximumZoomFactor)
                    newFactor = MaximumZoomFactor;
                this.ZoomFactor = newFactor;
            };
        }
 		
		#region Component Designer generated code
		/// <summary> Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
        private void InitializeComponent()
        {
            this.scrollHorizontal = new Quarevel.Controls.KScrollBar();
            this.scrollVertical = new Quarevel.Controls.KScrollBar();
            this.pnlCorner = new System.Windows.Forms.Panel();
            this.lblFactor = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // scrollHorizontal
            // 
            this.scrollHorizontal.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.scrollHorizontal.Location = new System.Drawing.Point(0, 320);
            this.scrollHorizontal.Name = "scrollHorizontal";
            this.scrollHorizontal.Size = new System.Drawing.Size(472, 16);
            this.scrollHorizontal.TabIndex = 5;
            this.scrollHorizontal.ValueChanged += new System.EventHandler(this.ScrollValueChanged);
            this.scrollHorizontal.Scroll += new System.Windows.Forms.ScrollEventHandler(this.ScrollScrolled);
            this.scrollHorizontal.Orientation = Quarevel.Controls.EScrollbarOrientation.Horizontal;
            //
            // scrollVertical
            //
            this.scrollVertical.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.scrollVertical.Location = new System.Drawing.Point(472, 0);
            this.scrollVertical.Name = "scrollVertical";
            this.scrollVertical.Size = new System.Drawing.Size(16, 320);
            this.scrollVertical.TabIndex = 4;
            this.scrollVertical.ValueChanged += new System.EventHandler(this.ScrollValueChanged);
            this.scrollVertical.Scroll += new System.Windows.Forms.ScrollEventHandler(this.ScrollScrolled);
            // 
            // pnlCorner
            // 
            this.pnlCorner.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlCorner.Location = new System.Drawing.Point(472, 320);
            this.pnlCorner.Name = "pnlCorner";
            this.pnlCorner.Size = new System.Drawing.Size(16, 16);
            this.pnlCorner.TabIndex = 7;
            this.Controls.Add(pnlCorner);
            this.Controls.Add(this.scrollHorizontal);
            this.Controls.Add(this.scrollVertical);
            this.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
            this.Name = "ScrollableDisplayableImageControl2";
            this.Size = new System.Drawing.Size(488, 336);
            this.ImageMouseMove += new System.Windows.Forms.MouseEventHandler(this.TranslateImageMouseMove);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.TranslateImageMouseDown);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.TranslateImageMouseUp);
            this.SizeChanged += new System.EventHandler(this.ControlSizeChanged);
            this.ResumeLayout(false);
 
        }
        #endregion

        #region Scroll scripting control implementation
        /// <summary>
        /// Sets the scrollbars using our current width and height.
        /// </summary>
        public void UpdateScrollbars()
        {
            // ignoreScrollEvents stops the value changes made by SetScrollValues from panning
            // through ScrollValueChanged; the single PanTo afterwards pans to the final position.
            // The finally block ensures an exception cannot leave scroll events suppressed.
            try
            {
                ignoreScrollEvents = true;
                SetScrollValues(false);
            }
            finally
            {
                ignoreScrollEvents = false;
            }
            this.PanTo(this.ScrollHorizontalValue, this.ScrollVerticalValue);
        }

        /// <summary>
        /// Gets whether the horizontal scrollbar is present
        /// </summary>
        /// <returns></returns>
        public bool HasHorizontalScrollbar
        {
            get { return scrollHorizontal.Visible; }
        }

        /// <summary>
        /// Gets whether the vertical scrollbar is present
        /// </summary>
        /// <returns></returns>
        public bool HasVerticalScrollbar
        {
            get { return scrollVertical.Visible; }
        }


        /// <summary>
        /// Gives callers direct access to the scrollbar. Setting its Value pans the image through
        /// ScrollValueChanged unless a drag or ignoreScrollEvents is active.
        /// </summary>
        public KScrollBar VerticalScrollbar
        {
            get { return scrollVertical; }
        }

        public KScrollBar HorizontalScrollbar
        {
            get { return scrollHorizontal; }
        }

        #endregion

		#endregion Constructors/Destructors

		#region Properties

        /// <summary>
        /// Reads the zoom held by the base class; the setter routes every change through SetZoom.
        /// </summary>
        public override float ZoomFactor
        {
            get
            {
                return base.ZoomFactor;
            }
            set
            {
                // Changes under 0.001 are ignored, so setting the same value again neither
                // re-zooms nor raises PropertyChanged. SetZoom may clamp the value, so the stored
                // zoom can differ from the one passed in.
                if (System.Math.Abs(ZoomFactor - value) < 0.001)
                    return;
                this.SetZoom(value);
                MiscUtils.TraceMsg("Setting Zoom to {0}", value);
                this.OnPropertyChanged(new PropertyChangedEventArgs("ZoomFactor"));
            }
        }

		/// <summary>
		/// Focus on either scrollbar counts as focus on this control.
		/// </summary>
		public override bool Focused
		{
			get { return base.Focused || scrollHorizontal.Focused || scrollVertical.Focused; }
		}

		/// <summary> Enable/disable dragging.</summary>
		public bool AllowDragging
		{
			get { return allowDragging; }
			set { allowDragging = value; }
		}

		/// <summary> Enable/disable scrolling.</summary>
		public bool AllowScrolling
		{
			// Also switches the scrollbars' own wheel handling, so a disabled control does not
			// scroll through its bars either.
			get { return allowScrolling; }
			set 
			{ 
				allowScrolling = value;
				scrollHorizontal.AllowMouseWheelEvents = value;
				scrollVertical.AllowMouseWheelEvents = value;
			}
		}

        /// <summary>
        /// Exactly one of the two pan handlers stays subscribed. Removing a new delegate instance
        /// works because delegates compare equal by target and method, and removing one that is not
        /// subscribed does nothing, so setting the same value twice does not subscribe it twice.
        /// </summary>
        public TouchPanBehaviourType TouchPanBehaviour
        {
            get { return touchPanBehaviour; }
            set
            {
                touchPanBehaviour = value;
                // Remove any current behavior and install the new one
                if (value == TouchPanBehaviourType.MouseDrag)
                {
                    this.TouchPanned -= new TouchPanEventHandler(ScrollFromTouchPan);
                    this.TouchPanned += new TouchPanEventHandler(SimulateMouseDragFromTouchPan);
                    AllowPanInertia = false;
                }
                else
                {
                    this.TouchPanned -= new TouchPanEventHandler(SimulateMouseDragFromTouchPan);
                    this.TouchPanned += new TouchPanEventHandler(ScrollFromTouchPan);
                    AllowPanInertia = true;
                }
            }
        }
        
        /// <summary>
        /// Returns this control itself, seen as its base type.
        /// </summary>
        public DisplayableImageControl DisplayImage
		{
            get { return this; }
		}

        /// <summary>
        /// When true, SetZoom skips SetScrollValues and the caller must update the scrollbars.
        /// Setting it back to false recalculates them at once.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool ManualScrollbarRefreshOnZoom
        {
            get { return this.manualScrollbarRefreshOnZoom; }
            set
            {
                this.manualScrollbarRefreshOnZoom = value;
                if (!this.manualScrollbarRefreshOnZoom)
                    this.SetScrollValues(false);
            }
        }

        /// <summary>
        /// The visible viewport of the image being displayed, specified in zoomed coordinates
        /// </summary>
        public Rectangle ViewPort
        {
            // Scroll offsets and client sizes are divided by ZoomFactor and rounded with +0.5,
            // which gives image-pixel values. Example: offset 300, zoom 2 and client width 470
            // give X 150 and width 235. A hidden scrollbar gives an origin of 0.
            get
            {
                return new Rectangle(
                    scrollHorizontal.Visible ? (int)(this.ScrollHorizontalValue / this.ZoomFactor + 0.5f) : 0,
                    scrollVertical.Visible ? (int)(ScrollVerticalValue / this.ZoomFactor + 0.5f) : 0,
                    (int)(ClientImageWidth / this.ZoomFactor + 0.5f),
                    (int)(ClientImageHeight / this.ZoomFactor + 0.5f));
            }
        }

        // The margin of the display control that the image cannot coverer.  It is left empty
        // for scrollbars.  If we have a border, we have decided not to mess with this.
        protected override Padding DrawingMargins
        {
            // Without a border, the right and bottom margins reserve the visible scrollbars'
            // thickness minus one pixel.
            get
            {
                if (this.HasBorder)
                    return new Padding(0, 0, this.AllowScrolling ? this.Width : 0, 0);
                else
                    return new Padding(0, 0, this.scrollVertical.Visible ? this.scrollVertical.Thickness - 1 : 0, this.scrollHorizontal.Visible ? this.scrollHorizontal.Thickness - 1 : 0);
            }
        }

        /// <summary>
        /// ScrollFromTouchPan uses this to leave the scrollbar strips out of the touch-pan area.
        /// </summary>
        protected Padding BorderBounds
        {
            get
            {
                if (this.HasBorder)
                    return new Padding(0, 0, this.scrollVertical.Visible ? this.scrollVertical.Thickness - 1 : 0, this.scrollHorizontal.Visible ? this.scrollHorizontal.Thickness - 1 : 0);
                else
                    return new Padding(0, 0, this.scrollVertical.Visible ? this.scrollVertical.Thickness - 1 : 0, this.scrollHorizontal.Visible ? this.scrollHorizontal.Thickness - 1 : 0);
            }
        }

		#endregion Properties

		#region Methods
		/// <summary>
		/// Marshals to the UI thread first. Scroll positions reset to 0 only when the photo is
		/// cleared, is the first photo, or changes size, so a same-size replacement keeps the
		/// current view. The scrollbars are recalculated after the base has stored the photo.
		/// </summary>
		public override void SetPhotoImage(PhotoImage photoImage)
		{
			if (InvokeRequired)
			{
				this.Invoke(new SetPhotoHandler(SetPhotoImage), new object[] { photoImage });
				return;
			}

            if (photoImage == null || Photo == null || photoImage.Size != Photo.Size)
            {
                this.scrollHorizontal.Value = 0;
                this.scrollVertical.Value = 0;
            }
			base.SetPhotoImage(photoImage);
			this.SetScrollValues(false);
		}

		/// <summary>
		/// Uses the same logic as RaiseMouseWheelEvent, but with client coordinates, without
		/// returning a result and without raising MouseWheelScrolled. base.OnMouseWheel runs only
		/// inside the image area.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (allowScrolling && e.X >= 0 && e.X < this.scrollVertical.Left && e.Y >= 0 && e.Y < scrollHorizontal.Top )
			{
				base.OnMouseWheel (e);

                KScrollBar scrollable = null;
				if (Control.ModifierKeys == Keys.Control)
				{
					float newFactor = 1;
                    for (int ndx = 0; ndx < Math.Abs(e.Delta / 120); ndx++)
                    {
                        newFactor *= e.Delta < 0 ? 1.1f : 0.9f;
                    }
                    float fact = ZoomFactor / newFactor;
					if ( fact < MinimumZoomFactor)
					{
						fact = MinimumZoomFactor;
					}
					else if (fact > MaximumZoomFactor)
					{
						fact = MaximumZoomFactor;
					}
					ZoomFactor = fact;
					return;
				}
				if ( scrollHorizontal.Visible  && !scrollVertical.Visible)
				{
					scrollable = scrollHorizontal;
				}
				else if ( !scrollHorizontal.Visible && scrollVertical.Visible )
				{
					scrollable = scrollVertical;
				}
				else if ( scrollHorizontal.Visible && scrollVertical.Visible )
				{
					scrollable = scrollVertical;
				}
                if (scrollable != null)
				{
                    int newVal = scrollable.Value - e.Delta;
                    if (newVal < scrollable.Minimum)
                        newVal = scrollable.Minimum;
                    if (newVal > scrollable.Maximum - scrollable.LargeChange)
                        newVal = scrollable.Maximum - scrollable.LargeChange;
                    if (scrollable.Visible)
                    {
                        scrollable.Value = newVal;
                    }
				}
			}
		}

        /// <summary>
        /// Any mouse button starts a drag. The press point and the scroll offset at that moment are
        /// the reference that OnMouseMove measures from.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!this.AllowDragging)
                return;
            this.dragging = true;
            this.dragPoint = new Point(e.X, e.Y);
            this.dragImageX = this.ScrollHorizontalValue;
            this.dragImageY = this.ScrollVerticalValue;
            MiscUtils.TraceMsg("Point is: {0}", this.dragPoint);
            MiscUtils.TraceMsg("Horiz: {0}  Vert: {1}", this.ScrollHorizontalValue, this.ScrollVerticalValue);
        }

        /// <summary>
        /// Clamps the requested offset to between the bar's Minimum and the image size less the
        /// client size, sets only enabled bars, then pans to the offset read back from the bars, so
        /// the image lands where the scrollbar says. Turning dragging off mid-drag ends the drag
        /// here.
        /// </summary>
        private void HandleDragging(int newX, int newY)
        {
            if (!AllowDragging)
            {
                this.dragging = false;
                return;
            }
            if (newX > this.ScrollHorizontalMaximum)
                newX = this.ScrollHorizontalMaximum;
            else if (newX < this.scrollHorizontal.Minimum)
                newX = this.scrollHorizontal.Minimum;
            if (newY > this.ScrollVerticalMaximum)
                newY = this.ScrollVerticalMaximum;
            else if (newY < this.scrollVertical.Minimum)
                newY = this.scrollVertical.Minimum;

            if (this.scrollHorizontal.Enabled)
                this.ScrollHorizontalValue = newX;
            if (this.scrollVertical.Enabled)
                this.ScrollVerticalValue = newY;
            MiscUtils.TraceMsg("Horiz: {0}  Vert: {1}", ScrollHorizontalValue, ScrollVerticalValue);

            this.PanToImpl(ScrollHorizontalValue, ScrollVerticalValue);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (this.dragging)
            {
                // The image follows the pointer. Example: dragImageX 200, press at x 50 and
                // pointer now at x 80 give newX 170.
                int newX = this.dragImageX - (e.X - this.dragPoint.X);
                int newY = this.dragImageY - (e.Y - this.dragPoint.Y);
                this.HandleDragging(newX, newY);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            this.dragging = false;
        }

        #region Delegate implementations


        /// <summary>
        /// These events carry coordinates converted by Screen2Pixel through the TranslateImage*
        /// handlers subscribed in InitializeComponent.
        /// </summary>
        public event MouseEventHandler ImageAbsoluteMouseMove;
		public event MouseEventHandler ImageAbsoluteMouseDown;
		public event MouseEventHandler ImageAbsoluteMouseUp;
        public event TouchPanEventHandler ImageAbsoluteTouchPan;

        /// <summary>
        /// These forward straight to MouseDown and MouseUp, so handlers get control coordinates,
        /// not converted ones.
        /// </summary>
        public event MouseEventHandler ImageMouseDown
        {
            add { this.MouseDown += value; }
            remove { this.MouseDown -= value; }
        }

        public event MouseEventHandler ImageMouseUp
        {
            add { this.MouseUp += value; }
            remove { this.MouseUp -= value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        /// <summary>
        /// A RequestControlSize handler may replace NewSize; SetZoom then resizes the control to it
        /// before computing the new view.
        /// </summary>
        public class RequestControlSizeEventArgs : EventArgs
        {
            public float NewFactor;
            public Size NewSize;

            public RequestControlSizeEventArgs(float newFactor, Size newSize)
            {
                this.NewFactor = newFactor;
                this.NewSize = newSize;
            }
        }

        public delegate void RequestControlSizeEventHandler(Object sender, RequestControlSizeEventArgs e);

        public event RequestControlSizeEventHandler RequestControlSize;
        protected void OnRequestControlSize(RequestControlSizeEventArgs e)
        {
            if (RequestControlSize != null)
                RequestControlSize(this, e);
        }

        #endregion Delegate Implementations

        /// <summary>
        /// Scroll is not gated by ignoreScrollEvents; SetScrollbarPosition detaches this handler
        /// instead while it moves the bars.
        /// </summary>
        private void ScrollScrolled(Object sender, ScrollEventArgs e)
        {
            this.PanToImpl(this.ScrollHorizontalValue, this.ScrollVerticalValue);
        }

        private void ScrollValueChanged(Object sender, EventArgs e)
        {
            // During a drag, HandleDragging pans by itself, so panning here as well would pan
            // twice.
            if (dragging || ignoreScrollEvents)
                return;
            this.PanToImpl(this.ScrollHorizontalValue, this.ScrollVerticalValue);
        }


        private void ControlSizeChanged(Object sender, EventArgs e)
        {
            // Passing HasBorder as resizeEvent means that, with a border, SetScrollValues leaves
            // bar sizes to UpdateScrollsWithBorder and refreshes the control itself.
            this.SetScrollValues(this.HasBorder);
            this.UpdateScrollsWithBorder(false);
            // The image is drawn again for the new size, so a newly shown strip is not left black.
            this.forceRefresh = true;
        }
		#endregion Methods

        #region Scroll positioning

        /// <summary>
        /// Does nothing without a border. Otherwise it lays out whichever bars are visible inside
        /// the border using the base's imageBounds. Above 100% DPI (ratio over 1.001) it takes 2 or
        /// 4 extra pixels off lengths and positions.
        /// </summary>
        public void UpdateScrollsWithBorder(bool refresh)
        {
            if (!HasBorder)
                return;
            if (scrollVertical.Visible && !scrollHorizontal.Visible)
            {
                scrollVertical.Left = this.imageBounds.Left + this.imageBounds.Width - this.scrollVertical.Width - this.BorderWidth;
                scrollVertical.Top = this.BorderWidth;
                scrollVertical.Height = this.Height - 2 * this.BorderWidth;
                if (this.scrollVertical.Right > this.Width)
                    this.scrollVertical.Left = this.Width - this.scrollVertical.Width;
            }
            else if (!scrollVertical.Visible && scrollHorizontal.Visible)
            {
                scrollHorizontal.Top = this.imageBounds.Top + this.imageBounds.Height - this.scrollHorizontal.Height - this.BorderWidth;
                scrollHorizontal.Left = this.BorderWidth;
                scrollHorizontal.Width = this.Width - 2 * this.BorderWidth;
                if (scrollHorizontal.Bottom > this.Height)
                    this.scrollHorizontal.Top = this.Height - this.scrollHorizontal.Height;
            }
            else if (scrollVertical.Visible && scrollHorizontal.Visible)
            {
                // When the image is centred vertically, its top offset is used as a margin above
                // and below the vertical bar.
                int topMargin = this.CenterImageVertical ? this.imageBounds.Top : 0;
                scrollVertical.Left = this.Width - this.scrollVertical.Width - this.BorderWidth - this.imageBounds.Left;
                scrollVertical.Top = this.BorderWidth + topMargin;
                scrollVertical.Height = this.Height - 2 * this.BorderWidth - this.scrollVertical.Thickness - 2 * topMargin - (GraphicsUtils.DpiRatioX > 1.001f ? 2 : 0);
                if ( GraphicsUtils.DpiRatioX > 1.001f )
                    scrollHorizontal.Top = topMargin + this.imageBounds.Height - this.scrollHorizontal.Height - this.BorderWidth;
                else
                    scrollHorizontal.Top = topMargin + this.Height - this.scrollHorizontal.Height - this.BorderWidth;
                scrollHorizontal.Left = this.BorderWidth + this.imageBounds.Left;
                scrollHorizontal.Width = this.Width - 2 * this.BorderWidth - this.scrollHorizontal.Thickness - 2 * this.imageBounds.Left - (GraphicsUtils.DpiRatioX > 1.001f ? 2 : 0);
                pnlCorner.Left = this.Width - this.scrollVertical.Thickness - this.BorderWidth - this.imageBounds.Left - (GraphicsUtils.DpiRatioX > 1.001f ? 4 : 0);
                pnlCorner.Top = this.Height - this.scrollHorizontal.Thickness - this.BorderWidth - topMargin - (GraphicsUtils.DpiRatioX > 1.001f ? 4 : 0);
            }
            if (refresh)
            {
                this.forceRefresh = true;
                this.Refresh();
            }
        }

        /// <summary>
        /// Builds new event arguments with the converted point and keeps the button, click count
        /// and delta. A null handler means no subscribers.
        /// </summary>
        private void TranslateMouseEvent(MouseEventHandler evt, Object sender, MouseEventArgs me)
        {
            Point p = this.Screen2Pixel(new Point(me.X, me.Y));
            MouseEventArgs ma = new MouseEventArgs(me.Button, me.Clicks, p.X, p.Y, me.Delta);
            if (evt != null)
                evt(sender, ma);
        }
		private void TranslateImageMouseMove(Object sender, MouseEventArgs e)
		{
            Console.WriteLine("TranslateMouseMove: {0},{1}", e.X, e.Y);
			TranslateMouseEvent(ImageAbsoluteMouseMove, sender, e);
		}

        private void TranslateImageMouseUp(Object sender, MouseEventArgs e)
        {
            TranslateMouseEvent(ImageAbsoluteMouseUp, sender, e);
        }

		private void TranslateImageMouseDown(Object sender, MouseEventArgs e)
		{
			TranslateMouseEvent(ImageAbsoluteMouseDown, sender, e);
		}

        /// <summary>
        /// Converts the pan position the same way as TranslateMouseEvent and keeps the offset and
        /// gesture flags unchanged.
        /// </summary>
        private void TranslateImagePan(Object sender, TouchPanEventArgs e)
        {
            Point p = this.Screen2Pixel(new Point(e.NewPosition.X, e.NewPosition.Y));
            TouchPanEventArgs tpa = new TouchPanEventArgs(p, e.Offset, e.TwoFinger, e.GestureFinished);
            if (ImageAbsoluteTouchPan != null)
                ImageAbsoluteTouchPan(sender, tpa);
        }

        /// <summary>
        /// The -2 and BorderBounds keep touches on the scrollbar strips from panning. Offset is
        /// subtracted from each scrollbar's own Value, and HandleDragging clamps the result and
        /// applies it as the image offset.
        /// </summary>
        private void ScrollFromTouchPan(Object sender, TouchPanEventArgs args)
        {
            if (args.NewPosition.X >= this.BorderBounds.Left 
             && args.NewPosition.X <= this.Width - this.BorderBounds.Right - 2
             && args.NewPosition.Y >= this.BorderBounds.Top
             && args.NewPosition.Y <= this.Height - this.BorderBounds.Bottom - 2)
            {
                if (!dragging)
                    dragPoint = args.StartPosition;

                this.HandleDragging(this.scrollHorizontal.Value - args.Offset.X, this.scrollVertical.Value - args.Offset.Y);
                // dragging stays true for the whole gesture so that ScrollValueChanged does not
                // pan a second time; the final event clears it.
                if (args.GestureFinished)
                    this.dragging = false;
                else
                    this.dragging = true;
            }
        }

        /// <summary>
        /// Set between the simulated mouse-down and the gesture's end.
        /// </summary>
        bool touchPanning = false;
        /// <summary>
        /// Replays a touch pan as a left-button drag: mouse-down on the first event, a move on
        /// every event, and mouse-up when the gesture finishes. Drag panning therefore happens only
        /// if AllowDragging is true.
        /// </summary>
        private void SimulateMouseDragFromTouchPan(Object sender, TouchPanEventArgs args)
        {
            MouseEventArgs mea = new MouseEventArgs(MouseButtons.Left, 0, args.NewPosition.X, args.NewPosition.Y, 0);
            if (!touchPanning)
            {
                touchPanning = true;
                this.OnMouseDown(mea);
            }
            this.OnMouseMove(mea);
            if (args.GestureFinished)
            {
                touchPanning = false;
                this.OnMouseUp(mea);
            }
 
       }

        private int ClientImageWidth
        {
            get
            {
                // Client width less the vertical bar when it is shown, floored at 0.
                int clientWidth = this.ClientSize.Width - (this.scrollVertical.Visible ? this.scrollVertical.Width : 0);
                return clientWidth > 0 ? clientWidth : 0;
            }
        }

        private int ClientImageHeight
        {
            get
            {
                int clientHeight = this.ClientSize.Height - (this.scrollHorizontal.Visible ? this.scrollHorizontal.Height : 0); 
                return clientHeight > 0 ? clientHeight : 0;
            }
        }

        public Size ClientImageSize
        {
            get
            {
                // On an axis with a scrollbar, the size is the client area. Otherwise it is the
                // photo size plus the border on both sides.
                return new Size(this.HasHorizontalScrollbar ? this.ClientImageWidth : this.Photo.Width + 2 * BorderWidth, 
                                this.HasVerticalScrollbar ? this.ClientImageHeight : this.Photo.Height + 2 * BorderWidth);
            }
        }

        /// <summary>
        /// Converts between scrollbar units and the image offset in zoomed pixels. After
        /// SetHorizontalScrollValue, Maximum - LargeChange equals ImageWidth - ClientImageWidth, so
        /// the ratio is 1. Example: image 1000 and client 400 give a range of 600, and value 300
        /// maps to 300. The getter returns 0 when the bar is hidden; the setter does not check
        /// that.
        /// </summary>
        private int ScrollHorizontalValue
		{
			get 
			{ 
				if (!this.scrollHorizontal.Visible)
					return 0;
				if (this.ClientImageWidth <= this.ImageWidth)
				{
					return (int)(this.scrollHorizontal.Value * (float)(ImageWidth - this.ClientImageWidth) / (this.scrollHorizontal.Maximum - this.scrollHorizontal.LargeChange));
 				}
				else
					return 0;
			}
			set
			{
				if (ClientImageWidth <= ImageWidth)
 					scrollHorizontal.Value = (int)(value / (float)(ImageWidth - ClientImageWidth) * (scrollHorizontal.Maximum - scrollHorizontal.LargeChange));
 				else
					scrollHorizontal.Value = 0;
			}
		}

		/// <summary>
		/// Largest image offset on the x axis; it is negative when the image is narrower than the
		/// view.
		/// </summary>
		private int ScrollHorizontalMaximum
		{
			get { return ImageWidth - ClientImageWidth; }
		}
		private int ScrollVerticalValue
		{
			get 
			{ 
				if (!scrollVertical.Visible)
					return 0;
				if (ClientImageHeight <= ImageHeight)
					return (int)(scrollVertical.Value * (float)(ImageHeight - ClientImageHeight) / (float)(scrollVertical.Maximum - scrollVertical.LargeChange));
				else
					return 0;
			}
			set
			{
				if (ClientImageHeight <= ImageHeight)
					scrollVertical.Value = (int)(value / (float)(ImageHeight - ClientImageHeight) * (scrollVertical.Maximum - scrollVertical.LargeChange));
				else
					scrollVertical.Value = 0;
			}
		}

		private int ScrollVerticalMaximum
		{
			get { return ImageHeight - ClientImageHeight; }
		}

        // Perform a pan and then set the scrollbar from the pan
        public void PanTo(int x, int y)
		{
            try
            {
                this.ignoreScrollEvents = true;
                this.PanToImpl(x, y);
                this.SetScrollbarPosition(x, y);
            }
            finally
            {
                this.ignoreScrollEvents = false;
            }
		}

        /// <summary>
        /// Clamps to the valid offset range. The Scroll handlers are detached while the values
        /// change, then the image is panned to the value read back from the bars, which can differ
        /// from x and y after clamping and rounding.
        /// </summary>
        private void SetScrollbarPosition(int x, int y)
        {
			if (x > ScrollHorizontalMaximum)
				x = ScrollHorizontalMaximum;
			else if (x < scrollHorizontal.Minimum)
				x = scrollHorizontal.Minimum;
			if (y > ScrollVerticalMaximum)
				y = ScrollVerticalMaximum;
			else if (y < scrollVertical.Minimum)
				y = scrollVertical.Minimum;
            this.scrollHorizontal.Scroll -= new ScrollEventHandler(ScrollScrolled);
            this.scrollVertical.Scroll -= new ScrollEventHandler(ScrollScrolled);
			if (scrollHorizontal.Enabled) 
				ScrollHorizontalValue = x;
			if (scrollVertical.Enabled)
				ScrollVerticalValue = y;
			PanToImpl(ScrollHorizontalValue, ScrollVerticalValue);
            this.scrollHorizontal.Scroll += new ScrollEventHandler(ScrollScrolled);
            this.scrollVertical.Scroll += new ScrollEventHandler(ScrollScrolled);
        }

        /// <summary>
        /// All panning in this control reaches the base SetNewImagePosition through here.
        /// </summary>
        private void PanToImpl(int x, int y)
		{
            this.SetNewImagePosition(x, y);
		}

		private void SetHorizontalScrollValue()
		{
            // Only acts with a photo and a non-empty client area. The vertical variant has no such
            // guard.
            if (this.Photo != null && ClientImageWidth > 0 && ClientImageHeight > 0)
			{
				MiscUtils.TraceMsg("ImageWidth={0}, ClientWidth={1}", ImageWidth, ClientImageWidth);
                // With Maximum equal to ImageWidth and LargeChange equal to the visible width, the
                // thumb shows the visible fraction. The value is pulled back so the thumb still
                // fits after the view grows.
                if (ImageWidth > ClientImageWidth)
				{
					scrollHorizontal.Maximum = ImageWidth;
					scrollHorizontal.LargeChange = ClientImageWidth;
					scrollHorizontal.Enabled = true;
					scrollHorizontal.Visible = true;
					// SetScrollValues decides the corner panel and bar lengths from these flags
					// rather than from Visible.
					scrollHorizontalVisible = true;
					if (scrollHorizontal.Value + scrollHorizontal.LargeChange > scrollHorizontal.Maximum)
						scrollHorizontal.Value = scrollHorizontal.Maximum - scrollHorizontal.LargeChange;
				}
				else 
				{
					scrollHorizontal.Value = 0;
					scrollHorizontal.Enabled = false;
					scrollHorizontal.Visible = false;
					scrollHorizontalVisible = false;
				}
			}
		}

        /// <summary>
        /// Puts each visible bar at half its offset range. It calls no pan method itself.
        /// </summary>
        public void CenterPreviewInScrollbars()
        {
            if (scrollVertical != null && scrollVertical.Visible)
                ScrollVerticalValue = ScrollVerticalMaximum / 2;
            if (scrollHorizontal != null && scrollHorizontal.Visible)
                ScrollHorizontalValue = ScrollHorizontalMaximum / 2;
        }

		/// <summary>
		/// Mirrors SetHorizontalScrollValue for height, without the photo and client-size guard.
		/// </summary>
		private void SetVerticalScrollValue()
		{
			MiscUtils.TraceMsg("ImageHeight={0}, ClientHeight={1}", ImageHeight, ClientImageHeight);
			if (ImageHeight > ClientImageHeight)
			{
				scrollVertical.Maximum = ImageHeight;
				scrollVertical.LargeChange = ClientImageHeight;
				scrollVertical.Enabled = true;
				scrollVertical.Visible = true;
				scrollVerticalVisible = true;
				if (scrollVertical.Value + scrollVertical.LargeChange > scrollVertical.Maximum)
					scrollVertical.Value = scrollVertical.Maximum - scrollVertical.LargeChange;
			}
			else 
			{
				scrollVertical.Value = 0;
				scrollVertical.Enabled = false;
				scrollVertical.Visible = false;
				scrollVerticalVisible = false;
			}
		}

        public Color CornerBackColor
        {
            get { return pnlCorner.BackColor;  }
            set { pnlCorner.BackColor = value; }
        }
		
		private bool settingScrollValues = false;
		private bool disableSetScrollValues = false;
		/// <summary>
		/// Set by the first SetScrollValues call that finds a photo and a client area. The DPI
		/// scaling of bar thickness is skipped if that call is a resize.
		/// </summary>
		private bool scrollExpanded = false;

        /// <summary>
        /// Marshals to the UI thread and does nothing without a photo or with an empty client area.
        /// On a resize event it leaves bar lengths alone and forces a refresh at the end.
        /// </summary>
        private void SetScrollValues(bool resizeEvent)
        {
            if (this.disableSetScrollValues)
                return;
            if (InvokeRequired)
            {
                this.Invoke(new SetScrollValuesHandler(SetScrollValues), new object[] { resizeEvent } );
                return;
            }


			// Expand scrollbars for dpi settings and restore to 100%
            if (Photo != null && ClientImageWidth > 0 && ClientImageHeight > 0)
            {
				if (scrollExpanded == false )
				{
					if (!resizeEvent)
					{
						using (Graphics graphics = Graphics.FromHwnd(Handle))
						{
							// Scales bar thickness from the 96-DPI design size. Example: 16 at 144
							// DPI becomes 24.
							scrollVertical.Width = (int)(scrollVertical.Width * graphics.DpiX / 96);
							scrollHorizontal.Height = (int)(scrollHorizontal.Height * graphics.DpiY / 96);
						}
					}
					scrollExpanded = true;
				}

				// When the whole image fits the full client area, both bars are hidden and reset
				// first, so the passes below measure without them.
				if (ImageHeight <= ClientSize.Height)
				{
					if (ImageWidth <= ClientSize.Width)
					{
						this.scrollVertical.Value = 0;
						this.scrollHorizontal.Value = 0;
						this.scrollVertical.Enabled = this.scrollVertical.Visible = scrollVerticalVisible = false;
						this.scrollHorizontal.Enabled = this.scrollHorizontal.Visible = scrollHorizontalVisible = false;
					}
				}
                // Each pass is run twice because showing one bar shrinks the room for the other.
                // Example: a 500x330 image in 488x336 shows the horizontal bar (500 > 488), which
                // leaves a height of 320, so the vertical bar is shown (330 > 320). The second
                // horizontal pass then corrects LargeChange to 472.
                this.SetHorizontalScrollValue();
                this.SetVerticalScrollValue();
                this.SetHorizontalScrollValue();
                this.SetVerticalScrollValue();
                if (scrollHorizontalVisible && scrollVerticalVisible)
				{
					// The corner square is 16 pixels scaled by the DPI ratios.
					pnlCorner.Size = new Size((int)(16 * GraphicsUtils.DpiRatioX), (int)(16 * GraphicsUtils.DpiRatioY));
					if (!resizeEvent)
					{
                        // With a border, the bars and the corner panel are pulled in by twice the
                        // border width.
                        int adjacency = this.HasBorder ? 2 * this.BorderWidth : (int)0;
						scrollVertical.Height = ClientSize.Height - pnlCorner.Height - adjacency;
						scrollHorizontal.Width = ClientSize.Width - pnlCorner.Width - adjacency;
						pnlCorner.Left = scrollHorizontal.Right - adjacency;
						pnlCorner.Top = scrollVertical.Bottom - adjacency;
					}
					pnlCorner.Visible = true;
				}
				else
				{
					pnlCorner.Visible = false;
					if (scrollHorizontalVisible)
					{
						if (!resizeEvent)
							scrollHorizontal.Width = ClientSize.Width;
					}
					else if (scrollVerticalVisible)
					{
						if (!resizeEvent)
							scrollVertical.Height = ClientSize.Height;
					}
				}
				if (resizeEvent)
				{
                    this.forceRefresh = true;
					this.Refresh();
				}
			}
		}
		#endregion
	
        #region Privates
        /// <summary>
        /// Kept so Dispose can unregister it.
        /// </summary>
        private MouseMessageFilter eventPreFilter;
        private KScrollBar scrollHorizontal;
        private KScrollBar scrollVertical;
        private System.Windows.Forms.Panel pnlCorner;
        private System.Windows.Forms.Label lblFactor;
        private bool allowDragging;
        private bool dragging;
        private bool allowScrolling;
        private TouchPanBehaviourType touchPanBehaviour;
        /// <summary>
        /// Pointer position at drag start, paired with dragImageX and dragImageY, the scroll
        /// offsets at that moment.
        /// </summary>
        private Point dragPoint;
        private int dragImageX;
        private int dragImageY;
        /// <summary>
        /// While true, ScrollValueChanged does not pan; it is set around programmatic scrollbar
        /// updates.
        /// </summary>
        private bool ignoreScrollEvents;
        private bool manualScrollbarRefreshOnZoom;
        private bool scrollHorizontalVisible;
        private bool scrollVerticalVisible;

        protected override void Dispose(bool disposing)
        {
            // Otherwise the application would keep passing messages to this disposed control
            // through the filter.
            Application.RemoveMessageFilter(this.eventPreFilter);
            base.Dispose(disposing);
        }
        #endregion Privates


		/// <summary>
		/// Keeps the centre of the view fixed while zooming. ViewPort is read before
		/// SetZoomWithoutRefresh, so it still reflects the old zoom. Example: ViewPort
		/// (100,50,200,150) at zoom 1 has centre (200,125); at factor 2 the view size becomes
		/// (100,75), giving nx=(200-50)*2=300 and ny=(125-37.5)*2=175.
		/// </summary>
		private void SetZoom(float factor)
		{
			if (InvokeRequired)
			{
				this.Invoke(new SetZoomHandler(SetZoom), new object[] { factor });
				return;
			}
			int nx = 0;
			int ny = 0;
			SizeF sizeField = SizeF.Empty;

            // Do not do zoom adjustments if we have no image
            if (Photo != null)
            {
                if (this.RequestControlSize != null)
                {
                    RequestControlSizeEventArgs rcs = new RequestControlSizeEventArgs(factor, this.Size);
                    this.OnRequestControlSize(rcs);
                    this.Size = rcs.NewSize;
                }
                PointF viewCtr = new PointF(this.ViewPort.Left + this.ViewPort.Width / 2f, this.ViewPort.Top + this.ViewPort.Height / 2f);
                sizeField = new SizeF(this.ViewPort.Width * this.ZoomFactor / factor, this.ViewPort.Height * this.ZoomFactor / factor);

                nx = (int)((viewCtr.X - sizeField.Width / 2) * factor + 0.5f);
                ny = (int)((viewCtr.Y - sizeField.Height / 2) * factor + 0.5f);

                // Pulls the view back when it would run past the photo's right or bottom edge,
                // then floors it at 0.
                if (nx / factor + sizeField.Width > Photo.Width)
                    nx = (int)((Photo.Width - (int)(sizeField.Width)) * factor);
                if (ny / factor + sizeField.Height > Photo.Height)
                    ny = (int)((Photo.Height - (int)(sizeField.Height)) * factor);
                if (nx < 0)
                    nx = 0;
                if (ny < 0)
                    ny = 0;
            }
            if (factor < MinimumZoomFactor)
                factor = MinimumZoomFactor;
            if (factor > MaximumZoomFactor)
                factor = MaximumZoomFactor;
            // The scrollbars must be recalculated for the new zoom before PanTo, because PanTo
            // clamps against the new ranges.
            this.SetZoomWithoutRefresh(factor);
            if (Photo != null)
            {
                this.ignoreScrollEvents = true;
                try
                {
                    if (!manualScrollbarRefreshOnZoom)
                        this.SetScrollValues(false);
                }
                finally
                {
                    this.ignoreScrollEvents = false;
                }
                this.SetZoomAndImagePosition(factor, nx, ny);
                this.PanTo(nx, ny);
                this.Refresh();
            }
            else
            {
                // Without a photo, only the scrollbars and the base zoom are updated; there is no
                // view to keep centred.
                if (!manualScrollbarRefreshOnZoom)
                    this.SetScrollValues(false);
                base.ZoomFactor = factor;
            }

		}

    #region Private Inner Classes
    /// <summary>
    /// Catches wheel messages before normal dispatch and sends them to the owning control only when
    /// the pointer is over its own window and within its bounds.
    /// </summary>
    private class MouseMessageFilter : IMessageFilter
    {
        private Control parent;
        public MouseMessageFilter(Control ctrl)
        {
            parent = ctrl;
        }
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_MOUSEWHEEL = 0x020A;
        private const int WM_KEYDOWN = 0x100;

        public bool PreFilterMessage(ref Message m)
        {
            // Ignores messages while the control has no visible parent or is disabled.
            if (parent == null || parent.Parent == null)
                return false;
            if (!parent.Parent.Visible || !parent.Enabled)
                return false;
            if (m.Msg == WM_MOUSEWHEEL)
            {
                IntPtr windowUnderCursor = NativeMethods.GetWindowUnderCursor();
                // Child windows such as the scrollbars have handles of their own, so wheel input
                // over them is not routed here.
                if ( parent.Handle == windowUnderCursor)
                {
                    // WM_MOUSEWHEEL carries the pointer's screen x in the low word and y in the
                    // high word of lParam.
                    int x = m.LParam.ToInt32() & 0xFFFF;
                    int y = m.LParam.ToInt32() >> 16;
                    Point origin = parent.PointToScreen(Point.Empty);
                    if (x >= origin.X && y >= origin.Y && x <= origin.X + parent.Width && y <= origin.Y + parent.Height)
                    {
                        // The signed wheel delta is the high word of wParam. On a 64-bit platform
                        // it is read with ToInt64 and cast, because IntPtr.ToInt32 can overflow
                        // there.
                        int d = 0;
                        if (RegistryAccess.IsPlatform64Bits)
                            d = (int)m.WParam.ToInt64() >> 16;
                        else
                            d = m.WParam.ToInt32() >> 16;
                        MouseEventArgs me = new MouseEventArgs(MouseButtons.None, 0, x, y, d);
                        // A true result stops the message from being dispatched any further.
                        return ((ScrollableDisplayableImageControl)parent).RaiseMouseWheelEvent(me);
                    }
                }
            }
            return false;
        }
    }
    #endregion Private Inner Classes
    #region Private local declarations
    /// <summary>
    /// These delegates let SetScrollValues, SetPhotoImage and SetZoom re-invoke themselves on the
    /// UI thread through Invoke.
    /// </summary>
    private delegate void SetScrollValuesHandler(bool resizeEvent);
    private delegate void SetPhotoHandler(AldeFen.PhotoImage image);
    private delegate void SetZoomHandler(float factor);

    #endregion Private local declarations

    #region Public enums
    /// <summary>
    /// Scroll is the default value, which matches the constructor subscribing ScrollFromTouchPan.
    /// </summary>
    public enum TouchPanBehaviourType
    {
        Scroll,
        MouseDrag
    }

    #endregion Public enums
    }
}
