/*
 * Draws a borderless window with its own title bar and black edge panels, and moves or resizes it
 * from mouse drags on them. The constructor builds the title bar and edge panels first, then a
 * fill panel. OnControlAdded moves every later child into that fill panel so content stays inside
 * the frame. Mouse-down records mouseStart and starts size mode near an edge or drag mode on the
 * title bar; mouse-move applies the offset, and mouse-up ends both. The title bar's Enabled state
 * follows focus.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Quarevel.Utils;
using GarroLio;

namespace Quarevel.Controls
{
    public class KForm : Form
    {
        // children
        Panel pnLeft;
        Panel pnRight;
        Panel pnBottom;
        Panel mainPanel;
        TitleBar titlePanel;
        KButton btnClose;
        KButton btnMin;
        KButton btnMax;

        /// <summary>
        /// Close button images for the normal and hover looks, swapped by the hover and leave
        /// handlers.
        /// </summary>
        Bitmap bmCloseActive, bmCloseHover;

        /// <summary>
        /// Set by PanelMouseDown and cleared by PanelMouseUp; drag mode moves the form, size mode
        /// changes its bounds.
        /// </summary>
        private bool inDragMode;
        private bool inSizeMode;

		// Public methods

        public Rectangle CRectangle
        {
            // Computed on first read and cached in clientRect, keeping that value afterwards. With
            // a 300 by 200 form and borders 3, 3, 3 and 20 it is 294 by 177 at (3, 20).
            get
            {
                if (clientRect == Rectangle.Empty)
                {
                    clientRect = new Rectangle(borderRight, borderTop, this.Width - borderLeft - borderRight,
                        this.Height - borderBottom - borderTop);
                }
                return clientRect;
            }
        }

		// Private methods
        private void BuildCloseButton()
        {
            // The button is four pixels larger than its image and is placed inside the title strip
            // at the right, centred vertically: a 16-pixel image gives a 20-pixel button at y = 0.
            btnClose = new KButton();
            btnClose.ControlType = ECustomControlType.CLOSE;

            bmCloseActive = ControlImages.GetImage("Windowframe_Close_buttons", true, 0);
            bmCloseHover = ControlImages.GetImage("Windowframe_Close_buttons", true, 1);
            btnClose.Text = "";
            btnClose.Image = bmCloseActive;
            btnClose.ImageAlign = ContentAlignment.MiddleCenter;
            btnClose.FlatStyle = FlatStyle.Flat;
            Size sz = bmCloseActive.Size;
            sz.Width += 4;
            sz.Height += 4;
            btnClose.Size = sz;
            btnClose.Location = new Point(this.Width - borderRight - sz.Width, (borderTop - sz.Height) / 2);
            btnClose.MouseHover += new System.EventHandler(ButtonCloseMouseHover);
            btnClose.MouseLeave += new System.EventHandler(ButtonCloseMouseLeave);
        }
        private void BuildTitlePanel()
        {
            // The title bar spans the form width at borderTop height and shares the drag and
            // resize handlers with the edge panels.
            titlePanel = new TitleBar(this);
            titlePanel.Location = new Point(0, 0);
            titlePanel.Size = new Size(this.Width, borderTop);
            titlePanel.MouseDown += new MouseEventHandler(PanelMouseDown);
            titlePanel.MouseMove += new MouseEventHandler(PanelMouseMove);
            titlePanel.MouseUp += new MouseEventHandler(PanelMouseUp);
            titlePanel.MouseLeave += new EventHandler(PanelMouseLeave);
        }
        /// <summary>
        /// The edge panels are docked, so the Location and Size set here mainly give their
        /// thickness; all of them share the resize handlers.
        /// </summary>
        private void BuildSidePanels()
        {
            // left panel
            pnLeft = new Panel();
            pnLeft.BackColor = Color.Black;
            pnLeft.Location = new Point(0, borderTop);
            pnLeft.Size = new Size(borderLeft, this.Height - borderTop);
            pnLeft.Dock = DockStyle.Left;
            Controls.Add(pnLeft);

            // right panel
            pnRight = new Panel();
            pnRight.BackColor = Color.Black;
            pnRight.Location = new Point(this.Width - borderRight, borderTop);
            pnRight.Size = new Size(borderRight, this.Height - borderTop);
            pnRight.Dock = DockStyle.Right;
            Controls.Add(pnRight);

            // bottom panel
            pnBottom = new Panel();
            pnBottom.BackColor = Color.Black;
            pnBottom.Location = new Point(0, this.Height - borderBottom);
            pnBottom.Size = new Size(this.Width, borderBottom);
            pnBottom.Dock = DockStyle.Bottom;
            Controls.Add(pnBottom);

            pnLeft.MouseMove += new MouseEventHandler(PanelMouseMove);
            pnRight.MouseMove += new MouseEventHandler(PanelMouseMove);
            pnBottom.MouseMove += new MouseEventHandler(PanelMouseMove);
            pnLeft.MouseLeave += new EventHandler(PanelMouseLeave);
            pnRight.MouseLeave += new EventHandler(PanelMouseLeave);
            pnBottom.MouseLeave += new EventHandler(PanelMouseLeave);
            pnLeft.MouseDown += new MouseEventHandler(PanelMouseDown);
            pnRight.MouseDown += new MouseEventHandler(PanelMouseDown);
            pnBottom.MouseDown += new MouseEventHandler(PanelMouseDown);
            pnLeft.MouseUp += new MouseEventHandler(PanelMouseUp);
            pnRight.MouseUp += new MouseEventHandler(PanelMouseUp);
            pnBottom.MouseUp += new MouseEventHandler(PanelMouseUp);
        }
        /// <summary>
        /// Runs before mainPanel exists, so OnControlAdded's null check lets these frame children
        /// stay directly on the form.
        /// </summary>
        private void BuildNonClient()
        {
            BuildTitlePanel();
            titlePanel.Dock = DockStyle.Top;
            Controls.Add(titlePanel);
            BuildSidePanels();
        }
        /// <summary>
        /// Docking is laid out by z-order, so this order decides how the title bar, content and
        /// side panels share the form's edges.
        /// </summary>
        private void SetZOrder()
        {
            titlePanel.BringToFront();
            mainPanel.BringToFront();
            pnLeft.BringToFront();
            pnRight.BringToFront();
        }
        private Point mouseStart = Point.Empty;
        /// <summary>
        /// Frame thicknesses in pixels; borderTop is the title bar height and borderTopSizable the
        /// strip at its top that resizes instead of dragging.
        /// </summary>
        private int borderRight = 3;
        private int borderLeft = 3;
        private int borderBottom = 3;
        private int borderTop = 20;
        private int borderTopSizable = 3;
        private Rectangle clientRect = Rectangle.Empty;
        public KForm()
        {
            // With no system frame, the panels built below act as the window frame.
            FormBorderStyle = FormBorderStyle.None;
            BuildNonClient();
            this.CancelButton = btnClose;
            // mainPanel is assigned before it is added, so OnControlAdded recognises it and leaves
            // it on the form.
            mainPanel = new Panel();
            mainPanel.Location = CRectangle.Location;
            mainPanel.Size = CRectangle.Size;
            mainPanel.Dock = DockStyle.Fill;
            Controls.Add(mainPanel);
            SetZOrder();

            SetStyle(ControlStyles.DoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
        }
        /// <summary>
        /// Every control added after mainPanel exists, except mainPanel itself, is taken off the
        /// form and added to mainPanel.
        /// </summary>
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            if (e.Control != mainPanel && mainPanel != null)
            {
                Controls.Remove(e.Control);
                mainPanel.Controls.Add(e.Control);
            }
        }
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // The title bar's Enabled state follows whether focus is within the form.
            if (!ContainsFocus)
            {
                titlePanel.Enabled = false;
            }
        }
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            titlePanel.Enabled = true;
        }
        /// <summary>
        /// The hover and leave handlers swap the close image and repaint both the button and the
        /// form.
        /// </summary>
        void ButtonCloseMouseHover(object sender, EventArgs e)
        {
            btnClose.Image = bmCloseHover;
            btnClose.Refresh();
            Refresh();
        }
        void ButtonCloseMouseLeave(object sender, EventArgs e)
        {
            btnClose.Image = bmCloseActive;
            btnClose.Refresh();
            Refresh();
        }
        /// <summary>
        /// Maps a panel and a point in that panel's coordinates to the border part under it. The
        /// left and right panels are whole edges; on the bottom panel x below borderLeft or beyond
        /// Width - borderRight picks a corner. On the title bar only the top borderTopSizable rows
        /// and the outer columns count, so (1, 1) is TOP_LEFT and (100, 10) is NONE, which leaves
        /// the bar free to drag.
        /// </summary>
        private EBorderLocation DetermineMouseLocation(Panel panel, Point mouse)
        {
            Console.WriteLine("Panel={0}", panel.ToString());
            if (panel == pnLeft)
            {
                return EBorderLocation.LEFT;
            }
            else if (panel == pnRight)
            {
                return EBorderLocation.RIGHT;
            }
            else if (panel == pnBottom)
            {
                if (mouse.X < borderLeft)
                {
                    return EBorderLocation.BOTTOM_LEFT;
                }
                else if (mouse.X > Width - borderRight)
                {
                    return EBorderLocation.BOTTOM_RIGHT;
                }
                else
                {
                    return EBorderLocation.BOTTOM;
                }
            }
            else if (panel == titlePanel)
            {
                if (mouse.Y < borderTopSizable)
                {
                    if (mouse.X < borderLeft)
                    {
                        return EBorderLocation.TOP_LEFT;
                    }
                    else if (mouse.X > Width - borderRight)
                    {
                        return EBorderLocation.TOP_RIGHT;
                    }
                    else
                    {
                        return EBorderLocation.TOP;
                    }
                }
                else if (mouse.X < borderLeft)
                {
                    return EBorderLocation.LEFT;
                }
                else if (mouse.X > Width - borderRight)
                {
                    return EBorderLocation.RIGHT;
                }
            }
            return EBorderLocation.NONE;
        }
        void PanelMouseMove(object sender, MouseEventArgs e)
        {
            Panel panel = sender as Panel;
            Point pt = new Point(e.X, e.Y);
            // In drag mode the form moves by the offset; as the panel moves with the form, the
            // cursor returns to the grab point, so a grab at (50, 10) and a move to (53, 12)
            // shifts the form by (3, 2).
            if (inDragMode && mouseStart != Point.Empty)
            {
                int dX = e.X - mouseStart.X;
                int dY = e.Y - mouseStart.Y;
                if (dX != 0 || dY != 0)
                {
                    Location = new Point(Location.X + dX, Location.Y + dY);
                }
                // This evaluates back to the same anchor, so each move is measured from the press
                // point.
                mouseStart = new Point(e.X - dX, e.Y - dY);
                return;
            }
            EBorderLocation loc = DetermineMouseLocation(panel, pt);
            Console.WriteLine("{3} ({0},{1}) ({2})", e.X, e.Y, mouseStart, loc);
            // The cursor shape follows the border part under the mouse on every move, even outside
            // size mode.
            if (loc != EBorderLocation.NONE)
            {
                if (loc == EBorderLocation.TOP || loc == EBorderLocation.BOTTOM)
                {
                    Cursor = Cursors.SizeNS;
                }
                if (loc == EBorderLocation.LEFT || loc == EBorderLocation.RIGHT)
                {
                    Cursor = Cursors.SizeWE;
                }
                if (loc == EBorderLocation.BOTTOM_LEFT || loc == EBorderLocation.TOP_RIGHT)
                {
                    Cursor = Cursors.SizeNESW;
                }
                if (loc == EBorderLocation.BOTTOM_RIGHT || loc == EBorderLocation.TOP_LEFT)
                {
                    Cursor = Cursors.SizeNWSE;
                }
            }
            else
            {
                Cursor = Cursors.Default;
            }
            // Right and bottom edges grow by the offset; left and top edges move the origin by it
            // and shrink the size equally, keeping the opposite edge in place. Dragging the left
            // edge 4 pixels left gives dX -4, X - 4 and width + 4.
            if (inSizeMode && mouseStart != Point.Empty)
            {
                int newX = Location.X;
                int newY = Location.Y;
                int newWidth = Width;
                int newHeight = Height;
                int dX = e.X - mouseStart.X;
                int dY = e.Y - mouseStart.Y;

                if (loc == EBorderLocation.RIGHT)
                {
                    if (dX != 0)
                    {
                        newWidth += dX;
                    }
                }
                if (loc == EBorderLocation.LEFT)
                {
                    if (dX != 0)
                    {
                        newX += dX;
                        newWidth -= dX;
                    }
                }
                if (loc == EBorderLocation.BOTTOM)
                {
                    if (dY != 0)
                    {
                        newHeight += dY;
                    }
                }
                if (loc == EBorderLocation.TOP)
                {
                    if (dY != 0)
                    {
                        newY += dY;
                        newHeight -= dY;
                    }
                }
                if (loc == EBorderLocation.BOTTOM_RIGHT)
                {
                    if (dX != 0 || dY != 0)
                    {
                        newWidth += dX;
                        newHeight += dY;
                    }
                }
                if (loc == EBorderLocation.BOTTOM_LEFT)
                {
                    if (dX != 0 || dY != 0)
                    {
                        newX += dX;
                        newWidth -= dX;
                        newHeight += dY;
                    }
                }
                if (loc == EBorderLocation.TOP_RIGHT)
                {
                    if (dX != 0 || dY != 0)
                    {
                        newY += dY;
                        newHeight -= dY;
                        newWidth += dX;
                    }
                }
                if (loc == EBorderLocation.TOP_LEFT)
                {
                    if (dX != 0 || dY != 0)
                    {
                        newY += dY;
                        newHeight -= dY;
                        newX += dX;
                        newWidth -= dX;
                    }
                }

                // Location and Size are set only when they change, to avoid needless layout
                // passes.
                if (newX != Location.X || newY != Location.Y)
                {
                    Location = new Point(newX, newY);
                }
                if (newWidth != Width || newHeight != Height)
                {
                    Size = new Size(newWidth, newHeight);
                }
                mouseStart = new Point(e.X - dX, e.Y - dY);
            }
        }
        void PanelMouseLeave(object sender, EventArgs e)
        {
            Cursor = Cursors.Default;
        }
        /// <summary>
        /// An edge or corner press starts size mode, and a press elsewhere on the title bar starts
        /// drag mode; presses inside other panels start neither, though mouseStart is still
        /// recorded.
        /// </summary>
        void PanelMouseDown(object sender, MouseEventArgs e)
        {
            Panel panel = sender as Panel;
            mouseStart = new Point(e.X, e.Y);
            EBorderLocation loc = DetermineMouseLocation(panel, mouseStart);
            if (loc != EBorderLocation.NONE)
            {
                inSizeMode = true;
            }
            else if (sender == titlePanel)
            {
                inDragMode = true;
            }
        }

        /// <summary>
        /// this is the mouse be-down function for the title panel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TitlePanelMouseDown(object sender, MouseEventArgs e)
        {
            // Starts drag mode from any title-bar point, without the edge test PanelMouseDown
            // makes.
            mouseStart = new Point(e.X, e.Y);
            inDragMode = true;
        }
        void PanelMouseUp(object sender, MouseEventArgs e)
        {
            // Any mouse-up on a frame panel ends both modes; mouseStart keeps its value until the
            // next press.
            inDragMode = inSizeMode = false;
        }
    }
}
