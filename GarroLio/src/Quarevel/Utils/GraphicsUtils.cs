using System;
using System.Windows.Forms;
using System.Drawing;
using GarroLio;

namespace Quarevel.Utils
{
    /// <summary>
    /// Screen DPI scaling and layout helpers for Windows Forms.
    /// </summary>
    public class GraphicsUtils
    {
        public static IntPtr DrawDIBHandle
        { get; set; }

        #region dpi
        // Default resolution. Any value other than this must
        // be scaled to equal this value.
        private const float DpiDefaultX = 96.0F;
        private const float DpiDefaultY = 96.0F;

        // Ratio of screen resolution to default screen resolution.
        private static float dpiRatioX = 0.0f;
        /// <summary>
        /// Zero means not yet measured. Both ratios are filled on the first read of either one.
        /// </summary>
        private static float dpiRatioY = 0.0f;

        /// <summary>
        /// Representation of dpi in X direction.
        /// </summary>
        public static float DpiRatioX
        {
            get
            {
                // Reading either ratio measures both axes at once.
                if (dpiRatioX <= 0.0f) SetDpiSize();
                return dpiRatioX;
            }
        }

        /// <summary>
        /// Representation of dpi in Y direction.
        /// </summary>
        public static float DpiRatioY
        {
            get
            {
                if (dpiRatioY <= 0.0f) SetDpiSize();
                return dpiRatioY;
            }
        }

        public static int DpiRatioPercentX
        {
            get
            {
                // Truncated to an integer: 144 dpi gives ratio 1.5, so 150, and 120 dpi gives 125.
                return (int)((DpiRatioX) * 100);
            }
        }

        public static int DpiRatioPercentY
        {
            get
            {
                return (int)((DpiRatioY) * 100);
            }
        }

        public static float DpiFontRatio
        {
            get
            {
                // Only 150% and 125% get a font factor. Every other setting, including 175% and
                // 200%, uses 1.0.
                switch (DpiRatioPercentX)
                {
                    case 150: return 1.35f;
                    case 125: return 1.2f;
                }
                return 1.0f;
            }
        }
        #endregion

        #region Geometric DPI Handling

        /// <summary>
        /// This method returns a copy of a size specified in the Designer,
        /// without applying the current graphics configuration.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static Size GetScaledSize(Size s)
        {
            return new Size(s.Width, s.Height);

        }

        public static Size GetUnScaledSize(Size s)
        {
            // Undoes DPI scaling, truncating: 150x90 at ratio 1.5 gives 100x60.
            return new Size((int)(s.Width / DpiRatioX), (int)(s.Height / DpiRatioY));
        }


        // Find the ratio of the screen resolution to the default resolution.
        private static void SetDpiSize()
        {
            // A temporary form exists only to supply a window handle for reading DPI. Both the
            // form and the Graphics are disposed afterwards.
            Form f = new Form();
            Graphics g = Graphics.FromHwnd(f.Handle);
            dpiRatioX = g.DpiX / DpiDefaultX;
            dpiRatioY = g.DpiY / DpiDefaultY;

            g.Dispose();
            f.Dispose();
        }




        // <summary>
        //	Scales a Control and all its child controls
        // </summary>
        // <param name="parentControl">Control to scale</param>
        // <param name="scaleWidth">Scale in X direction?</param>
        // <param name="scaleHeight">Scale in Y direction?</param>
        public static void ScaleInnerControls(Control parentControl, bool scaleWidth, bool scaleHeight)
        {
            ScaleInnerControls(parentControl, scaleWidth, scaleHeight, null);
        }

        // <summary>
        //	Scales a Control and all its child controls
        // </summary>
        // <param name="parentControl">Control to scale</param>
        public static void ScaleInnerControls(Control parentControl)
        {
            ScaleInnerControls(parentControl, true, true, null);
        }

        // <summary>
        //	Scales a Control and all its child controls,
        //  except for a couple specified to be excluded.
        // </summary>
        // <param name="parentControl">Control to scale</param>
        // <param name="scaleWidth">Scale in X direction?</param>
        // <param name="scaleHeight">Scale in Y direction?</param>
        // <param name="exceptions">Controls that are explictly
        //      not to be scaled.
        // </param>
        public static void ScaleInnerControls(Control parentControl, bool scaleWidth, bool scaleHeight, Control[] exceptions)
        {
            float controlScaleWidth = scaleWidth ? DpiRatioX : 1.0f;
            float controlScaleHeight = scaleHeight ? DpiRatioY : 1.0f;

            // Only sizes change, never locations. The parent is resized too, so calling this twice
            // scales twice. SizeF.ToSize truncates: width 101 at 1.25 gives 126.
            parentControl.Size = new SizeF(parentControl.Width * controlScaleWidth, parentControl.Height * controlScaleHeight).ToSize();
            foreach (Control ctrl in parentControl.Controls)
            {
                // Exclusions are matched by reference. An excluded container's children are not
                // scaled either.
                if (exceptions == null || System.Array.IndexOf(exceptions, ctrl) < 0)
                {
                    if (ctrl.HasChildren)
                    {
                        // Nested containers go through the one-argument overload, so they scale on
                        // both axes and ignore the exception list passed here.
                        ScaleInnerControls(ctrl);
                    }
                    else
                    {
                        ctrl.Size = new SizeF(ctrl.Width * controlScaleWidth, ctrl.Height * controlScaleHeight).ToSize();
                    }
                }
            }
        }
        #endregion

        #region Positioning Utilities
        /// <summary>
        /// This method returns the correct x-coordinate for a
        /// visual element with width widthOfItemToBeCentered
        /// to be centered within a parent that has
        /// the horizontal bounds [outerLeft, outerRight).
        /// 
        /// When the element is wider than the parent, the
        /// returned x-coordinate is less than outerLeft.
        /// </summary>
        /// <param name="outerLeft"></param>
        /// <param name="outerRight"></param>
        /// <param name="widthOfItemToBeCentered"></param>
        /// <returns></returns>
        public static int CenterHorizontally(int outerLeft, int outerRight, int widthOfItemToBeCentered)
        {
            // For [0, 100) and width 40 the result is 30. Integer division truncates toward zero,
            // so width 150 gives -25.
            return (outerRight - outerLeft - widthOfItemToBeCentered) / 2 + outerLeft;
        }
        #endregion

        #region Screen Metadata
        public static Rectangle TotalScreenBounds
        {
            get
            {
                // Bounding box of all monitors, which can include areas no monitor covers when
                // screens are offset. Starting from Rectangle.Empty also pulls the point (0,0)
                // into the result.
                Rectangle unioned = Rectangle.Empty;
                foreach (Screen screen in System.Windows.Forms.Screen.AllScreens)
                    unioned = Rectangle.Union(unioned, screen.Bounds);
                
                return unioned;
            }
        }
        #endregion
    }
}
