/*
 * Numeric up/down box whose width locks once Size has been assigned through this class. After
 * that, outside the designer, bound changes keep the current width and only position and height
 * follow.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Quarevel.Controls
{
    /// <summary>
    /// User class representing an Up/Down control in Quarevel
    /// </summary>
    public class UpDownControl : NumericUpDown
    {
        public UpDownControl()
        {
            InitializeComponent();
        }

        // A property to keep track of whether Size has been explicitly set
        private bool sizeSet = false;

        // Attach this to the default Size property
        public new System.Drawing.Size Size
        {
            set
            {
                // The flag is cleared around the base assignment so SetBoundsCore lets this width
                // through, then set so later bound changes keep it. Being a hiding property, it
                // applies only through an UpDownControl-typed reference.
                this.sizeSet = false;
                base.Size = value;
                this.sizeSet = true;
            }
            get
            {
                return base.Size;
            }
        }

        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            // Before any Size assignment, or in design mode, the requested width passes unchanged.
            if (!DesignMode && this.sizeSet)
            {
                base.SetBoundsCore(x, y, this.Width, height, specified);
            }

            else
            {
                base.SetBoundsCore(x, y, width, height, specified);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        private System.ComponentModel.Container components;
    }
}
