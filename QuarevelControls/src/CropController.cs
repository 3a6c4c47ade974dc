/*
 * Lets the user draw, move and resize a crop box over an image control with the mouse, then cuts
 * the photo's pixel buffer down to that box and keeps one copy of the image for undo.
 * StartCropMode hooks the mouse handlers and StopCropMode unhooks them. A mouse-down records the
 * area hit and the starting box. Each move while dragging rebuilds the box from that start point,
 * and each move otherwise only sets the cursor. Accepted boxes pass through RefreshCropRect, which
 * keeps the image-unit box and the screen box in step. DoCrop and SetRatio work on the image-unit
 * box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

using AldeFen;
using GarroLio;

namespace Quarevel.Controls
{
    /// <summary>
    /// Displays and implements crop on a DisplayableImageControl
    /// If undo crop is done, the flag SomethingChanged is not touched;
    /// it is the responsibility of the undo implementation to set this flag
    /// </summary>
    public class CropController
    {
        /// <summary>
        /// A new box is drawn only when both the width and the height of the drag, in image units,
        /// exceed these values. A drag of exactly 10 still clears the box.
        /// </summary>
        const int MinCropRectWidth = 10;
        const int MinCropRectHeight = 10;

        /// <summary>
        /// The values are distinct bits, but the code here only compares them for equality and uses
        /// them as dictionary keys.
        /// </summary>
        private enum ERectangleArea
        {
            TopLeft = 0x00000001,
            TopCenter = 0x00000002,
            TopRight = 0x00000004,
            MiddleLeft = 0x00000010,
            MiddleCenter = 0x00000020,
            MiddleRight = 0x00000040,
            BottomLeft = 0x00000100,
            BottomCenter = 0x00000200,
            BottomRight = 0x00000400,
            Outside = 0x00000800
        }

        /// <summary>
        /// Outside means the drag draws a new box. Any other area reshapes or moves the existing
        /// one.
        /// </summary>
        private ERectangleArea startDragPosition = ERectangleArea.MiddleCenter;
        /// <summary>
        /// The crop box in the control's screen coordinates, used only for hit-testing. Empty means
        /// no box is shown.
        /// </summary>
        private Rectangle cropRect = Rectangle.Empty;
        /// <summary>
        /// The image-unit box at mouse-down. Every move recomputes the box from this copy plus the
        /// total drag offset, so rounding does not build up over many moves.
        /// </summary>
        private Rectangle startDragCropRect = Rectangle.Empty;
        /// <summary>
        /// The height-to-width ratio. Exactly 1, within FloatEquals, means the aspect is free. Any
        /// other value makes height follow width.
        /// </summary>
        private float cropRatio = 1;

        private DisplayableImageControl ctrlImage;
        private bool inCropMode = false;
        private bool inDragMode = false;
        private int startDragX;
        private int startDragY;
        /// <summary>
        /// Set by the first DoCrop after construction or after an undo, and cleared by UndoCrop, so
        /// at most one level of undo exists.
        /// </summary>
        private PhotoImage previousImage = null;
        /// <summary>
        /// The double-buffering setting from before StartCropMode forced it on. StopCropMode puts
        /// it back.
        /// </summary>
        private bool initEnable2xBuffer;

        /// <summary>
        /// True whenever a screen box exists, whether or not a drag is in progress.
        /// </summary>
        bool ShowCrop
        {
            get
            {
                return cropRect != Rectangle.Empty;
            }
        }

        // When active, the subrectangle that is supposed to map or the
        // result of the crop operation
        public Rectangle CropRectangle { get; set; }

        /// <summary>
        /// True from a DoCrop that saved a copy until the next UndoCrop.
        /// </summary>
        public bool UndoPossible
        {
            get
            {
                return previousImage != null;
            }
        }
        /// <summary>
        /// Excludes an active drag, so a box still being drawn is not offered for cropping.
        /// </summary>
        public bool CanCrop
        {
            get
            {
                return cropRect != Rectangle.Empty && inCropMode && !inDragMode;
            }
        }

        /// <summary>
        /// No mouse event is hooked here. That waits for StartCropMode.
        /// </summary>
        public CropController(DisplayableImageControl imageControl)
        {
            ctrlImage = imageControl;
            CropRectangle = Rectangle.Empty;
            CropRectangleImageUnits = Rectangle.Empty;
        }

        /// <summary>
        /// Hit-tests the mouse against a band one system cursor wide straddling each edge, e.g. a 32x32
        /// cursor gives a 32 px band, 16 px each side of the edge. Corners are tested first so they
        /// win where bands overlap, and the interior comes last. When the box is smaller than the
        /// cursor, bands come out with negative size and never match.
        /// </summary>
        private ERectangleArea GetMousePositionInCropBox(Point mouseLoc)
        {
            ERectangleArea area = ERectangleArea.Outside;

            int halfWidthCursor = SystemInformation.CursorSize.Width / 2;
            int halfHeightCursor = SystemInformation.CursorSize.Height / 2;

            Rectangle r1 = new Rectangle(cropRect.X - halfWidthCursor, cropRect.Y - halfHeightCursor, halfWidthCursor * 2, halfHeightCursor * 2);
            Rectangle r2 = new Rectangle(cropRect.X + halfWidthCursor, cropRect.Y - halfHeightCursor, cropRect.Width - halfWidthCursor * 2, halfHeightCursor * 2);
            Rectangle r3 = new Rectangle(cropRect.Right - halfWidthCursor, cropRect.Y - halfHeightCursor, halfWidthCursor * 2, halfHeightCursor * 2);
            Rectangle r4 = new Rectangle(cropRect.X - halfWidthCursor, cropRect.Y + halfHeightCursor, halfWidthCursor * 2, cropRect.Height - halfHeightCursor * 2);
            Rectangle r5 = new Rectangle(cropRect.Right - halfWidthCursor, cropRect.Y + halfHeightCursor, halfWidthCursor * 2, cropRect.Height - halfHeightCursor * 2);
            Rectangle r6 = new Rectangle(cropRect.X - halfWidthCursor, cropRect.Bottom - halfHeightCursor, halfWidthCursor * 2, halfHeightCursor * 2);
            Rectangle r7 = new Rectangle(cropRect.X + halfWidthCursor, cropRect.Bottom - halfHeightCursor, cropRect.Width - halfWidthCursor * 2, halfHeightCursor * 2);
            Rectangle r8 = new Rectangle(cropRect.Right - halfWidthCursor, cropRect.Bottom - halfHeightCursor, halfWidthCursor * 2, halfHeightCursor * 2);
            Rectangle r9 = new Rectangle(cropRect.Left + halfWidthCursor, cropRect.Top + halfHeightCursor, cropRect.Width - halfWidthCursor * 2, cropRect.Height - halfHeightCursor * 2);

            // Each entry pairs with the rectangle at the same index. MiddleLeft and MiddleRight
            // match r4 and r5, and MiddleCenter comes last to match r9.
            Rectangle[] allRects = new Rectangle[] { r1, r2, r3, r4, r5, r6, r7, r8, r9 };
            ERectangleArea[] allIndices = new ERectangleArea[] { ERectangleArea.TopLeft, ERectangleArea.TopCenter, ERectangleArea.TopRight, ERectangleArea.MiddleLeft, ERectangleArea.MiddleRight,
                                                                 ERectangleArea.BottomLeft, ERectangleArea.BottomCenter, ERectangleArea.BottomRight, ERectangleArea.MiddleCenter};

            // The first match wins. A point in no band keeps the Outside default.
            for (int i = 0; i < allRects.Length; i++)
            {
                Rectangle r = allRects[i];
                if (r.Contains(mouseLoc))
                {
                    area = allIndices[i];
                    break;
                }
            }

            return area;
        }

        /// <summary>
        /// The location and size go to the control together. The callers pass a drag offset as the
        /// size, and that offset can be negative.
        /// </summary>
        private Rectangle GetImageUnitsRectangle(Rectangle screenRect)
        {
            return ctrlImage.GetImageRectangle(screenRect.Location, new Size(screenRect.Width, screenRect.Height));
        }

        /// <summary>
        /// The crop box in photo pixels. It is the box DoCrop cuts, SetRatio reshapes and a drag
        /// starts from.
        /// </summary>
        private Rectangle CropRectangleImageUnits { get; set; }

        /// <summary>
        /// Hit-tests against the screen box, then records the screen start point and the image-unit
        /// box. Each later move measures its offset from these.
        /// </summary>
        private void DisplayImageImageMouseDown(object sender, MouseEventArgs e)
        {
            if (!inCropMode)
                return;

            startDragPosition = GetMousePositionInCropBox(e.Location);

            if (inCropMode || startDragPosition != ERectangleArea.Outside)
            {
                inDragMode = true;
                startDragX = e.X;
                startDragY = e.Y;
                startDragCropRect = CropRectangleImageUnits;
            }
        }

        /// <summary>
        /// Used to test whether cropRatio is 1, which selects free-aspect behaviour.
        /// </summary>
        private static bool FloatEquals(float val1, float val2)
        {
            return Math.Abs(val2 - val1) < 1e-7;
        }

        /// <summary>
        /// A box that reaches past any edge of the photo is ignored, and the previous box stays.
        /// Dragging past an edge therefore stops the box instead of clamping it. For example, on an
        /// 800-wide photo a box with X 700 and Width 150 has Right 850 and is dropped.
        /// </summary>
        private void RefreshCropRect(Rectangle newCropRect)
        {
            if (newCropRect.Left < 0 || newCropRect.Top < 0 || newCropRect.Right > ctrlImage.Photo.Width || newCropRect.Bottom > ctrlImage.Photo.Height)
                return;

            CropRectangleImageUnits = newCropRect;
            cropRect = ctrlImage.PixelRectToScreen(newCropRect);
            ctrlImage.ShowRectangleBox(newCropRect);
        }

        private void DisplayImageImageMouseMove(object sender, MouseEventArgs e)
        {
            if (!inCropMode)
                return;

            if (inDragMode)
            {
                // The width and height of r are the drag offset in image units. The code treats a
                // negative width as a drag to the left and a negative height as a drag upward.
                Rectangle r = GetImageUnitsRectangle(new Rectangle(startDragX, startDragY, e.X - startDragX, e.Y - startDragY));

                float x = r.Left;
                float y = r.Top;
                float width = r.Width;
                float height = r.Height;

                if (startDragPosition == ERectangleArea.Outside)
                {
                    if (Math.Abs(width) > MinCropRectWidth && Math.Abs(height) > MinCropRectHeight)
                    {
                        // Flips a leftward drag so the box grows left from the start point. For
                        // example, a start x of 100 with width -40 gives x 60 and width 40. A
                        // start x of 25 with width -40 gives x -15, which is cut to x 0 and width
                        // 25.
                        if (width < 0)
                        {
                            width = Math.Abs(width);
                            x -= width;
                            if (x < 0)
                            {
                                width += x;
                                x = 0;
                            }
                        }
                        if (height < 0)
                        {
                            height = Math.Abs(height);
                            y -= height;
                            if (y < 0)
                            {
                                height += y;
                                y = 0;
                            }
                        }

                        // With a locked ratio, height is set from width alone. If that height runs
                        // past the photo's bottom, RefreshCropRect rejects the move.
                        if (!FloatEquals(cropRatio, 1))
                        {
                            height = width * cropRatio;
                        }

                        RefreshCropRect(Rectangle.Round(new RectangleF(x, y, width, height)));
                    }
                    else
                    {
                        // A drag that is too small removes the box entirely, so a short click
                        // outside clears the crop.
                        cropRect = CropRectangleImageUnits = Rectangle.Empty;
                        ctrlImage.HideRectangleBox();
                    }
                }
                else
                {
                    Rectangle origR = startDragCropRect;
                    // Resizing operation with corner dragging

                    float srcX = origR.Left, srcY = origR.Top, srcWidth = origR.Width, srcHeight = origR.Height;
                    // r1 and r2 are the negated drag offsets. r1 and r2 shift the left and top
                    // edges, and r3 and r4 change the width and height. Each handle zeroes the
                    // terms for the edges it must not move.
                    float r1 = -r.Width;
                    float r2 = -r.Height;
                    // Taken before the handle cases below zero r1 and r2, so side handles in ratio
                    // mode still see the full drag.
                    float r1Reverse = r1 * cropRatio;
                    float r2Reverse = r2 / cropRatio;
                    float r3 = r1, r4 = r2;

                    // posMul1 and posMul2 set whether a handle moves the near edge (-1) or the far
                    // edge (1). The combined formulas then keep the opposite edge fixed.
                    float posMul1 = 1, posMul2 = 1;
                    // special cases for pivot points
                    if (startDragPosition == ERectangleArea.MiddleCenter)
                    {
                        // Dragging the interior moves both edges and leaves the size unchanged.
                        // For example, a box at (100,100,200,150) dragged by (+20,+10) becomes
                        // (120,110,200,150).
                        r3 = 0;
                        r4 = 0;
                        posMul1 = -1;
                        posMul2 = -1;
                    }
                    if (startDragPosition == ERectangleArea.MiddleLeft || startDragPosition == ERectangleArea.MiddleRight)
                    {
                        r2 = r4 = 0;
                    }
                    if (startDragPosition == ERectangleArea.TopCenter || startDragPosition == ERectangleArea.BottomCenter)
                    {
                        r1 = r3 = 0;
                    }
                    if (startDragPosition == ERectangleArea.TopRight || startDragPosition == ERectangleArea.MiddleRight || startDragPosition == ERectangleArea.BottomRight)
                    {
                        r1 = 0;
                    }
                    if (startDragPosition == ERectangleArea.BottomLeft || startDragPosition == ERectangleArea.BottomCenter || startDragPosition == ERectangleArea.BottomRight)
                    {
                        r2 = 0;
                    }
                    if (startDragPosition == ERectangleArea.TopLeft || startDragPosition == ERectangleArea.MiddleLeft || startDragPosition == ERectangleArea.BottomLeft)
                    {
                        // Left handles move x with the mouse and shrink width by the same amount.
                        // For example, a TopLeft drag of (+20,+10) on (100,100,200,150) gives
                        // (120,110,180,140).
                        posMul1 = -1;
                    }
                    if (startDragPosition == ERectangleArea.TopLeft || startDragPosition == ERectangleArea.TopCenter || startDragPosition == ERectangleArea.TopRight)
                    {
                        posMul2 = -1;
                    }
                    // With a locked ratio, corner handles follow only the vertical drag, and the
                    // width change is the height change divided by the ratio. For example, with
                    // ratio 0.5 a BottomRight drag down by 10 adds 10 to the height and 20 to the
                    // width. Left corners also shift x so that the right edge stays put.
                    if (!FloatEquals(cropRatio, 1))
                    {
                        if (startDragPosition == ERectangleArea.BottomRight)
                        {
                            r3 = r2Reverse;
                        }
                        else if (startDragPosition == ERectangleArea.TopRight)
                        {
                            r3 = r2Reverse;
                            posMul1 = -1;
                        }
                        else if (startDragPosition == ERectangleArea.BottomLeft)
                        {
                            r1 = r3 = r2Reverse;
                            posMul1 = 1;
                            posMul2 = 1;
                        }
                        else if (startDragPosition == ERectangleArea.TopLeft)
                        {
                            r1 = r3 = r2Reverse;
                            posMul2 = -1;
                        }
                    }

                    x = srcX + posMul1 * r1;
                    y = srcY + posMul2 * r2;
                    width = srcWidth + -posMul1 * r3;
                    height = srcHeight + -posMul2 * r4;

                    // Side handles in ratio mode grow the other dimension by the change times the
                    // ratio and keep the box centred on that axis. For example, with ratio 0.5 a
                    // MiddleRight drag right by 20 adds 20 to the width and 10 to the height, and
                    // moves y up by 5.
                    if (!FloatEquals(cropRatio, 1))
                    {
                        if (startDragPosition == ERectangleArea.MiddleLeft || startDragPosition == ERectangleArea.MiddleRight)
                        {
                            y -= -posMul1 * r1Reverse / 2;
                            height += -posMul1 * r1Reverse;
                        }
                        else if (startDragPosition == ERectangleArea.TopCenter || startDragPosition == ERectangleArea.BottomCenter)
                        {
                            x -= -posMul2 * r2Reverse / 2;
                            width += -posMul2 * r2Reverse;
                        }
                    }

                    RefreshCropRect(Rectangle.Round(new RectangleF(x, y, width, height)));
                }
            }
            else
            {
                // Hover feedback when no drag is active: diagonal sizing cursors on corners,
                // straight ones on edges, a hand inside and the default cursor outside. The two
                // arrays pair up by index.
                ERectangleArea[] allIndices = new ERectangleArea[] { ERectangleArea.TopLeft, ERectangleArea.TopCenter, ERectangleArea.TopRight, ERectangleArea.MiddleLeft, ERectangleArea.MiddleCenter,
                                                                     ERectangleArea.MiddleRight, ERectangleArea.BottomLeft, ERectangleArea.BottomCenter, ERectangleArea.BottomRight, ERectangleArea.Outside};
                Cursor[] allCursors = new Cursor[] { Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE, Cursors.Hand,
                                                     Cursors.SizeWE, Cursors.SizeNESW, Cursors.SizeNS, Cursors.SizeNWSE, Cursors.Default };
                var dic = new Dictionary<ERectangleArea, Cursor>();
                for (int i = 0; i < allIndices.Length; i++)
                {
                    dic.Add(allIndices[i], allCursors[i]);
                }

                ctrlImage.Cursor = dic[GetMousePositionInCropBox(e.Location)];
            }
        }

        /// <summary>
        /// Only ends the drag. The box stays for DoCrop or further reshaping.
        /// </summary>
        private void DisplayImageImageMouseUp(object sender, MouseEventArgs e)
        {
            if (!inCropMode)
                return;

            inDragMode = false;
        }

        /// <summary>
        /// Clears any earlier box first, so a new session starts without a box.
        /// </summary>
        public void StartCropMode()
        {
            cropRect = CropRectangleImageUnits = Rectangle.Empty;
            inDragMode = false;

            // The flag is read before it is forced on, so StopCropMode can restore the caller's
            // own setting.
            initEnable2xBuffer = ctrlImage.EnableDoubleBuffering;
            ctrlImage.EnableDoubleBuffering = true;

            // Moves come from the control's ImageMouseMove event, while presses and releases use
            // the plain MouseDown and MouseUp events.
            ctrlImage.ImageMouseMove += DisplayImageImageMouseMove;
            ctrlImage.MouseDown += DisplayImageImageMouseDown;
            ctrlImage.MouseUp += DisplayImageImageMouseUp;

            inCropMode = true;
        }

        /// <summary>
        /// Unhooks the same three handlers that StartCropMode hooked. The image-unit box is kept,
        /// so DoCrop can still use it afterwards.
        /// </summary>
        public void StopCropMode()
        {
            inCropMode = false;

            ctrlImage.UnDrawBox();

            ctrlImage.ImageMouseMove -= DisplayImageImageMouseMove;
            ctrlImage.MouseDown -= DisplayImageImageMouseDown;
            ctrlImage.MouseUp -= DisplayImageImageMouseUp;

            ctrlImage.EnableDoubleBuffering = initEnable2xBuffer;
        }

        /// <summary>
        /// Replaces the image's size and buffer in place with the region rect. LDR images go
        /// through InteropWrapper. Other images get a buffer of width times height times 4 bytes,
        /// computed in long so a large region cannot overflow int, and are copied by extract_crop.
        /// If a step up to the buffer assignment throws, the new buffer is disposed and the
        /// exception is rethrown.
        /// </summary>
        public void CropImage(PhotoImage image, Rectangle rect)
        {
            PBuffer imBuf = null;

            try
            {
                if (image.IsLdr)
                {
                    imBuf = InteropWrapper.GetCroppedImage(image, rect);
                }
                else
                {
                    // An HDR buffer holds packed RGBE pixels: four 8-bit samples, rows unpadded.
                    imBuf = MemoryManager.AllocOptimal((long)rect.Width * rect.Height * 4, false);
                    InteropPM.extract_crop(1, image.Width, image.Height, 4, image.Width * 4, 8, rect.Width, rect.Height, rect.X, rect.Y, image.ImageBuffer, imBuf);
                }

                // The image's size and buffer change only after the new buffer is filled, so a
                // failed copy leaves the image as it was.
                image.Width = rect.Width;
                image.Height = rect.Height;

                image.ImageBuffer = imBuf;
            }
            catch (Exception)
            {
                if (imBuf != null)
                {
                    imBuf.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Cuts curImage to the current image-unit box. The pre-crop copy is made only when no copy
        /// is held, so after several crops an undo returns to the image before the first of them.
        /// </summary>
        public void DoCrop(PhotoImage curImage, bool refreshImage)
        {
            if (previousImage == null)
            {
                previousImage = new PhotoImage(curImage);
                previousImage.ImageBuffer = curImage.GetImageBufferCopy();
            }

            Rectangle rect = CropRectangleImageUnits;

            // Clips the box to the image. For example, on an 800-wide image a box with X 700 and
            // Width 150 gets Width 100. The Math.Max call keeps the width from going negative when
            // X is already past the edge.
            if (rect.X + rect.Width > curImage.Width)
            {
                rect.Width = Math.Max(0, curImage.Width - rect.X);
            }

            if (rect.Y + rect.Height > curImage.Height)
            {
                rect.Height = Math.Max(0, curImage.Height - rect.Y);
            }

            // Nothing to crop if null rect or entire image
            if ((rect.Width == 0 && rect.Height == 0) || (rect.Width == curImage.Width && rect.Height == curImage.Height))
                return;

            // After cropping, CropRectangle holds the region used, in pixels of the image before
            // the crop, and the box is cleared.
            CropImage(curImage, rect);

            CropRectangle = rect;
            cropRect = CropRectangleImageUnits = Rectangle.Empty;

            // With false, the display is left showing the old image and box, and the caller must
            // refresh it.
            if (refreshImage)
            {
                ctrlImage.SetPhotoImage(curImage);
                ctrlImage.HideRectangleBox();
                ctrlImage.Refresh();
            }
        }

        /// <summary>
        /// Reshapes an existing box to height = width * ratio. If the box then passes the bottom,
        /// it is moved up. If it is taller than the photo, its height is cut to the photo's height
        /// and its width is set from that. For example, on a 600-high photo a 500-wide box at ratio
        /// 1.5 would be 750 high, so it becomes 600 high at y 0 and 400 wide. The ratio is stored
        /// even when there is no box and applies to later drags.
        /// </summary>
        public void SetRatio(float newRatio)
        {
            if (CropRectangleImageUnits != Rectangle.Empty)
            {
                int srcWidth = CropRectangleImageUnits.Width, srcHeight = CropRectangleImageUnits.Height,
                    srcY = CropRectangleImageUnits.Y, srcX = CropRectangleImageUnits.X;

                srcHeight = (int)(srcWidth * newRatio);

                if (srcY + srcHeight > ctrlImage.Photo.Height)
                {
                    srcY = ctrlImage.Photo.Height - srcHeight;
                    if (srcY < 0)
                    {
                        srcHeight += srcY;
                        srcY = 0;
                        srcWidth = (int)(srcHeight / newRatio);
                    }
                }

                RefreshCropRect(new Rectangle(srcX, srcY, srcWidth, srcHeight));
            }
            cropRatio = newRatio;
        }

        /// <summary>
        /// Shows the saved copy on the control and drops it. The image object DoCrop changed is not
        /// restored.
        /// </summary>
        public void UndoCrop()
        {
            if (previousImage != null)
            {
                ctrlImage.SetPhotoImage(previousImage);
                previousImage = null;
                CropRectangle = Rectangle.Empty;
            }
        }
    }
}
