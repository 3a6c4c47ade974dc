/*
 * Loads skin bitmaps from this assembly's resources and turns them into artwork for controls of
 * any size. GetImage fetches a named image, can scale its brightness, and can cut one equal-sized
 * cell out of a strip of states. SliceImage splits a cell into a 3x3 grid of corners, edges and
 * centre by margins. BuildJoinedControl reassembles that grid at a requested size, stretching or
 * tiling the middle slices and scaling everything when the control is smaller than the artwork.
 * Results of these three are kept in static caches keyed by name or by object reference, so later
 * calls return the same shared objects. Other helpers load embedded fonts, measure text to move
 * and resize controls when their text changes, and paint bitmap values in a DataGrid column.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Collections;
using Quarevel.Utils;

namespace Quarevel.Controls
{
    /// <summary>
    /// Apart from the private singleton, every member is static; the singleton exists so
    /// ImageManager and GetFont can reach this assembly through Instance.GetType().Assembly.
    /// </summary>
    public class ControlImages
    {
        public const string ImageNameQuarevelProLogo = "QuarevelProLogo";

        // Control images (used for both Form and Control)
        public const string ImageNameTabPane = "TabBox";
        public const string ImageNameTabPaneDark = "TabBoxDark";
        public const string ImageNameTabControl = "TabButtonsLRC";
        public const string ImageNameTabControlDark = "TabButtonsDarkLRC";
        public const string ImageNameCursor = "SliderButtons";
        public const string ImageNameCursorSmall = "SliderButtonsSmall";
        public const string ImageNameTrail = "SliderBox";
        public const string ImageNameTrailSmall = "SliderBoxSmall";

        /// <summary>
        /// ImageNameButtons and ImageNameButtonsWorkflow hold the same resource name, as do
        /// ImageNameTabPane and ImageNameGroupBoxTab, so either spelling hits the same cache entry
        /// in bitmaps and returns the same Bitmap object.
        /// </summary>
        public const string ImageNameButtons = "ButtonsWorkflow";
        public const string ImageNameButtonsWorkflow = "ButtonsWorkflow";
        public const string ImageNameButtonsWorkflowNoHighlight = "ButtonsWorkflowNoHighlight";
        public const string ImageNameButtonsTutorial = "ButtonsTutorial";
        public const string ImageNameButtonsDisclosure = "ButtonsDisclosure";
        public const string ImageNameButtonsDisclosureArrow = "DisclosureArrow";
        public const string ImageNameButtonsDisclosureArrowExpanded = "DisclosureArrowExpanded";
        public const string ImageNameButtonsProcess = "ButtonsProcess";
        public const string ImageNameButtonsProcessApply = "ButtonsProcessApply";
        public const string ImageNameButtonsProcessDark = "ButtonsProcessDark";

        public const string ImageNameGroupBox = "GroupBox";
        public const string ImageNameGroupBoxWorkflow = "GroupBoxWorkflow";
        public const string ImageNameGroupBoxTutorial = "GroupBoxTutorial";
        public const string ImageNameGroupBoxSettings = "GroupBoxSettings";
        public const string ImageNameGroupBoxSettingsSingle = "GroupBoxSettingsSingle";
        public const string ImageNameGroupBoxTab = "TabBox";

        public const string ImageNameRadioButtons = "RadioButtons";

        public const string ImageNameCheckBox = "CheckBox";
        public const string ImageNameCheckBoxSmall = "CheckBoxSmall";

        public const string ImageNameComboBoxGlyph = "ComboGlyph";
        public const string ImageNameComboBoxGlyphSmall = "ComboGlyphSmall";
        public const string ImageNameComboBox = "ComboBox";

        public const string ImageNameComboBoxGlyphLight = "ComboGlyphLight";
        public const string ImageNameComboBoxGlyphLightSmall = "ComboGlyphLightSmall";
        public const string ImageNameComboBoxLight = "ComboBoxLight";

        public const string ImageNameButtonRound = "ButtonsRound";

        public const string ImageNameButtonsUndo = "ButtonsUndoGlyph";
        public const string ImageNameButtonsRedo = "ButtonsRedoGlyph";
        public const string ImageNameButtonsZoomIn = "ButtonsZoomInGlyph";
        public const string ImageNameButtonsZoomOut = "ButtonsZoomOutGlyph";

        public const string ImageNameScrollbar = "ScrollBar";
        public const string ImageNameScrollbar_Flat = "ScrollBar_Flat";
        public const string ImageNameScrollbarSmall = "ScrollBarSmall";

        public const string ImageNameStarUnrated = "StarUnrated";
        public const string ImageNameStarHighlighted = "StarHighlighted";
        public const string ImageNameStarRated = "StarRated";

        // Form frame buttons
        public const string ImageNameFormButtonsClose = "Windowframe_Close_buttons";
        public const string ImageNameFormButtonsMinimize = "Windowframe_Min_buttons";
        public const string ImageNameFormButtonsRestore = "Windowframe_Restore_buttons";
        public const string ImageNameFormButtonsMaximize = "Windowframe_Max_buttons";
        public const string ImageNameFormTitle = "Windowframe_Titlebar";
        /// <summary>
        /// These seven strings through ImageNameFormButtonsForTouchScreen are name fragments, not
        /// whole resource names, and nothing in this class joins them into a lookup key.
        /// </summary>
        public const string ImageNameFormButtonsImagePrefixBig = "TitleBig";
        public const string ImageNameFormButtonsImagePrefixSmall = "TitleSmall";
        public const string ImageNameFormButtonsForClose = "Close";
        public const string ImageNameFormButtonsForMax = "Max";
        public const string ImageNameFormButtonsForRestore = "Restore";
        public const string ImageNameFormButtonsForMin = "Min";
        public const string ImageNameFormButtonsForTouchScreen = "_TouchScreen";

        // New frame images
        public const string ImageNameFormTitleBarLightLarge_TouchScreen = "Windowframe_Titlebar_Light_30px";
        public const string ImageNameFormTitleBarLightLarge = "Windowframe_Titlebar_Light_28px";
        public const string ImageNameFormTitleBarLightSmall = "Windowframe_Titlebar_Light_22px";
        public const string ImageNameFormTitleBarDarkLarge = "Windowframe_Titlebar_Dark_30px";
        public const string ImageNameFormTitleBarDarkSmall = "Windowframe_Titlebar_Dark_22px";

        // Other images
        public const string ImageNameFolderIcon = "FolderIcon";



        // Font

        public const string DefaultFontName = "Tahoma";        
        public static readonly Color DefaultFontColor = Color.FromArgb(27, 27, 27);
        /// <summary>
        /// One brush shared by every caller for the life of the process; disposing it anywhere
        /// would break all later drawing that uses it.
        /// </summary>
        public static readonly Brush DefaultFontBrush = new System.Drawing.SolidBrush(DefaultFontColor);


        private static System.Resources.ResourceManager imageManager;
        private static ControlImages instance;

        /// <summary>
        /// Cache for GetImage, keyed by resource name, by name plus a light suffix, or by the cell
        /// key built from name, orientation, size and index. Entries are never removed, so each
        /// returned Bitmap is shared by all callers and must not be disposed or drawn on.
        /// </summary>
        static Dictionary<string, Bitmap> bitmaps = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Cache for SliceImage: source Bitmap reference, then item Size, then an (imgIdx,
        /// vertical, margin) tuple, down to the nine-slice array. Bitmap keys compare by reference,
        /// so a copy of a source bitmap misses.
        /// </summary>
        static Hashtable slicedImages = new Hashtable();
        /// <summary>
        /// Cache for BuildJoinedControl: slice array reference, then control Size, down to the
        /// assembled Bitmap. Passing the array that SliceImage returned from its own cache makes
        /// repeat builds hit here.
        /// </summary>
        static Hashtable builtImages = new Hashtable();
                

        public static System.Resources.ResourceManager ImageManager
        {
            get
            {
                if (imageManager == null)
                {
                    // Images come from the "QuarevelControls.ControlImages" resources in the
                    // assembly that holds this class.
                    imageManager = new System.Resources.ResourceManager("QuarevelControls.ControlImages", ControlImages.Instance.GetType().Assembly);
                }
                return imageManager;
            }

        }

        /// <summary>
        /// Created on first access; only its type is used, to find the assembly that holds the
        /// images and fonts.
        /// </summary>
        public static ControlImages Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ControlImages();
                }
                return instance;
            }

        }

        private ControlImages()
        {
            
        }

        /// <summary>
        /// Returns the cached bitmap when there is one, otherwise loads the resource, applies the
        /// light level once and caches the result. A positive lightLevel selects the key name +
        /// "Light" + level, while zero or negative levels use the bare name. The level is formatted
        /// with the current culture, so ("CheckBox", 0.5) is cached as CheckBoxLight0.5 or
        /// CheckBoxLight0,5.
        /// </summary>
        public static Bitmap GetImage(string imgResourceName, float lightLevel)
        {
            
            string imgResourceNameTemp = string.Format("{0}Light{1}", imgResourceName, lightLevel);

            if (bitmaps.ContainsKey(lightLevel > 0 ? imgResourceNameTemp : imgResourceName))
            {
                return bitmaps[lightLevel > 0 ? imgResourceNameTemp : imgResourceName];
            }
            else
            {
                
                // GetObject yields null for an unknown name; with no light level that null is
                // cached and returned, and with a positive level ChangeLightLevel fails on it.
                Bitmap im = (Bitmap)ImageManager.GetObject(imgResourceName);

                if (lightLevel > 0)
                {
                    ChangeLightLevel(im, lightLevel);
                    imgResourceName = imgResourceNameTemp;
                }

                bitmaps.Add(imgResourceName, im); 
                return im;
            }
            
        }

        /// <summary>
        /// -1 means no light adjustment, so the image is cached and returned under its bare
        /// resource name.
        /// </summary>
        public static Bitmap GetImage(string imgResourceName)
        {
            return GetImage(imgResourceName, -1);
        }

        /// <summary>
        /// Cuts cell imgIdx out of a strip of equal cells laid side by side, or stacked when
        /// vertical is true, and caches it under name_vertical_width_height_index. Example:
        /// ("ScrollBar", false, 2, 16x16) copies source x 32..47, y 0..15 into a new 16x16 bitmap
        /// keyed ScrollBar_False_16_16_2.
        /// </summary>
        public static Bitmap GetImage(string imgResourceName, bool vertical, int imgIdx, Size itemSize)
        {
            Bitmap imgControl = GetImage(imgResourceName); 

            StringBuilder sb = new StringBuilder(imgResourceName);
            sb.Append("_");
            sb.Append(vertical);
            sb.Append("_");
            sb.Append(itemSize.Width);
            sb.Append("_");
            sb.Append(itemSize.Height);
            sb.Append("_");
            sb.Append(imgIdx);

            Bitmap bm = null;

            if (bitmaps.ContainsKey(sb.ToString()))
            {
                bm = bitmaps[sb.ToString()];
            }
            else
            {
                
                bm = new Bitmap(itemSize.Width, itemSize.Height);

                int x = vertical ? 0 : imgIdx * itemSize.Width;
                int y = vertical ? imgIdx * itemSize.Height : 0;

                Rectangle srcRect = new Rectangle(x, y, itemSize.Width, itemSize.Height);

                Graphics g = Graphics.FromImage(bm);

                Point posOffset = Point.Empty;

                // Only the maximize and minimize frame buttons are drawn shifted inside their
                // cell, 4 px up and 2 px down; the shift cuts that many rows off one edge and
                // leaves as many transparent rows at the other.
                if (imgResourceName == ControlImages.ImageNameFormButtonsMaximize)
                {
                    posOffset.Y -= 4;
                }

                if (imgResourceName == ControlImages.ImageNameFormButtonsMinimize)
                {
                    posOffset.Y += 2;
                }

                g.DrawImage(imgControl, new Rectangle(posOffset, itemSize),
                                srcRect, GraphicsUnit.Pixel);

                g.Dispose();

                bitmaps.Add(sb.ToString(), bm); 
            }
            return bm; 
        }

        /// <summary>
        /// Takes square cells whose side is the strip's shorter dimension. Example: a 64x16 strip
        /// gives 16x16 cells, so imgIdx 3 with vertical false reads x 48..63.
        /// </summary>
        public static Bitmap GetImage(string imgResourceName, bool vertical, int imgIdx)
        {
            Bitmap imgControl = GetImage(imgResourceName);
            int itemSize = Math.Min(imgControl.Width, imgControl.Height);
            return GetImage(imgResourceName, vertical, imgIdx, new Size(itemSize, itemSize));
        }

        public static Bitmap GetImage(string imgResourceName, bool vertical)
        {
            return GetImage(imgResourceName, vertical, 0);
        }



        /// <summary>
        /// Writes the image enlarged by an integer factor as a PNG, using the Graphics default
        /// interpolation; a 16x16 image with factor 8 becomes 128x128. The enlarged bitmap is not
        /// cached.
        /// </summary>
        static void SaveBig(Bitmap im, string path, int factor)
        {
            int outW = im.Width * factor;
            int outH = im.Height * factor;

            Bitmap outBm = new Bitmap(outW, outH);

            Graphics g = Graphics.FromImage(outBm);

            Rectangle srcRect = new Rectangle(0, 0, im.Width, im.Height);
            Rectangle dstRect = new Rectangle(0, 0, outW, outH);

            g.DrawImage(im, dstRect, srcRect, GraphicsUnit.Pixel);

            g.Dispose();

            outBm.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }

        public static void SaveBig(Bitmap im, string path)
        {
            SaveBig(im, path, 8);
        }

        /// <summary>
        /// Saves with factor 8 to one fixed path.
        /// </summary>
        public static void SaveBig(Bitmap im)
        {
            SaveBig(im, @"C:\Temp\test.png");
        }
             

        /// <summary>
        /// Columns are margin.Left, the remainder and margin.Right wide, and rows margin.Top, the
        /// remainder and margin.Bottom high, read from cell imgIdx of a strip laid out as in
        /// GetImage. Example: itemSize 30x20, margin 8, vertical, imgIdx 1 gives columns 8/14/8 and
        /// rows 8/4/8 starting at source y 20. Each margin and each remainder must be above zero,
        /// since Bitmap rejects a zero or negative size.
        /// </summary>
        public static Bitmap[] SliceImage(Bitmap srcImage, bool vertical, int imgIdx, Size itemSize, Padding margin) // inherited slicing parameters for image sequence
        {
            // Cached by source bitmap reference, then itemSize, then imgIdx with orientation and margin.
            Hashtable sizeH = null;
            Hashtable imgIdxH = null;
            Tuple<int, bool, Padding> imgKey = Tuple.Create(imgIdx, vertical, margin);

            if (slicedImages.ContainsKey(srcImage))
            {
                sizeH = slicedImages[srcImage] as Hashtable;
                if (sizeH.ContainsKey(itemSize))
                {
                    imgIdxH = sizeH[itemSize] as Hashtable;
                    if (imgIdxH.ContainsKey(imgKey))
                    {
                        return (Bitmap[])imgIdxH[imgKey];
                    }
                }
                else
                {
                    imgIdxH = new Hashtable();
                    sizeH[itemSize] = imgIdxH;
                }
            }
            else
            {
                sizeH = new Hashtable();
                imgIdxH = new Hashtable();
                slicedImages[srcImage] = sizeH;
                sizeH[itemSize] = imgIdxH;
            }

            Bitmap[] imgs = new Bitmap[9]; // images are idexed as: 0 1 2 / 3 4 5 / 6 7 8
            int sourceXoffset = vertical ? 0 : imgIdx * itemSize.Width;
            int sourceYoffset = vertical ? imgIdx * itemSize.Height : 0;
            int iw = 0, ih = 0; // width and height of target images
            int xoffset = 0, yoffset = 0; // current position

            // xoffset restarts at each row while yoffset accumulates row heights, so each slice
            // reads the source just right of and below the ones before it.
            for (int i = 0; i < 3; i++)
            {
                xoffset = 0;
                for (int j = 0; j < 3; j++)
                {				

                    if ((j % 2) == 0) // group column with margins
                        iw = (j == 0 ? margin.Left : margin.Right);
                    else  // group column with stretchable image
                        iw = itemSize.Width - margin.Left - margin.Right;

                    if ((i % 2) == 0) // group row with margins
                        ih = (i == 0 ? margin.Top : margin.Bottom);
                    else // group row with stretchable image
                        ih = itemSize.Height - margin.Top - margin.Bottom;

                    Rectangle srcRect = new Rectangle(sourceXoffset + xoffset, sourceYoffset + yoffset, iw, ih);
                    Rectangle outRect = new Rectangle(0, 0, iw, ih);

                    imgs[j + i * 3] = new Bitmap(iw, ih);

                    Graphics g = Graphics.FromImage(imgs[j + i * 3]);

                    g.DrawImage(srcImage, outRect, srcRect, GraphicsUnit.Pixel);

                    g.Dispose();

                    xoffset += iw;
                }
                yoffset += ih;
            }

            imgIdxH[imgKey] = imgs; // hash control elements under the given image index, orientation and margin

            return imgs;
        }

        /// <summary>
        /// Uses the same margin on all four sides.
        /// </summary>
        public static Bitmap[] SliceImage(Bitmap srcImage, bool vertical, int imgIdx, Size itemSize, int margin) // inherited slicing parameters for image sequence
        {
            return SliceImage(srcImage, vertical, imgIdx, itemSize, new Padding(margin));
        }

        /// <summary>
        /// Defaults to a vertically stacked strip.
        /// </summary>
        public static Bitmap[] SliceImage(Bitmap srcImage, int imgIdx, Size itemSize, int margin) // inherited slicing parameters for image sequence
        {
            return SliceImage(srcImage, true, imgIdx, itemSize, margin);
        }

        public static Bitmap[] SliceImage(Bitmap srcImage, Size itemSize, int margin) // inherited slicing parameters for the first image
        {
            
            return SliceImage(srcImage, 0, itemSize, margin);
        }

        /// <summary>
        /// Treats the whole bitmap as one cell, so its full size is sliced.
        /// </summary>
        public static Bitmap[] SliceImage(Bitmap srcImage, int margin) // inherited slicing parameters for the first image
        {
            return SliceImage(srcImage, srcImage.Size, margin);
        }

        /// <summary>
        /// Slices the whole bitmap with 8-pixel margins.
        /// </summary>
        public static Bitmap[] SliceImage(Bitmap srcImage) // default slicing parameters for the first image
        {
            return SliceImage(srcImage, 8);
        }

        

        /// <summary>
        /// Repeats pattern from the top-left corner at its own size, without scaling, until imgSize
        /// is covered; tiles crossing the right or bottom edge are cut short. Example: a 10x10
        /// pattern into 25x10 draws full tiles at x 0 and 10 and a 5-pixel-wide tile at x 20 from
        /// the pattern's left 5 columns. The result is new on each call and not cached.
        /// </summary>
        public static Bitmap TilePattern(Bitmap pattern, Size imgSize)
        {
            int outW = imgSize.Width;
            int outH = imgSize.Height;

            int inW = pattern.Width;
            int inH = pattern.Height;

            Bitmap im = new Bitmap(outW, outH);

            Graphics g = Graphics.FromImage(im);

            Rectangle srcRect = new Rectangle(0, 0, inW, inH);

            for (int x = 0; x < outW + inW; x += inW)
            {
                for (int y = 0; y < outH + inH; y += inH)
                {
                    int xw = inW;
                    int yh = inH;

                    if (x + inW > outW)
                    {
                        xw = outW - x;
                    }

                    if (y + inH > outH)
                    {
                        yh = outH - y;
                    }


                    Rectangle outRect = new Rectangle(x, y, xw, yh);
                    // A partial tile takes the pattern's top-left part at its own size.
                    srcRect.Size = outRect.Size;

                    g.DrawImage(pattern, outRect, srcRect, GraphicsUnit.Pixel);

                }

            }

            g.Dispose();
            return im;
        }

        /// <summary>
        /// Reassembles a nine-slice array at ctrlSize: corners keep their size, top and bottom
        /// edges stretch across, left and right edges stretch down and the centre fills the rest.
        /// The cached bitmap is returned to every later caller with the same array and size.
        /// </summary>
        public static Bitmap BuildJoinedControl(Bitmap[] images, Size ctrlSize, bool doTile)
        {
           
            Hashtable sizeH = null;

            if (builtImages.ContainsKey(images) )
            {
                sizeH = (Hashtable)builtImages[images];

                if (sizeH.ContainsKey(ctrlSize))
                {
                    if ((Bitmap)sizeH[ctrlSize] == null)
                    {
                        MiscUtils.TraceMsg("ControlImages.BuildJoinedControl(): (Bitmap)sizeH[ctrlSize] = null! ctrlSize={0}", ctrlSize.ToString());
                    }
                    return (Bitmap)sizeH[ctrlSize];
                }
            }
            else
            {                
                sizeH = new Hashtable();
                builtImages.Add(images, sizeH);				
            }

            // Margin sizes come from the corners: column widths from slices 0 and 2, row heights
            // from slices 0 and 6.
            int cWidthL = images[0].Width;
			int cWidthR = images[2].Width;
			int cHeightT = images[0].Height;
			int cHeightB = images[6].Height;


			Bitmap bm = new Bitmap(ctrlSize.Width, ctrlSize.Height);
            if (bm == null)
            {
                MiscUtils.TraceMsg("ControlImages.BuildJoinedControl(): bm = null! ctrlSize={0}", ctrlSize.ToString());
            }

			Graphics g = Graphics.FromImage(bm);		

			int sWidth = ctrlSize.Width - cWidthL - cWidthR; // horizontally stretchable width
			int sHeight = ctrlSize.Height - cHeightT - cHeightB; //  vertically stretchable height

            MiscUtils.TraceMsg("ControlImages.BuildJoinedControl(): sWidth={0} sHeight={1} ctrlSize={2} cWidthL={3} cWidthR={4} cHeightT={5} cHeightB={6}", 
                sWidth, sHeight, ctrlSize.ToString(), cWidthL, cWidthR, cHeightT, cHeightB );
            
            float stretchV = 1, stretchH = 1;

			// A control narrower or shorter than its two margins triggers scaling, and a negative
			// stretchable width takes precedence over height. When one extent is exactly zero and
			// neither is negative, null is returned and nothing is cached for this size.
			if (sHeight <= 0 || sWidth <= 0)
			{
				if (sWidth < 0)
				{
					// stretchV is the control width over the artwork's natural width, and the
					// centre column keeps its natural width. Example: margins 8 and 8 with a
					// 14-pixel centre slice in a 20-pixel control give 20 / 30, about 0.67.
					int totalWidth = cWidthL + cWidthR + images[1].Width;
					stretchV = (float)ctrlSize.Width / (float)totalWidth;
					sWidth = images[1].Width; // min width for the stretchable column
					int totalHeight = cHeightT + cHeightB + images[4].Height;
					// Gives the centre row whatever height the scaled top and bottom rows leave.
					// Example: 20x20 control, top and bottom 8, centre slice 4: sHeight 4 becomes
					// 4 + 20 - 4 - 6 - 6 = 8, so rows of 6, 8 and 6 fill 20. PixelOffsetMode.Half
					// then stays set for every slice.
					sHeight += totalHeight - images[4].Height - (int)Math.Ceiling(cHeightT * stretchV) - (int)Math.Ceiling(cHeightB * stretchV);
					g.PixelOffsetMode = PixelOffsetMode.Half;
				}
				else if (sHeight < 0)
				{					
					// Only the height is too small: every cell height is scaled by control height
					// over natural height, rounded up, while widths stay. Example: margins 8 and 8
					// with a 4-pixel centre in a 16-pixel control give stretchH 0.8.
					int totalHeight = cHeightT + cHeightB + images[4].Height;
					stretchH = (float)ctrlSize.Height / (float)totalHeight;
					sHeight = images[4].Height; // min height for the stretchable row
				}
				else
				{
					return null;
				}
								
			}

            int width, height = 0;
			
			int yh = 0;
            int xw = 0;
			
			for (int i = 0; i < 3; i++)
			{
				xw = 0;
				for (int j = 0; j < 3; j++)
				{				

                    // ow and oh are the margin extents for outer cells; the centre column and row
                    // use sWidth and sHeight below.
                    int ow = j == 0 ? cWidthL : cWidthR ; // original width
                    int oh = i == 0 ? cHeightT : cHeightB; // original height

					int ii = j + i * 3; //  image index

					Rectangle srcRect = new Rectangle(new Point(0, 0), images[ii].Size);					

					if ((j % 2) == 0) // group column with margins
						width = ow; 
					else // group column with stretchable image
						width = sWidth;
				
					if ((i % 2) == 0) // group row with margins
						height = oh;
					else // group row with stretchable image
						height = sHeight;

                    // Scaling applies only when the width or the height shrinks by more than 1%. The
                    // ceilings round each cell up, so a row can total a pixel more than the control
                    // and be clipped at its edge.
                    if (((i == 0) || (i == 2)) && (stretchV <= 0.99f)) // adjust height of corners and top and bottom slices
                    {
                        height = (int)Math.Ceiling(height * stretchV);
                        width = (int)Math.Ceiling(width * stretchV);
                    }
                    else // adjust width
                    {
                        if (stretchV <= 0.99f || stretchH <= 0.99f)
                        {
                            width = (int)Math.Ceiling(width * stretchV);
                            height = (int)Math.Ceiling(height * stretchH);
                        }
                    }

					Rectangle outRect = new Rectangle(xw, yh, width, height);

					// Where a centre slice is stretched or squeezed, one pixel is trimmed from
					// each side of its source so the outermost source pixels are not scaled into
					// the cell. Slices of 2 pixels or fewer stay whole.
					if ((j == 1 ) && (srcRect.Width > 2) && (srcRect.Width != outRect.Width)) srcRect.Inflate(-1 ,0);
					if ((i == 1 ) && (srcRect.Height > 2) && (srcRect.Height != outRect.Height)) srcRect.Inflate(0 ,-1);

					// A 2-pixel source is drawn with nearest-neighbour sampling so it stretches
					// into hard blocks rather than a blend; these modes remain set on the Graphics
					// for all later slices.
					if ((srcRect.Width == 2 ) || (srcRect.Height == 2))
					{
						g.InterpolationMode = InterpolationMode.NearestNeighbor;
						g.PixelOffsetMode = PixelOffsetMode.Half;						
					}								
					
					// With doTile, the four edges and the centre, any cell in the middle row or
					// column, get a pattern tiled to the cell size instead of a stretched slice;
					// corners are always drawn directly.
					if (doTile && ((i % 3 == 1) || (j % 3 == 1)))
						DrawSlice(g, TilePattern(images[ii], outRect.Size), outRect, srcRect);
					else
						DrawSlice(g, images[ii], outRect, srcRect);				

					xw += width;
				}
				yh += height;
			}

            g.Dispose();

            sizeH[ctrlSize] = bm;
			return bm;		
	
        }

        /// <summary>
        /// True when the Mono runtime is running, detected by its Mono.Runtime type.
        /// </summary>
        static readonly bool isMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// libgdiplus (Mono) draws a slice unstretched when only one of its sides changes size; a
        /// thousandth of a pixel more on the destination makes it scale both ways.
        /// </summary>
        static void DrawSlice(Graphics g, Bitmap slice, Rectangle outRect, Rectangle srcRect)
        {
            if (isMono && (outRect.Width == srcRect.Width) != (outRect.Height == srcRect.Height))
                g.DrawImage(slice, new RectangleF(outRect.X, outRect.Y, outRect.Width + 0.001f, outRect.Height + 0.001f), srcRect, GraphicsUnit.Pixel);
            else
                g.DrawImage(slice, outRect, srcRect, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Scales red, green and blue of every pixel by lightLevel in place, truncating and keeping
        /// alpha. Example: 0.5 turns (200, 100, 50) into (100, 50, 25). A level that pushes any
        /// channel past 255 makes Color.FromArgb throw.
        /// </summary>
        public static void ChangeLightLevel(Bitmap bm, float lightLevel) 
        {            
            for (int i = 0; i < bm.Height; i++)
            {
                for (int j = 0; j < bm.Width; j++)
                {
                    Color c = bm.GetPixel(j, i);
                    Color c2 = System.Drawing.Color.FromArgb(c.A, (int)(c.R * lightLevel), 
                                                                   (int)(c.G * lightLevel),
                                                                   (int)(c.B * lightLevel));
                    bm.SetPixel(j, i, c2);                                                               
                }
            }
        }


        /// <summary>
        /// Walks up from the parent, not the control itself, to the nearest Form and calls the
        /// control dark when that form's BackColor has brightness under 0.5. Example: a form colour
        /// of (40, 40, 40) has brightness about 0.16, so it is dark. With no Form above it, the
        /// answer is false.
        /// </summary>
        public static bool IsDark(Control c)
        {
            Control p = c.Parent;

            while (p != null)
            {
                if (p is Form) break;
                p = p.Parent;
            }
            if (p != null)
            {
                return p.BackColor.GetBrightness() < 0.5f;               
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Drops any SliceImage or BuildJoinedControl cache entry keyed by this exact bitmap
        /// reference, then disposes the bitmap.
        /// </summary>
        public static void DisposeBitmap(Bitmap img) 
        {
            if (builtImages.ContainsKey(img))
            {
                builtImages.Remove(img);
            }

            if (slicedImages.ContainsKey(img))
            {
                slicedImages.Remove(img);
            }

            img.Dispose(); 
        }


        /// <summary>
        /// Created on the first GetFont call and shared by every font it returns; each new family
        /// is appended to it.
        /// </summary>
        static PrivateFontCollection customFonts = null;
        // The memory behind each font added to customFonts, which reads it for as long as it lives.
        static List<IntPtr> customFontMemory = new List<IntPtr>();

        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, [In] ref uint pcFonts);

        /// <summary>
        /// Loads a TTF embedded as "QuarevelControls.Resources.&lt;familyName&gt;.ttf" and keeps
        /// it in one shared PrivateFontCollection. familyName must match the family name inside the
        /// font file. Otherwise the lookup below misses and the font is added again on every call.
        /// </summary>
        public static Font GetFont(string familyName, float emSize, FontStyle style, GraphicsUnit unit)
        {            
            if (customFonts == null)
            {
                customFonts = new PrivateFontCollection();
            }


            Stream fontStream = ControlImages.Instance.GetType().Assembly.GetManifestResourceStream("QuarevelControls.Resources." + familyName + ".ttf");

            if (fontStream == null)
            {
                // Without an embedded file the default Tahoma font is returned at emSize in the
                // requested style, in points, since this constructor takes no unit.
                return new Font(DefaultFontName, emSize, style);
            }
            else
            {

                int fontIdx = -1;
                // Looks for an already loaded family with exactly this name via string.CompareTo,
                // which compares with the current culture.
                for (int i = 0; i < customFonts.Families.Length; i++)
                {
                    if (customFonts.Families[i].Name.CompareTo(familyName) == 0)
                    {
                        fontIdx = i;
                        break;
                    }
                }

                if (fontIdx == -1)
                {
                    IntPtr fontPtr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem((int)fontStream.Length);
                    byte[] fontdata = new byte[fontStream.Length];
                    fontStream.Read(fontdata, 0, (int)fontStream.Length);
                    System.Runtime.InteropServices.Marshal.Copy(fontdata, 0, fontPtr, (int)fontStream.Length);
                    uint dummy = 0;
                    // The same buffer is registered with GDI and with the collection, and is kept
                    // for as long as the collection uses it.
                    AddFontMemResourceEx(fontPtr, (uint)fontdata.Length, IntPtr.Zero, ref dummy);
                    customFonts.AddMemoryFont(fontPtr, (int)fontStream.Length);
                    fontStream.Close();
                    customFontMemory.Add(fontPtr);
                    fontIdx = customFonts.Families.Length - 1;
                }

                FontFamily nftFont = customFonts.Families[fontIdx];


                // If the family lacks the requested style, for example no Bold face, the font
                // falls back to Regular at the same size and unit.
                if (nftFont.IsStyleAvailable(style))
                {
                    return new Font(nftFont, emSize, style, unit);
                }
                else
                {
                    return new Font(nftFont, emSize, System.Drawing.FontStyle.Regular, unit);
                }
            }

        }


        /// <summary>
        /// MeasureString returns a float size and ToSize truncates it, so text 42.8 wide reports
        /// 42.
        /// </summary>
        public static int GetTextWidth(Graphics g, Font f, string text)
        {
            return g.MeasureString(text, f).ToSize().Width;
        }

        public static int GetTextWidth(Control c, string text)
        {
            // Reading c.Handle creates the window handle if the control has none yet.
            using (Graphics g = Graphics.FromHwnd(c.Handle))
            {
                return GetTextWidth(g, c.Font, text);
            }
        }

        public static int GetTextWidth(Control c)
        {
            using (Graphics g = Graphics.FromHwnd(c.Handle))
            {
                return GetTextWidth(g, c.Font, c.Text);
            }
        }

        /// <summary>
        /// Both strings are measured with the same Graphics and font, each truncated; a positive
        /// result means the new text is wider. Example: old width 30 and new width 45 give 15.
        /// </summary>
        public static int GetTextSizeDifference(Graphics g, Font f, string newText, string oldText)
        {

            int oldWidth, newWidth, widthDelta;

            SizeF size = g.MeasureString(oldText, f);

            Size sizeToSize = size.ToSize();

            oldWidth = sizeToSize.Width;

            newWidth = g.MeasureString(newText, f).ToSize().Width;

            widthDelta = newWidth - oldWidth;

            return widthDelta;

        }

        public static int GetTextSizeDifference(Control c, string newText, string oldText)
        {
            using (Graphics g = Graphics.FromHwnd(c.Handle))
            {
                return GetTextSizeDifference(g, c.Font, newText, oldText);
            }
        }

        /// <summary>
        /// The old width is measured from ctrl.Text, so Text is replaced only after measuring. By
        /// default the control grows to the left and keeps its right edge. Example: X 100, width 80
        /// and text 15 px wider give X 85, width 95. moveRight moves X the other way instead (X 115),
        /// and the width still becomes 95.
        /// </summary>
        public static void LocalizeControlAndAdjustLocation(Control ctrl, string newText, bool moveRight, bool changeLoc, bool changeSize)
        {
            Point loc = ctrl.Location;
            Size size = ctrl.Size;
            
            using (Graphics g = Graphics.FromHwnd(ctrl.Handle))
            {
                int widthDelta = GetTextSizeDifference(g, ctrl.Font, newText, ctrl.Text);

                loc.X = loc.X - widthDelta * (moveRight ? -1 : 1);

                // Growth to the left stops at X 0: X 10 with text 15 px wider gives 0, not -5,
                // while the width still grows by 15.
                if (loc.X < 0) loc.X = 0;

                size.Width = size.Width + widthDelta;
            }                      

            ctrl.Text = newText;

            // Location and Size are assigned only when changeLoc or changeSize allows it and the
            // value actually differs; Text is always replaced.
            if (changeLoc && loc != ctrl.Location)
            {
                ctrl.Location = loc;
            }

            if (changeSize && size != ctrl.Size)
            {
                ctrl.Size = size;
            }           
        }

        /// <summary>
        /// moveRight defaults to false, so the control keeps its right edge.
        /// </summary>
        public static void LocalizeControlAndAdjustLocation(Control ctrl, string newText, bool changeLoc, bool changeSize)
        {
            LocalizeControlAndAdjustLocation(ctrl, newText, false, changeLoc, changeSize);
           
        }

        public static void LocalizeControlAndAdjustLocation(Control ctrl, string newText, bool moveRight)
        {
            LocalizeControlAndAdjustLocation(ctrl, newText, moveRight, true, true);            
        }

        /// <summary>
        /// Grows to the left and applies both location and size.
        /// </summary>
        public static void LocalizeControlAndAdjustLocation(Control ctrl, string newText)
        {
            LocalizeControlAndAdjustLocation(ctrl, newText, false);
        }

    }

    /// <summary>
    /// DataGrid column style that shows each row's value as a bitmap, centred in its cell on white,
    /// with no editing.
    /// </summary>
    public class DataGridPreviewImageColumn : DataGridColumnStyle
    {
        /// <summary>
        /// Fixed preview box that GetMinimumHeight, GetPreferredHeight and GetPreferredSize report
        /// regardless of the graphics or value.
        /// </summary>
        int width = 100, height = 100;

        public DataGridPreviewImageColumn()
            : base()
        {
            
        }
            

        protected override int GetMinimumHeight()
        {
            return height;
        }

        protected override int GetPreferredHeight(Graphics g, object value)
        {
            return height;
        }

        protected override Size GetPreferredSize(Graphics g, object value)
        {
            return new Size(width, height);
        }
       
        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum)
        {
            Paint(g, bounds, source, rowNum, false);
        }
      
        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum, bool alignToRight)
        {
            Paint(g, bounds, source, rowNum, Brushes.White, Brushes.Black, alignToRight);
        }
        
        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum, Brush backBrush, Brush foreBrush, bool alignToRight)
        {
            // The column value must be a Bitmap: another type fails the cast, and a null value
            // fails on im.Size.
            Bitmap im = (Bitmap)GetColumnValueAtRow(source, rowNum);            

            Rectangle dstRect = new Rectangle(bounds.Location, im.Size);
            
            // Centres the image on each axis where the cell is larger; on any other axis it starts
            // at the cell's edge at full size, unscaled. Example: a 120x100 cell and an 80x60
            // image give an offset of (20, 20).
            dstRect.Offset(bounds.Width > im.Width ? (bounds.Width - im.Width) / 2 : 0,
                            bounds.Height > im.Height ? (bounds.Height - im.Height) / 2 : 0);
                        

            // The whole cell is cleared to white first, so transparent parts of the image show
            // white.
            g.FillRectangle(Brushes.White, bounds);           

            g.DrawImage(im, dstRect, 0, 0, im.Width, im.Height, GraphicsUnit.Pixel);
            
           
        }

        /// <summary>
        /// Abort, Edit and Commit do nothing, and Commit always reports success, so editing this
        /// column has no effect.
        /// </summary>
        protected override void Abort(int rowNum)
        {
            return;
        }

        
        protected override void Edit(CurrencyManager source, int rowNum, Rectangle bounds, bool readOnly, string instantText, bool cellIsVisible)
        {
        }

        
        protected override bool Commit(CurrencyManager dataSource, int rowNum)
        {
            return true;
        }             

        /// <summary>
        /// Invalidate on the column style asks the owning grid to repaint this column.
        /// </summary>
        public void RefreshPreview()
        {            
            Invalidate();            
        }
    }
}
