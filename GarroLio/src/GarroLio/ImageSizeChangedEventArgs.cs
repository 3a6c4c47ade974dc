/*
 * Event data for a change in image display size. It takes one of two forms: a zoom level, scale
 * factor and fit flag, or a target size to fit. Each constructor fills only its own fields, so the
 * rest keep default values.
 */
using System;
using System.Drawing;

namespace GarroLio
{
    public class ImageSizeChangedEventArgs : EventArgs
    {
        private float factor;
        private Size sizeToFit;
        private bool isFit;

        public ImageSizeChangedEventArgs(int zoomLevel, float factor, bool fit)
        {
            ZoomLevel = zoomLevel;
            this.factor = factor;
            // Zoom-form events report an empty target size.
            sizeToFit = new Size(0, 0);
            isFit = fit;
        }
        /// <summary>
        /// Leaves ZoomLevel and Factor at 0 and IsSizeToFit false, even though a size is given.
        /// </summary>
        public ImageSizeChangedEventArgs(Size sizeToFit)
        {
            this.sizeToFit = sizeToFit;
        }
        public bool IsSizeToFit
        {
            get
            {
                return isFit;
            }
        }
        /// <summary>
        /// Unlike the other values, ZoomLevel and Factor can be changed after construction.
        /// </summary>
        public int ZoomLevel
        {
            get;
            set;
        }
        public float Factor
        {
            get
            {
                return factor;
            }
            set
            {
                factor = value;
            }
        }
        public Size SizeToFit
        {
            get
            {
                return sizeToFit;
            }
        }

    }
}
