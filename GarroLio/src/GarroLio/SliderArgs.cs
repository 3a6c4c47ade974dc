/*
 * Event data carrying one float value, set by the constructor and exposed as the read-only
 * SliderValue.
 */
using System;

namespace GarroLio
{
    public class SliderArgs : EventArgs
    {
        public float SliderValue
        {
            get
            {
                return val;
            }
        }
        private float val;

        public SliderArgs(float initialValue)
        {
            val = initialValue;
        }

    }
}
