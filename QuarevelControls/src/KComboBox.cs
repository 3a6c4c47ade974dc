/*
 * Draws a skinned, owner-drawn drop-down list whose items may be MenuItem objects, and turns a
 * committed choice of such an item into a click on it. SliceImages loads the frame and arrow
 * bitmaps once, picking dark or light artwork by the brightness of the enclosing form's back
 * colour. OnPaint draws the closed box, while OnMeasureItem and OnDrawItem draw the dropped rows.
 * isSunken is set by OnDropDown and cleared by OnLostFocus. The selection handlers keep
 * lastSelectedIndex so that picking a disabled menu item falls back to the previous accepted
 * choice.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Quarevel.Utils;
using GarroLio;

namespace Quarevel.Controls
{
    public class KComboBox : ComboBox
    {
        // private members
        private Bitmap[] images;
        private Bitmap[] imagesSunken;
        private Bitmap[] imagesActive;
        private Bitmap[] imagesDisabled;
        /// <summary>
        /// State rows of the frame artwork, one per mask row: images, imagesDisabled, imagesSunken
        /// and imagesActive refer to rows 0, 1, 2 and 3 of this array.
        /// </summary>
        private Bitmap[][] allImages;
        /// <summary>
        /// Size of the first normal-state slice, filled in by SliceImages.
        /// </summary>
        private int cWidth;
        private int cHeight;
        /// <summary>
        /// Item height read in the constructor; on scaled displays OnMeasureItem never lets
        /// DropDownItemHeight fall below it.
        /// </summary>
        private int scaledItemHeight;

        /// <summary>
        /// Arrow glyphs for the normal, hover, pressed and disabled looks, each a new Bitmap copy
        /// so the dark skin can relight it and Dispose can free it.
        /// </summary>
        private Bitmap imgGlyph;
        private Bitmap imgGlyphActive;
        private Bitmap imgGlyphPressed;
        private Bitmap imgGlyphDisabled;
        /// <summary>
        /// Check mark drawn in the left column of checked MenuItem rows.
        /// </summary>
        private Bitmap imgCheck;

        private bool isSunken = false;
        /// <summary>
        /// Set by SetSelectedIndex so the selection event it causes does not click a menu item;
        /// both selection handlers clear it again.
        /// </summary>
        private bool menuClicksDisabled = false;

		public ECustomControlSize	CustomControlSize { get; set; }
			
		/// <summary>
		/// Row height for the dropped list in variable owner-draw mode; it starts at ItemHeight and
		/// is what OnMeasureItem reports for every row.
		/// </summary>
		public int		DropDownItemHeight { get; set; }

        /// <summary>
        /// Returns the selected item's ToString so the painted text follows the selection; with no
        /// valid selection it falls back to the base text.
        /// </summary>
        public override string Text
        {
            get
            {
                if (SelectedIndex >= 0 && Items != null && Items.Count > SelectedIndex)
                {
                    return Items[SelectedIndex].ToString();
                }
                else
                {
                    return base.Text;
                }
            }
            set
            {
                base.Text = value;
            }
        }

        /// <summary>
        /// When true and the list holds any MenuItem, dropped rows get a 15-pixel check column
        /// before the text.
        /// </summary>
        public bool ItemsCanBeChecked { get; set; }

        /// <summary>
        /// Size of the dropped list at the origin: visible rows, capped by MaxDropDownItems, times
        /// the row height. With MaxDropDownItems 8, three items and DropDownItemHeight 16 it is 48
        /// pixels high.
        /// </summary>
        private Rectangle RectangleListBox
        {
            get
            {
                int height = Math.Min(MaxDropDownItems, Items.Count) * (DrawMode == DrawMode.OwnerDrawVariable ? DropDownItemHeight : ItemHeight);
                return new Rectangle(0, 0, DropDownWidth, height);
            }
        }
        /// <summary>
        /// The list rectangle grown by the height of the closed box.
        /// </summary>
        private Rectangle RectangleListAndText
        {
            get
            {
                Rectangle r = RectangleListBox;
                r.Height += this.DisplayRectangle.Height;
                return r;
            }
        }

		// public methods
        public KComboBox()
        {
            // UserPaint makes OnPaint responsible for drawing the closed box.
            this.SetStyle(ControlStyles.UserPaint, true);
            // When RegistryAccess.IsXpOrLower is true, painting is double-buffered and done
            // entirely in WM_PAINT.
            if (RegistryAccess.IsXpOrLower)
            {
                SetStyle(ControlStyles.DoubleBuffer, true);
                SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            }
            this.ResizeRedraw = true;

            // Variable owner-draw makes the framework call OnMeasureItem and OnDrawItem for each
            // list row.
            DrawMode = DrawMode.OwnerDrawVariable;
            DropDownItemHeight = ItemHeight;
            scaledItemHeight = ItemHeight;

            // DropDownList style has no editable text box, so only the overridden Text is shown in
            // the closed box.
            DropDownStyle = ComboBoxStyle.DropDownList;
			SetStyle( ControlStyles.SupportsTransparentBackColor, true );
			BackColor = Color.Transparent;
            
            this.Font = new Font( "Tahoma", 9, GraphicsUnit.Point );

            ItemsCanBeChecked = true;
        }

        /// <summary>
        /// Cleared by TriggerMenuItem when the chosen MenuItem is disabled; the commit handler then
        /// restores lastSelectedIndex.
        /// </summary>
        private bool selectionValid = true;
        /// <summary>
        /// Index of the last accepted selection, -1 before any.
        /// </summary>
        private int lastSelectedIndex = -1;

		// methods
        bool IsDark()
        {
            Control parent = Parent;
            while (parent != null && !(parent is Form))
            {
                parent = parent.Parent;
            }
            if (parent != null)
            {
                return (parent).BackColor.GetBrightness() < 0.5f;
            }
            else
            {
                return false;
            }
        }

		// private methods
		private Bitmap[]	GlyphImages
		{
			// Builds a fresh array on each read, ordered normal, active, disabled, pressed, so
			// callers can loop over all four glyph copies.
			get
			{
				return new Bitmap[] {imgGlyph,imgGlyphActive,imgGlyphDisabled,imgGlyphPressed };
			}
		}

        /// <summary>
        /// Later calls return at the null check, so the dark or light choice made on the first call
        /// holds for the control's lifetime.
        /// </summary>
        private void SliceImages()
        {
            lock (this)
            {
                if (images != null)
                {
                    return;
                }
                // Each state row j is cut from the same mask, passing a square size equal to the
                // mask's width.
                int numButtons = 4;
                bool isDarkSkin = IsDark();

                // Glyph artwork is chosen by skin and by size: SMALL uses the small variants.
                bool isSmall = (this.CustomControlSize == ECustomControlSize.SMALL);
                string maskName = isDarkSkin ? "ComboBox" : "ComboBoxLight";
                string glyphName = isDarkSkin ? (isSmall ? "ComboGlyphSmall" : "ComboGlyph") : (isSmall ? "ComboGlyphLightSmall" : "ComboGlyphLight");
                
                Bitmap mask = ControlImages.GetImage(maskName);

                allImages = new Bitmap[4][];

                for (int j = 0; j < 4; j++)
                {
                    allImages[j] = ControlImages.SliceImage(mask, j, new Size(mask.Width, mask.Width), numButtons);
                }

                images = allImages[0];
                imagesSunken = allImages[2];
                imagesActive = allImages[3];
                imagesDisabled = allImages[1];

                cWidth = images[0].Width;
                cHeight = images[0].Height;

                imgGlyph = new Bitmap(ControlImages.GetImage(glyphName, true, 0));
                imgGlyphActive = new Bitmap(ControlImages.GetImage(glyphName, true, 1));
                imgGlyphPressed = new Bitmap(ControlImages.GetImage(glyphName, true, 2));
                imgGlyphDisabled = new Bitmap(ControlImages.GetImage(glyphName, true, 3));

                // On the dark skin every glyph copy is passed through ChangeLightLevel with 0.9.
                if (isDarkSkin)
                {
                    foreach (Bitmap bmp in GlyphImages)
                    {
                        ControlImages.ChangeLightLevel(bmp, 0.9f);
                    }
                }

                imgCheck = ControlImages.GetImage(isSmall ? "CheckBoxSmall" : "CheckBox", true, 5);
            }
        }

        /// <summary>
        /// Draws one dropped row into an off-screen bitmap, then copies it to the target Graphics.
        /// Calls for the edit part or index -1 return at once, since OnPaint draws the closed box.
        /// Any exception is traced and swallowed, so a failing row does not stop the list from
        /// showing.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            try
            {
                // Rows can be drawn before the first OnPaint, so the artwork is loaded here too.
                SliceImages();
                Rectangle r = e.Bounds;
                Brush b = new SolidBrush(Color.Red);
                bool isEdit = (e.State & DrawItemState.ComboBoxEdit) == DrawItemState.ComboBoxEdit;
                bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                bool focused = (e.State & DrawItemState.Focus) == DrawItemState.Focus;
                bool invalid = e.Index < 0;
                if (isEdit || invalid)
                {
                    if (b != null)
                    {
                        b.Dispose();
                    }
                    return;
                }
                // Source rectangle in the joined frame, shifted down by the closed box height so
                // the row background is cut from the list part of the skin.
                Rectangle rTextArea = new Rectangle(e.Bounds.X, e.Bounds.Y + this.DisplayRectangle.Height,             e.Bounds.Width, e.Bounds.Height);

                // The buffer covers the full list plus the box: MaxDropDownItems 8, row height 16
                // and a 21-pixel box give 149 pixels.
                int height = MaxDropDownItems * (DrawMode == DrawMode.OwnerDrawVariable ? DropDownItemHeight : ItemHeight) + this.DisplayRectangle.Height;
                int width = DropDownWidth;

                using (Bitmap bmAll = new Bitmap(width, height))
                using (Graphics g = Graphics.FromImage(bmAll))
                {
                    g.FillRectangle(Brushes.White, e.Bounds);

                    Rectangle rAll = new Rectangle(0, 0, width, height);
                    object o = Items[e.Index];
                    String text = o.ToString();
                    // An item whose text is exactly "-" is a separator: it gets a line instead of
                    // text and never the pressed look.
                    bool sep = text == "-";
                    // Selected and focused rows use the sunken slices, every other row the active
                    // slices.
                    Bitmap[] btnList = selected && focused && !sep ? imagesSunken : imagesActive;
                    Bitmap bmJoined = ControlImages.BuildJoinedControl(btnList, rAll.Size, false);

                    g.DrawImage(bmJoined, r,
                        rTextArea,
                        GraphicsUnit.Pixel);

                    MiscUtils.TraceMsg("Building element #{1} state='{2}' txt='{3}' in {0}", e.Bounds, e.Index, e.State, text);

                    StringFormat sf = new StringFormat();
                    sf.Alignment = StringAlignment.Near;
                    sf.FormatFlags = StringFormatFlags.NoWrap;

                    bool showMenu = false;
                    // A single MenuItem anywhere in the list indents every row, so all text lines
                    // up after the check column.
                    foreach (object o1 in Items)
                    {
                        if (o1 is MenuItem)
                        {
                            showMenu = true;
                            break;
                        }
                    }
                    int indent = showMenu && ItemsCanBeChecked ? 15 : 1;
                    SizeF sizeText = g.MeasureString(text, this.Font);
                    // Text is centred vertically: a 16-pixel row with 13-pixel text starts at r.Y
                    // + 1, as (int)3.0 / 2 is 1.
                    Rectangle rText = new Rectangle( r.X+indent,
                        (r.Y + (int)(r.Height - sizeText.Height) / 2),r.Width-indent,r.Height);

                    Color crText = IsDark() ? QuarevelConstants.ColorForeLight : QuarevelConstants.ColorForeDark;

                    if (o is MenuItem)
                    {
                        MenuItem mi = o as MenuItem;
                        // The check mark is centred in the 15-pixel column: an 11-pixel image sits
                        // at x = 2.
                        if (mi.Checked)
                        {
                            // If checked get rect of image
                            // Have to do it here to double buffer it
                            g.DrawImage(imgCheck,              new Rectangle(new Point( (15-imgCheck.Width)/2, r.Y + (r.Height -              imgCheck.Height) / 2), imgCheck.Size));
                        }
                        if (sep)
                        {
                            g.DrawLine(Pens.Black, 5, r.Y + r.Height / 2, r.Width - 10, r.Y + r.Height / 2);
                        }
                        // Disabled menu items are drawn in gray; their selection is later refused
                        // by TriggerMenuItem.
                        if (!mi.Enabled)
                        {
                            crText = Color.Gray;
                        }
                    }

                    if (!sep)
                    {
                        g.DrawString(text, e.Font, new SolidBrush(crText), rText, sf);
                    }
                    if (sf != null)
                    {
                        sf.Dispose();
                    }
                    if (b != null)
                    {
                        b.Dispose();
                    }
                    // The whole buffer is copied at the origin of the target Graphics.
                    e.Graphics.DrawImage(bmAll, Point.Empty);
                }
            }
            catch (Exception ex)
            {
                MiscUtils.TraceMsg("Got exception in DrawItem of KComboBox: {0}", ex);
            }

        }

        /// <summary>
        /// Paints the closed box in order: parent colour fill, frame for the current state, arrow
        /// glyph at the right, then Text.
        /// </summary>
        protected override void OnPaint( PaintEventArgs e )
        {
            SliceImages();
            Graphics g = e.Graphics;
            Console.WriteLine("ClipRect={0}", e.ClipRectangle);
            // fill with background color
            if (Parent.BackColor != Color.Transparent)
            {
                g.Clear(Parent.BackColor);
            }


			// Later checks win: disabled beats sunken, sunken beats focused, focused beats normal.
			Bitmap [] btnList = images;
            if (Focused)
            {
                btnList = imagesActive;
            }
            if (isSunken)
            {
                btnList = imagesSunken;
            }
            if (!Enabled)
            {
                btnList = imagesDisabled;
            }

			Rectangle rTextArea = this.DisplayRectangle;

            // draw the frame
            Rectangle rAll = RectangleListAndText;
            isSunken = false;
			Bitmap bmJoined = ControlImages.BuildJoinedControl( btnList,isSunken ? rAll.Size : rTextArea.Size, false);
            g.DrawImage( bmJoined, 0, 0);

			// draw the image
			Bitmap bmGlyph = Enabled ? imgGlyph : imgGlyphDisabled;
            // The glyph sits 5 pixels in from the right edge and is centred vertically in the
            // display rectangle.
            Rectangle rGlyphDest = new Rectangle( rTextArea.Width - bmGlyph.Width - 5, (rTextArea.Height - bmGlyph.Height)/2, 
				bmGlyph.Width, bmGlyph.Height );
            Rectangle rGlyphSrc = new Rectangle( new Point(0,0), bmGlyph.Size );

			g.DrawImage( bmGlyph, 
				rGlyphDest, rGlyphSrc,
				GraphicsUnit.Pixel );

            // draw the text
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Near;
            sf.FormatFlags = StringFormatFlags.NoWrap;
            SizeF sizeText = g.MeasureString(Text, this.Font);
            // The text box starts 5 pixels in and is 20 pixels narrower than the display area,
            // leaving room for the glyph.
            Rectangle rText = new Rectangle( 5, (int)(Height-sizeText.Height)/2,	rTextArea.Width - 20, rTextArea.Height );
            Color crText = IsDark() ? QuarevelConstants.ColorForeLight : QuarevelConstants.ColorForeDark;
            Brush brText = new SolidBrush( crText );

			g.DrawString( Text, 
				Font,
				Enabled ? brText : Brushes.Gray, 
				rText, sf );
        }

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			base.OnPaintBackground (e);
		}

        /// <summary>
        /// On displays scaled above 100% the stored row height can grow to scaledItemHeight but
        /// never shrinks; every row then gets the same DropDownItemHeight.
        /// </summary>
        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            if (GraphicsUtils.DpiRatioX > 1.0001)
            {
                if (scaledItemHeight > DropDownItemHeight)
                {
                    DropDownItemHeight = scaledItemHeight;
                }
            }
            e.ItemHeight = DropDownItemHeight;
        }
        /// <summary>
        /// Focus, enter and location changes repaint so the frame switches between the normal and
        /// active slices.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Refresh();
        }
        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            Refresh();
        }
        /// <summary>
        /// Leaving the control also drops the sunken look before repainting.
        /// </summary>
        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            isSunken = false;
            Refresh();
        }
        /// <summary>
        /// Marks the box sunken for the repaint that follows the list opening.
        /// </summary>
        protected override void OnDropDown(EventArgs e)
        {
            base.OnDropDown(e);
            Console.WriteLine( "In dropdown DroppedDown: {0}", DroppedDown );
            isSunken = true;
            Refresh();
        }
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            Refresh();
        }
        /// <summary>
        /// Clicks the selected MenuItem when enabled; a disabled one clears selectionValid so the
        /// calling handler restores the previous choice. Selections that are not MenuItem objects
        /// do nothing.
        /// </summary>
        void TriggerMenuItem()
        {
            if (SelectedIndex >= 0 && Items != null && Items.Count > SelectedIndex && Items[SelectedIndex] is MenuItem)
            {
                MenuItem mi = Items[SelectedIndex] as MenuItem;
                if (mi.Enabled)
                {
                    mi.PerformClick();
                }
                else
                {
                    selectionValid = false;
                }
                Refresh();
            }
        }
        /// <summary>
        /// C# 1.1 doesn't appear to have granular enough controls on receiving the change event
        /// in this, we're getting so many events that I don't know which of the events corresponds to
        /// a selection change from the keyboard
        /// </summary>
        /// <param name="index"></param>
        public void SetSelectedIndex(int index)
        {
            // Setting SelectedIndex raises the selection events, so the flag is set first to keep
            // this change from clicking a menu item. When the index already matches, no event
            // fires and the flag is left as it was.
            if (SelectedIndex != index)
            {
                menuClicksDisabled = true;
                SelectedIndex = index;
            }
        }
        /// <summary>
        /// Selects the first checked MenuItem, e.g. index 2 when items 0 and 1 are unchecked; if
        /// none is checked the selection stays.
        /// </summary>
        public void UpdateSelectedMenuIndex()
        {
            if (Items != null)
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i] is MenuItem)
                    {
                        MenuItem mi = Items[i] as MenuItem;
                        if (mi.Checked)
                        {
                            SetSelectedIndex(i);
                            return;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs on a user-committed choice: resets selectionValid, clicks the item unless a
        /// programmatic change is pending, then keeps the choice or falls back.
        /// </summary>
        protected override void OnSelectionChangeCommitted(EventArgs e)
        {
            selectionValid = true;
            base.OnSelectionChangeCommitted(e);
            Refresh();
            if (!menuClicksDisabled)
            {
                TriggerMenuItem();
            }
            menuClicksDisabled = false;
            if (selectionValid)
            {
                lastSelectedIndex = SelectedIndex;
            }
            else
            {
                // A lastSelectedIndex of -1 passes to SetSelectedIndex as no selection; an index
                // at or past the current item count becomes -1.
                if (Items != null && lastSelectedIndex < Items.Count)
                {
                    SetSelectedIndex(lastSelectedIndex);
                }
                else
                {
                    SetSelectedIndex(-1);
                }
            }
        }
        /// <summary>
        /// Never clicks a menu item, but clears menuClicksDisabled so the next committed choice
        /// can.
        /// </summary>
        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            selectionValid = true;
            base.OnSelectedIndexChanged(e);
            Refresh();
            menuClicksDisabled = false;
            if (selectionValid)
            {
                lastSelectedIndex = SelectedIndex;
            }
            else
            {
                if (Items != null && lastSelectedIndex < Items.Count)
                {
                    SetSelectedIndex(lastSelectedIndex);
                }
                else
                {
                    SetSelectedIndex(-1);
                }
            }
        }

        /// <summary>
        /// Frees the four glyph copies after the base disposal; the frame slices and check mark are
        /// not released here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            foreach (Bitmap bmp in GlyphImages)
            {
                if (bmp != null)
                {
                    bmp.Dispose();
                }
            }
        }
    }
}
