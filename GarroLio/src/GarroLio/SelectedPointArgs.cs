/*
 * Event data holding an integer X and Y coordinate pair, fixed at construction and read-only
 * afterwards.
 */
using System;

namespace GarroLio
{
    public class SelectedPointArgs : EventArgs
    {
        private int x;
        private int y;
        public int X
        {
            get
            {
                return x;
            }
        }
        public int Y
        {
            get
            {
                return y;
            }
        }
        public SelectedPointArgs(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
