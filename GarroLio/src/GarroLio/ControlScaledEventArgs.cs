/*
 * Event data carrying a horizontal and a vertical scale factor, set once by the constructor and
 * readable through ScaleX and ScaleY.
 */
using System;

namespace GarroLio
{
    public class ControlScaledEventArgs : EventArgs
    {
        private float scaleX;
        private float scaleY;

        public float ScaleX
        {
            get
            {
                return scaleX;
            }
        }
        public float ScaleY
        {
            get
            {
                return scaleY;
            }
        }
        public ControlScaledEventArgs(float scaleX, float scaleY)
        {
            this.scaleX = scaleX;
            this.scaleY = scaleY;
        }
    }
}
