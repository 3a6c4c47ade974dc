/*
 * Paints a menu strip from skinned bitmaps. The top-level bar and its items are built from four
 * state slices of a combo-box image plus a drop glyph. The dark or light set is chosen from the
 * brightness of the form that owns MainMenuStrip. SliceImages loads and caches the bitmaps once,
 * on the first paint that needs them. Drop-down items mostly use the base drawing, apart from the
 * selection highlight and the text colour. MainMenuStrip must be set before painting, because
 * IsDark walks up from its parent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GarroLio;

namespace Quarevel.Controls
{
    public class KMenuStripRenderer : ToolStripRenderer
    {
        /// <summary>
        /// The four state sets (normal, sunken, active and disabled) are assigned from the slices
        /// in SliceImages.
        /// </summary>
        private Bitmap[] images;
        private Bitmap[] imagesSunken;
        private Bitmap[] imagesActive;
        private Bitmap[] imagesDisabled;

        private Bitmap[][] allImages;

        private int cWidth;
        private int cHeight;

        private Bitmap imgGlyph;
        private Bitmap imgGlyphActive;
        private Bitmap imgGlyphPressed;
        private Bitmap imgGlyphDisabled;

        private Bitmap imgCheck;

        /// <summary>
        /// Read and then reset to false inside RenderMainItem.
        /// </summary>
        private bool isSunken;

        public MenuStrip MainMenuStrip { get; set; }

        /// <summary>
        /// Walks up the parent chain to the first Form. A back colour brightness below 0.5 counts
        /// as dark, and having no form counts as light. For example, a black form gives brightness
        /// 0, which is dark.
        /// </summary>
        private bool IsDark()
        {
            Control parent = MainMenuStrip.Parent;
            while ((parent != null) && !(parent is Form))
            {
                parent = parent.Parent;
            }
            if (parent != null)
            {
                return parent.BackColor.GetBrightness() < 0.5;
            }
            return false;
        }

        /// <summary>
        /// A new array on each read. SliceImages uses it to apply the dark adjustment to all four
        /// glyphs.
        /// </summary>
        private Bitmap[] GlyphImages
        {
            get
            {
                return new Bitmap[]
				{
					imgGlyph,
					imgGlyphActive,
					imgGlyphDisabled,
					imgGlyphPressed
				};
            }
        }

        // Slice the title images and keep them
        private void SliceImages()
        {
            // The null check makes loading happen once. The image set is chosen by the theme at
            // that moment, but text colours still call IsDark on every paint.
            lock (this)
            {
                if (images != null)
                    return;

                int numImages = 4;
                bool dark = IsDark();
                string imgName = dark ? "ComboBox" : "ComboBoxLight";
                string imgGlyphName = dark ? "ComboGlyph" : "ComboGlyphLight";

                Bitmap img = ControlImages.GetImage(imgName);

                allImages = new Bitmap[4][];

                // Slices the image into 4 pieces, each with an edge as long as the image's width.
                // Slice 0 becomes normal, 1 disabled, 2 sunken and 3 active.
                for (int imgIndex = 0; imgIndex < 4; imgIndex++)
                    allImages[imgIndex] = ControlImages.SliceImage(img, imgIndex, new Size(img.Width, img.Width), numImages);

                images = allImages[0];
                imagesSunken = allImages[2];
                imagesActive = allImages[3];
                imagesDisabled = allImages[1];
                cWidth = images[0].Width;
                cHeight = images[0].Height;

                imgGlyph = new Bitmap(ControlImages.GetImage(imgGlyphName, true, 0));
                imgGlyphActive = new Bitmap(ControlImages.GetImage(imgGlyphName, true, 1));
                imgGlyphPressed = new Bitmap(ControlImages.GetImage(imgGlyphName, true, 2));
                imgGlyphDisabled = new Bitmap(ControlImages.GetImage(imgGlyphName, true, 3));
                
                // Only the dark set's glyphs get the light-level change, applied in place to the
                // new Bitmap copies.
                if (dark)
                {
                    foreach (Bitmap b in GlyphImages)
                        ControlImages.ChangeLightLevel(b, 0.9f);
                }

                imgCheck = ControlImages.GetImage("CheckBox", true, 5);
            }
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            base.OnRenderSeparator(e);
            if (e.Item.Visible)
            {
                // Draws a 1-pixel black line at the item's mid-height, inset 5 pixels from each
                // side.
                Rectangle rect = new Rectangle(5, e.Item.Height / 2, e.Item.Width - 10, 1);
                e.Graphics.FillRectangle(Brushes.Black, rect);
            }
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // The position comes from the image rectangle's width, not its X. For example, a
            // 16-wide image area and a 12-pixel check give (14, 6).
            Rectangle checkRect = new Rectangle(new Point((e.ImageRectangle.Width + imgCheck.Width) / 2, imgCheck.Height / 2), imgCheck.Size);
            e.Graphics.DrawImage(imgCheck, checkRect);
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            base.OnRenderToolStripBackground(e);
            // Only the top-level strip gets the skinned background. Drop-downs keep the base
            // background.
            if (!e.ToolStrip.IsDropDown)
            {
                SliceImages();

                Rectangle dest = new Rectangle(0, 0, e.ToolStrip.Width, e.ToolStrip.Height);
                Rectangle source = dest;

                // Builds the active slices out to the strip's size, then draws the whole built
                // bitmap into the strip.
                Bitmap curBmp = ControlImages.BuildJoinedControl(imagesActive, dest.Size, false);
                source = new Rectangle(0, 0, curBmp.Width, curBmp.Height);

                if (IsDark())
                    e.Graphics.Clear(Color.Transparent);

                e.Graphics.DrawImage(curBmp, dest, source, GraphicsUnit.Pixel);
            }
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // The arrow colour is changed before the base call so the base draws it in white.
            if (IsDark())
                e.ArrowColor = Color.White;

            base.OnRenderArrow(e);
        }

        /// <summary>
        /// Top-level item text is drawn by hand. It starts 4 pixels in, is centred vertically and
        /// never wraps. It stops 5 pixels plus the glyph width short of the right edge, leaving
        /// room for the drop glyph.
        /// </summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (!e.Item.IsOnDropDown)
            {
                SliceImages();
                // The x-offset of renderer text
                int xoff = 4;

                SizeF txtSize = e.Graphics.MeasureString(e.Text, e.TextFont);
                StringFormat stringFormat = new StringFormat();
                stringFormat.Alignment = StringAlignment.Near;
                stringFormat.FormatFlags = StringFormatFlags.NoWrap;
                Rectangle destRect = new Rectangle(0, 0, e.Item.Width - imgGlyph.Width - 5, e.Item.Height);
                Rectangle txtRect = new Rectangle(destRect.X + xoff, destRect.Y + (int)(destRect.Height - txtSize.Height) / 2, destRect.Width - xoff, destRect.Height);
                Color txtColor = IsDark() ? QuarevelConstants.ColorForeLight : QuarevelConstants.ColorForeDark;

                if (!e.Item.Enabled)
                    txtColor = Color.Gray;

                // Don't ever wrap the text
                e.Graphics.DrawString(e.Text.Replace("&&", "&"), e.TextFont, new SolidBrush(txtColor), txtRect, stringFormat);
            }
            else
            {
                base.OnRenderItemText(e);
            }
        }

        /// <summary>
        /// A selected drop-down item gets the highlight, and a top-level item gets the full skin.
        /// Any other drop-down item only has its text colour set, and only while it is enabled.
        /// </summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            base.OnRenderMenuItemBackground(e);

            if (!e.Item.Visible)
                return;

            SliceImages();

            if (e.Item.IsOnDropDown && e.Item.Selected)
            {
                RenderSelectedItem(e);
            }
            else if (!e.Item.IsOnDropDown)
            {
                RenderMainItem(e);
            }
            else if (IsDark())
            {
                if (e.Item.Enabled)
                    e.Item.ForeColor = QuarevelConstants.ColorForeLight;
            }
            else
            {
                if (e.Item.Enabled)
                    e.Item.ForeColor = QuarevelConstants.ColorForeDark;
            }
        }

        // Mono paints top-level menu items through the button background.
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            // Only menu items are redirected. Other buttons keep the base drawing.
            if (e.Item is ToolStripMenuItem) OnRenderMenuItemBackground(e); else base.OnRenderButtonBackground(e);
        }

        /// <summary>
        /// Later assignments override earlier ones, so disabled wins over sunken, sunken over
        /// focused, and focused over normal. The glyph sits 5 pixels from the right edge, centred
        /// vertically. The disabled glyph is chosen from the menu strip's Enabled state.
        /// </summary>
        private void RenderMainItem(ToolStripItemRenderEventArgs e)
        {
            Graphics g = e.Graphics;
            if (e.ToolStrip.BackColor != Color.Transparent)
                g.Clear(e.ToolStrip.Parent.BackColor);

            Bitmap[] imgComp = images;

            if (e.ToolStrip.Focused)
                imgComp = imagesActive;
            if (isSunken)
                imgComp = imagesSunken;
            if (!e.ToolStrip.Enabled)
                imgComp = imagesDisabled;

            Rectangle srcRect = new Rectangle(0, 0, e.Item.Width, e.Item.Height);
            Rectangle dstRect = srcRect;

            isSunken = false;
            Bitmap bord = ControlImages.BuildJoinedControl(imgComp, isSunken ? dstRect.Size : srcRect.Size, false);
            Bitmap img = MainMenuStrip.Enabled ? imgGlyph : imgGlyphDisabled;
            Rectangle imgDest = new Rectangle(srcRect.Width - img.Width - 5, (srcRect.Height - img.Height) / 2, img.Width, img.Height);
            Rectangle imgSrc = new Rectangle(new Point(0, 0), img.Size);

            g.DrawImage(bord, 0, 0);
            g.DrawImage(img, imgDest, imgSrc, GraphicsUnit.Pixel);
            e.Item.ForeColor = IsDark() ? QuarevelConstants.ColorForeLight : QuarevelConstants.ColorForeDark;
        }

        /// <summary>
        /// Builds the highlight 1 pixel narrower and 1 pixel taller than the item, starting at x 1.
        /// It then stretches the bitmap's inside, less a 5-pixel border on every side, into that
        /// area. An enabled, selected item that is not a separator uses the sunken set, and every
        /// other case uses the active set.
        /// </summary>
        private void RenderSelectedItem(ToolStripItemRenderEventArgs e)
        {
            // Draw contour in window
            Rectangle destRect = new Rectangle(1, 0, e.Item.Width - 1, e.Item.Height + 1);
            Bitmap[] imgComp = null;

            if (e.Item.Enabled)
                imgComp = e.Item.Selected && !(e.Item is ToolStripSeparator) ? imagesSunken : imagesActive;
            else
                imgComp = imagesActive;

            Bitmap bord = ControlImages.BuildJoinedControl(imgComp, destRect.Size, false);
            Rectangle sourceRect = new Rectangle(5, 5, bord.Width - 10, bord.Height - 10);
            e.Graphics.DrawImage(bord, destRect, sourceRect, GraphicsUnit.Pixel);
        }
    }
}
