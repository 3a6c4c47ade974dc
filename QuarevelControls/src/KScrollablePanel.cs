/*
 * Hosts child controls in an inner panel nested inside an outer auto-scrolling panel, and scrolls
 * them with two KScrollBar controls that sit directly on this panel. Controls added to this panel
 * are moved into the inner panel. When the inner panel resizes, the bars' ranges, values and
 * visibility are recomputed. Bar Scroll events and touch pans write the outer panel's
 * AutoScrollPosition, and OnPaint copies that position back into the bars when it changed some
 * other way. OnResize suspends layout, and OnSizeChanged resumes it.
 */
using Quarevel.Controls;
using Quarevel.Controls.Win32;
using Quarevel.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Quarevel.Controls
{
	public class KScrollablePanel : Panel
	{
		private int eventsCounter;
		private bool resizeEvent;
		
		private Point prevScroll;

		private TouchSupport touchSupport;
		/// <summary>
		/// TouchSupport sees each message first, and a message it handles never reaches
		/// base.WndProc. It was given base.WndProc as a delegate in the constructor so it can pass
		/// messages on itself.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			if (touchSupport.HandleEvent(ref m))
				return;

			base.WndProc(ref m);
		}


		public bool VerticalScrollEnabled
		{ get; set; }

		public bool HorizontalScrollEnabled
		{ get; set; }

		public bool Flipped
		{ get; set; }

		public KScrollBar VerticalScrollbar
		{
			get { return scrollVertical; }
		}

		public KScrollBar HorizontalScrollbar
		{
			get { return scrollHorizontal; }
		}

		#region ****************** Helper Not Scrollable Panel *******
		/// <summary>
		/// Inner and outer panel type: it never scrolls on the mouse wheel, and it never jumps to a
		/// focused child, because ScrollToControl returns the current display location.
		/// </summary>
		private class KNonScrollablePanel : Panel
		{
			/// <summary>
			/// Base is not called, so the wheel neither scrolls the panel nor raises MouseWheel.
			/// </summary>
			protected override void OnMouseWheel(MouseEventArgs e)
			{
			}

			protected override Point ScrollToControl(Control activeControl)
			{
				// Returning the current location prevents the panel from
				// scrolling to the active control when the panel loses and regains focus
				return this.DisplayRectangle.Location;
			}
		}
		#endregion

		public int VerticalScrollThickness
		{
			get { return scrollVertical.Thickness; }
			set { scrollVertical.Thickness = value; }
		}

		public int HorizontalScrollThickness
		{
			get { return scrollHorizontal.Thickness; }
			set { scrollHorizontal.Thickness = value; }
		}

		public bool VerticalScrollVisible
		{
			get { return scrollVertical.Visible; }
			set { scrollVertical.Visible = value; }
		}

		public bool HorizontalScrollVisible
		{
			get { return scrollHorizontal.Visible; }
			set { scrollHorizontal.Visible = value; }
		}

		public KScrollablePanel()
		{
			VerticalScrollEnabled = true;
			HorizontalScrollEnabled = true;

			InitializeComponent();

			// Created after InitializeComponent because the TouchPan handler reads the scrollbars
			// built there.
			touchSupport = new TouchSupport(this, new TouchSupport.WndProcDlg(base.WndProc));

			touchSupport.TouchPan += delegate(object sender, TouchPanEventArgs args)
			{
				// Only visible bars follow a pan. A downward offset of 10 on a vertical value of
				// 40 gives 30.
				if (VerticalScrollVisible)
					scrollVertical.Value -= args.Offset.Y;
				if (HorizontalScrollVisible)
					scrollHorizontal.Value -= args.Offset.X;
			};

			this.ResizeRedraw = true;

			// Subscribed after InitializeComponent, so the two bars and the outer panel added
			// there stay direct children. Only controls added later are moved.
			this.ControlAdded += new ControlEventHandler(KScrollablePanel_ControlAdded);
			Flipped = false;
		}

		/// <summary>
		/// Moves each newly added control into the inner panel, so callers add children as usual
		/// and those children scroll with the content.
		/// </summary>
		void KScrollablePanel_ControlAdded(object sender, ControlEventArgs e)
		{
			pnlInner.Controls.Add(e.Control);
			this.Controls.Remove(e.Control);
		}

		void KScrollablePanel_ControlRemoved(object sender, ControlEventArgs e)
		{
			pnlInner.Controls.Remove(e.Control);
		}

		/// <summary>
		/// Both bars share this handler, and it sets both axes together. Reading AutoScrollPosition
		/// back gives negative coordinates, which is the same form OnPaint compares against.
		/// </summary>
		private void ScrollChanged(object sender, EventArgs e)
		{
			pnlOuter.AutoScrollPosition = new Point(scrollHorizontal.Value, scrollVertical.Value);
			prevScroll = pnlOuter.AutoScrollPosition;
			scrollVertical.Invalidate();
			scrollHorizontal.Invalidate();

			// when a milestone moves, the scrollbar can move
			Application.DoEvents();
		}

		/// <summary>
		/// eventsCounter is reset in OnResize and OnSizeChanged. While resizeEvent is set, the
		/// first inner resize after a reset is skipped, and any later ones still run.
		/// </summary>
		private void pnlInnerResize(object sender, EventArgs e)
		{
			// The first call that comes while the scrollable panel itself
			// is being resized is ignored.
			if ((eventsCounter++ == 0) && resizeEvent)
				return;
			Point newScroll = pnlOuter.AutoScrollPosition;
			prevScroll = new Point(newScroll.X, pnlOuter.AutoScrollPosition.Y);

			scrollVertical.Minimum = 0;
			// The range spans the inner panel's full height and a page is this panel's height.
			// Values use Math.Abs because AutoScrollPosition reads back as negative.
			scrollVertical.Maximum = pnlInner.Height;
			scrollVertical.LargeChange = this.Height;
			scrollVertical.SmallChange = pnlOuter.VerticalScroll.SmallChange;
			scrollVertical.Value = Math.Abs(pnlOuter.AutoScrollPosition.Y);
			scrollHorizontal.Minimum = 0;
			scrollHorizontal.Maximum = pnlInner.Width - 34;
			scrollHorizontal.LargeChange = this.Width;
			scrollHorizontal.SmallChange = pnlOuter.VerticalScroll.SmallChange;
			scrollHorizontal.Value = Math.Abs(pnlOuter.AutoScrollPosition.X);

			SetEnability();
		}


		/// <summary>
		/// When the outer panel's position differs from the one last recorded, for example after it
		/// scrolled a focused child into view, the bars are moved to match.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// Sometimes the scrolls get screwed up.
			Point curScroll = pnlOuter.AutoScrollPosition;
			Point newScroll = new Point(curScroll.X, pnlOuter.AutoScrollPosition.Y);
			if (newScroll.X != prevScroll.X || newScroll.Y != prevScroll.Y)
			{
				scrollVertical.Value = Math.Abs(newScroll.Y);
				scrollHorizontal.Value = Math.Abs(newScroll.X);

				prevScroll = newScroll;
			}
		}

		/// <summary>
		/// A bar is hidden when the inner panel fits. Otherwise the outer panel scrolls, and the
		/// bar is shown only if its Enabled flag is set.
		/// </summary>
		private void SetEnability()
		{
			if (pnlInner.Height <= this.Height)
			{
				scrollVertical.Visible = false;
			}
			else
			{
				pnlOuter.AutoScroll = true;

				if (VerticalScrollEnabled)
					scrollVertical.Visible = true;
				else
					scrollVertical.Visible = false;
			}

			if (pnlInner.Width <= this.Width + 50)
			{
				scrollHorizontal.Visible = false;
			}
			else
			{
				pnlOuter.AutoScroll = true;

				if (HorizontalScrollEnabled)
					scrollHorizontal.Visible = true;
				else
					scrollHorizontal.Visible = false;
			}

			// When both axes fit, the bars keep their previous size and place.
			if (pnlInner.Height <= this.Height && pnlInner.Width <= this.Width + 50)
				return;

			// Thickness is scaled by DpiRatioY and truncated. With Thickness 17 and a ratio of 1.5
			// the bar is 25 pixels wide, pinned to the right edge, and the horizontal bar sits 6
			// more pixels above the bottom.
			scrollVertical.Size = new Size((int)(scrollVertical.Thickness * GraphicsUtils.DpiRatioY), this.ClientRectangle.Height);
			scrollVertical.Location = new Point(this.ClientRectangle.Width - (int)(scrollVertical.Thickness * GraphicsUtils.DpiRatioY), 0);
			scrollHorizontal.Size = new Size(this.ClientRectangle.Width, (int)(scrollHorizontal.Thickness * GraphicsUtils.DpiRatioY));
			scrollHorizontal.Location = new Point(0, this.ClientRectangle.Height - (int)(scrollHorizontal.Thickness * GraphicsUtils.DpiRatioY + 6));
		}

		protected override void OnResize(EventArgs eventargs)
		{
			// Matched by ResumeLayout in OnSizeChanged.
			this.SuspendLayout();
			this.eventsCounter = 0;
			
			// -[249502] info that resizing the panel; e.g. when adding the first control to the panel
			this.resizeEvent = true;

			base.OnResize(eventargs);
			pnlInner.Size = new Size(pnlInner.Width + 150, pnlInner.Height + 150);
			pnlOuter.Size = new Size(this.Width + 50, this.Height);

			this.resizeEvent = false;

			SetEnability();
		}

		/// <summary>
		/// Resumes the layout suspended in OnResize and resets the counter again.
		/// </summary>
		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			this.ResumeLayout();
			this.eventsCounter = 0;
		}

		/// <summary>
		/// Children live in the inner panel, so clearing, removing and Contains all act there.
		/// Contains also finds nested descendants.
		/// </summary>
		public new void ClearControls()
		{
			pnlInner.Controls.Clear();
		}

		public new void RemoveControl(Control control)
		{
			pnlInner.Controls.Remove(control);
		}

		public bool Contains(Control control)
		{
			return pnlInner.Contains(control);
		}

		#region Designer Stuff

		private System.ComponentModel.IContainer components;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.pnlOuter = new KScrollablePanel.KNonScrollablePanel();
			this.pnlInner = new KScrollablePanel.KNonScrollablePanel();
		
			this.scrollVertical = new KScrollBar();
			this.scrollHorizontal = new KScrollBar();
			this.SuspendLayout();
			this.pnlOuter.SuspendLayout();
			this.pnlInner.SuspendLayout();
			// 
			// KScrollablePanel
			// 
			this.BackColor = System.Drawing.Color.Transparent;
			
			// add two scroll not as scroll panel controls.
			this.Controls.Add(this.scrollVertical);
			this.Controls.Add(this.scrollHorizontal);
			this.Controls.Add(this.pnlOuter);
			this.AutoScroll = false;
			// 
			// pnlOuter
			// 
			this.pnlOuter.Location = new System.Drawing.Point(0, 0);
			this.pnlOuter.Name = "pnlOuter";
			this.pnlOuter.Size = new System.Drawing.Size(200, 100);
			this.pnlOuter.AutoScroll = true;
			this.pnlOuter.Controls.Add(this.pnlInner);
			// 
			// pnlInner
			// 
			this.pnlInner.Location = new System.Drawing.Point(0, 0);
			this.pnlInner.Name= "pnlInner";
			this.pnlInner.Size = new System.Drawing.Size(200, 100);
			this.pnlInner.AutoSize = true;
			this.pnlInner.AutoSizeMode=System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.pnlInner.AutoScroll = false;
			this.pnlInner.Resize += new System.EventHandler(this.pnlInnerResize);
			//
			//scrollbar controls
			//
			this.scrollVertical.Anchor =  AnchorStyles.Top  | AnchorStyles.Bottom | AnchorStyles.Right;
			this.scrollVertical.Location = new System.Drawing.Point(0, 0);			
			this.scrollVertical.Name = "scrollVertical";
			this.scrollVertical.Size = new System.Drawing.Size(17, 320);
			this.scrollVertical.TabIndex = 1;
			this.scrollVertical.Scroll += new System.Windows.Forms.ScrollEventHandler(this.ScrollChanged);

			this.scrollHorizontal.Anchor =  AnchorStyles.Top  | AnchorStyles.Bottom | AnchorStyles.Right;
			this.scrollHorizontal.Location = new System.Drawing.Point(0, 0);
			this.scrollHorizontal.Name = "scrollHorizontal";
			this.scrollHorizontal.Size = new System.Drawing.Size(17, 320);
			this.scrollHorizontal.TabIndex = 1;
			this.scrollHorizontal.Orientation = EScrollbarOrientation.Horizontal;
			this.scrollHorizontal.Scroll += new System.Windows.Forms.ScrollEventHandler(this.ScrollChanged);
			this.pnlInner.ResumeLayout(false);
			this.pnlOuter.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Outer panel does the actual scrolling, and the inner panel holds the children and sizes
		/// itself to fit them.
		/// </summary>
		private KScrollablePanel.KNonScrollablePanel pnlOuter;
		private KScrollablePanel.KNonScrollablePanel pnlInner;
		private KScrollBar scrollVertical;
		private KScrollBar scrollHorizontal;
		#endregion

		#endregion
	}
}
