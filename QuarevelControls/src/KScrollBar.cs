using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Quarevel.Controls
{
	public enum EScrollbarOrientation
	{
		Vertical,
		Horizontal
	}

	/// <summary>
	/// Scroll bar painted from the "ScrollBar" skin images of ControlImages ("ScrollBarSmall" when
	/// Thickness is under 12, "ScrollBar_Flat" on dark forms). Each skin is a vertical strip of
	/// square cells as wide as the image: 0 track, 1 thumb, 2 thumb while hot or dragged, 3 arrow
	/// button, 4 arrow button pressed.
	/// Value runs from Minimum to Maximum - LargeChange, the position that still shows a whole
	/// page; values outside are brought to the nearest end. ValueChanged is raised for every
	/// change, Scroll only for changes made by the user, after Value already holds the new value.
	/// </summary>
	[DefaultEvent("Scroll")]
	public class KScrollBar : Control
	{
		private const int FrameTrack = 0;
		private const int FrameThumb = 1;
		private const int FrameThumbActive = 2;
		private const int FrameArrow = 3;
		private const int FrameArrowPressed = 4;

		private const int MinimumThumbLength = 10;
		private const int FirstRepeatDelay = 400;
		private const int RepeatDelay = 50;

		private enum EHitRegion
		{
			None,
			ArrowBack,
			ArrowForward,
			TrackBack,
			TrackForward,
			Thumb
		}

		private int minimum = 0;
		private int maximum = 100;
		private int value = 0;
		private int smallChange = 1;
		private int largeChange = 10;
		private int thickness = 16;
		private EScrollbarOrientation orientation = EScrollbarOrientation.Vertical;
		private bool allowMouseWheelEvents = true;

		private EHitRegion pressedRegion = EHitRegion.None;
		private bool thumbHot;
		private int thumbGrabOffset;
		private Point lastMouse;
		private Timer repeatTimer;

		public event ScrollEventHandler Scroll;
		public event EventHandler ValueChanged;

		public KScrollBar()
		{
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.ResizeRedraw, true);
			SetStyle(ControlStyles.Selectable, false);
			TabStop = false;

			repeatTimer = new Timer();
			repeatTimer.Tick += new EventHandler(RepeatTimerTick);
		}

		#region Properties

		[Category("Behavior"), DefaultValue(0)]
		public int Value
		{
			get { return value; }
			set
			{
				int newValue = Clamp(value);
				if (newValue == this.value)
					return;
				this.value = newValue;
				Invalidate();
				if (ValueChanged != null)
					ValueChanged(this, EventArgs.Empty);
			}
		}

		[Category("Behavior"), DefaultValue(0)]
		public int Minimum
		{
			get { return minimum; }
			set
			{
				minimum = value;
				if (maximum < minimum)
					maximum = minimum;
				Value = this.value;
				Invalidate();
			}
		}

		[Category("Behavior"), DefaultValue(100)]
		public int Maximum
		{
			get { return maximum; }
			set
			{
				maximum = value;
				if (minimum > maximum)
					minimum = maximum;
				Value = this.value;
				Invalidate();
			}
		}

		/// <summary>
		/// Step of an arrow click.
		/// </summary>
		[Category("Behavior"), DefaultValue(1)]
		public int SmallChange
		{
			get { return smallChange; }
			set { smallChange = Math.Max(value, 0); }
		}

		/// <summary>
		/// Step of a track click, and the page size the thumb length shows.
		/// </summary>
		[Category("Behavior"), DefaultValue(10)]
		public int LargeChange
		{
			get { return largeChange; }
			set
			{
				largeChange = Math.Max(value, 0);
				Value = this.value;
				Invalidate();
			}
		}

		/// <summary>
		/// Width of a vertical bar, height of a horizontal one, at 96 dpi. Owners size the bar
		/// from it; it also picks the small skin under 12.
		/// </summary>
		[Category("Appearance"), DefaultValue(16)]
		public int Thickness
		{
			get { return thickness; }
			set { thickness = value; Invalidate(); }
		}

		[Category("Appearance"), DefaultValue(EScrollbarOrientation.Vertical)]
		public EScrollbarOrientation Orientation
		{
			get { return orientation; }
			set { orientation = value; Invalidate(); }
		}

		/// <summary>
		/// Whether the wheel moves the bar while the pointer is over it.
		/// </summary>
		[Category("Behavior"), DefaultValue(true)]
		public bool AllowMouseWheelEvents
		{
			get { return allowMouseWheelEvents; }
			set { allowMouseWheelEvents = value; }
		}

		#endregion

		#region Geometry

		private bool IsVertical
		{
			get { return orientation == EScrollbarOrientation.Vertical; }
		}

		/// <summary>
		/// Highest Value: one page before Maximum, never below Minimum.
		/// </summary>
		private int MaxValue
		{
			get { return Math.Max(minimum, maximum - largeChange); }
		}

		private int Clamp(int v)
		{
			return Math.Max(minimum, Math.Min(MaxValue, v));
		}

		private int Length
		{
			get { return IsVertical ? ClientSize.Height : ClientSize.Width; }
		}

		private int Breadth
		{
			get { return IsVertical ? ClientSize.Width : ClientSize.Height; }
		}

		/// <summary>
		/// The arrow buttons are square, unless the bar is too short for two of them.
		/// </summary>
		private int ArrowLength
		{
			get { return Math.Max(0, Math.Min(Breadth, Length / 2)); }
		}

		private int TrackStart
		{
			get { return ArrowLength; }
		}

		private int TrackLength
		{
			get { return Math.Max(0, Length - 2 * ArrowLength); }
		}

		/// <summary>
		/// The thumb shows the page's share of the whole range, and fills the track when
		/// everything fits in one page.
		/// </summary>
		private int ThumbLength
		{
			get
			{
				int range = maximum - minimum;
				if (range <= 0 || largeChange >= range)
					return TrackLength;
				int length = (int)((long)TrackLength * largeChange / range);
				return Math.Min(TrackLength, Math.Max(MinimumThumbLength, length));
			}
		}

		private int ThumbStart
		{
			get
			{
				int travel = TrackLength - ThumbLength;
				int span = MaxValue - minimum;
				if (travel <= 0 || span <= 0)
					return TrackStart;
				return TrackStart + (int)((long)travel * (value - minimum) / span);
			}
		}

		/// <summary>
		/// Builds a rectangle from a start and length along the bar, spanning its breadth.
		/// </summary>
		private Rectangle AlongBar(int start, int length)
		{
			return IsVertical ? new Rectangle(0, start, Breadth, length) : new Rectangle(start, 0, length, Breadth);
		}

		private int PositionAlong(Point p)
		{
			return IsVertical ? p.Y : p.X;
		}

		private EHitRegion HitTest(Point p)
		{
			if (!ClientRectangle.Contains(p))
				return EHitRegion.None;
			int pos = PositionAlong(p);
			if (pos < TrackStart)
				return EHitRegion.ArrowBack;
			if (pos >= TrackStart + TrackLength)
				return EHitRegion.ArrowForward;
			if (pos < ThumbStart)
				return EHitRegion.TrackBack;
			if (pos >= ThumbStart + ThumbLength)
				return EHitRegion.TrackForward;
			return EHitRegion.Thumb;
		}

		#endregion

		#region User actions

		/// <summary>
		/// Moves the bar for a user action and raises Scroll with the value it ended at.
		/// </summary>
		private void ScrollTo(int newValue, ScrollEventType type)
		{
			int oldValue = value;
			Value = newValue;
			if (Scroll != null)
				Scroll(this, new ScrollEventArgs(type, oldValue, value,
					IsVertical ? ScrollOrientation.VerticalScroll : ScrollOrientation.HorizontalScroll));
		}

		/// <summary>
		/// One step of the pressed arrow or track part. Track steps stop once the thumb has
		/// reached the pointer.
		/// </summary>
		private void StepPressedRegion()
		{
			switch (pressedRegion)
			{
				case EHitRegion.ArrowBack:
					ScrollTo(value - smallChange, ScrollEventType.SmallDecrement);
					break;
				case EHitRegion.ArrowForward:
					ScrollTo(value + smallChange, ScrollEventType.SmallIncrement);
					break;
				case EHitRegion.TrackBack:
					if (PositionAlong(lastMouse) < ThumbStart)
						ScrollTo(value - largeChange, ScrollEventType.LargeDecrement);
					break;
				case EHitRegion.TrackForward:
					if (PositionAlong(lastMouse) >= ThumbStart + ThumbLength)
						ScrollTo(value + largeChange, ScrollEventType.LargeIncrement);
					break;
			}
		}

		private void RepeatTimerTick(object sender, EventArgs e)
		{
			repeatTimer.Interval = RepeatDelay;
			StepPressedRegion();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left || !Enabled)
				return;

			lastMouse = e.Location;
			pressedRegion = HitTest(e.Location);
			if (pressedRegion == EHitRegion.Thumb)
			{
				thumbGrabOffset = PositionAlong(e.Location) - ThumbStart;
			}
			else if (pressedRegion != EHitRegion.None)
			{
				StepPressedRegion();
				repeatTimer.Interval = FirstRepeatDelay;
				repeatTimer.Start();
			}
			Invalidate();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			lastMouse = e.Location;

			if (pressedRegion == EHitRegion.Thumb)
			{
				int travel = TrackLength - ThumbLength;
				if (travel > 0)
				{
					int thumbPos = PositionAlong(e.Location) - thumbGrabOffset - TrackStart;
					int newValue = minimum + (int)Math.Round((double)thumbPos * (MaxValue - minimum) / travel);
					ScrollTo(newValue, ScrollEventType.ThumbTrack);
				}
				return;
			}

			bool hot = HitTest(e.Location) == EHitRegion.Thumb;
			if (hot != thumbHot)
			{
				thumbHot = hot;
				Invalidate();
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			repeatTimer.Stop();
			EHitRegion released = pressedRegion;
			pressedRegion = EHitRegion.None;
			if (released == EHitRegion.Thumb)
				ScrollTo(value, ScrollEventType.ThumbPosition);
			if (released != EHitRegion.None)
				ScrollTo(value, ScrollEventType.EndScroll);
			Invalidate();
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			if (thumbHot)
			{
				thumbHot = false;
				Invalidate();
			}
		}

		/// <summary>
		/// Each notch moves by SmallChange times the system's wheel lines, and at least a tenth of
		/// a page.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			if (!allowMouseWheelEvents || !Enabled)
				return;

			int step = Math.Max(smallChange * Math.Max(SystemInformation.MouseWheelScrollLines, 1), largeChange / 10);
			int delta = (int)((long)e.Delta * Math.Max(step, 1) / SystemInformation.MouseWheelScrollDelta);
			if (delta != 0)
				ScrollTo(value - delta, delta > 0 ? ScrollEventType.SmallDecrement : ScrollEventType.SmallIncrement);

			HandledMouseEventArgs handled = e as HandledMouseEventArgs;
			if (handled != null)
				handled.Handled = true;
		}

		protected override void OnEnabledChanged(EventArgs e)
		{
			base.OnEnabledChanged(e);
			if (!Enabled)
			{
				repeatTimer.Stop();
				pressedRegion = EHitRegion.None;
			}
			Invalidate();
		}

		#endregion

		#region Painting

		private string SkinName
		{
			get
			{
				if (thickness < 12)
					return ControlImages.ImageNameScrollbarSmall;
				return ControlImages.IsDark(this) ? ControlImages.ImageNameScrollbar_Flat : ControlImages.ImageNameScrollbar;
			}
		}

		/// <summary>
		/// Draws one skin cell stretched over dest, with its corners kept at a quarter of the
		/// cell.
		/// </summary>
		private static void DrawSkinPart(Graphics g, Bitmap skin, int frame, Rectangle dest)
		{
			if (dest.Width <= 0 || dest.Height <= 0)
				return;
			int cell = skin.Width;
			Bitmap[] slices = ControlImages.SliceImage(skin, true, frame, new Size(cell, cell), Math.Max(1, cell / 4));
			Bitmap joined = ControlImages.BuildJoinedControl(slices, dest.Size, false);
			if (joined != null)
				g.DrawImage(joined, dest.Location);
		}

		private void DrawArrowGlyph(Graphics g, Rectangle button, bool back)
		{
			int size = Math.Max(2, Math.Min(button.Width, button.Height) / 4);
			Point c = new Point(button.Left + button.Width / 2, button.Top + button.Height / 2);
			Point[] triangle;
			if (IsVertical)
				triangle = back
					? new Point[] { new Point(c.X - size, c.Y + size / 2), new Point(c.X + size, c.Y + size / 2), new Point(c.X, c.Y - size / 2 - 1) }
					: new Point[] { new Point(c.X - size, c.Y - size / 2), new Point(c.X + size, c.Y - size / 2), new Point(c.X, c.Y + size / 2 + 1) };
			else
				triangle = back
					? new Point[] { new Point(c.X + size / 2, c.Y - size), new Point(c.X + size / 2, c.Y + size), new Point(c.X - size / 2 - 1, c.Y) }
					: new Point[] { new Point(c.X - size / 2, c.Y - size), new Point(c.X - size / 2, c.Y + size), new Point(c.X + size / 2 + 1, c.Y) };
			using (Brush brush = new SolidBrush(Enabled ? ControlImages.DefaultFontColor : SystemColors.GrayText))
				g.FillPolygon(brush, triangle);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			using (Brush back = new SolidBrush(BackColor))
				g.FillRectangle(back, ClientRectangle);

			if (Length <= 0 || Breadth <= 0)
				return;

			Bitmap skin = ControlImages.GetImage(SkinName);

			DrawSkinPart(g, skin, FrameTrack, AlongBar(TrackStart, TrackLength));

			Rectangle arrowBack = AlongBar(0, ArrowLength);
			Rectangle arrowForward = AlongBar(Length - ArrowLength, ArrowLength);
			DrawSkinPart(g, skin, pressedRegion == EHitRegion.ArrowBack ? FrameArrowPressed : FrameArrow, arrowBack);
			DrawSkinPart(g, skin, pressedRegion == EHitRegion.ArrowForward ? FrameArrowPressed : FrameArrow, arrowForward);
			DrawArrowGlyph(g, arrowBack, true);
			DrawArrowGlyph(g, arrowForward, false);

			// A disabled bar, or one with nothing to scroll, shows no thumb.
			if (Enabled && MaxValue > minimum)
			{
				bool active = thumbHot || pressedRegion == EHitRegion.Thumb;
				DrawSkinPart(g, skin, active ? FrameThumbActive : FrameThumb, AlongBar(ThumbStart, ThumbLength));
			}
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing && repeatTimer != null)
			{
				repeatTimer.Dispose();
				repeatTimer = null;
			}
			base.Dispose(disposing);
		}
	}
}
