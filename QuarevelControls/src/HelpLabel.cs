/*
 * A label that shows the tooltip text of whichever control the mouse hovers over, shrinking its
 * font until the text fits. SetHelpHandlers records the starting font and the tooltip, then walks
 * the parent's control tree. It hooks MouseHover on every control that has a non-blank tooltip.
 * Only controls and tooltips present at that call are hooked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Quarevel.Controls
{
    public class HelpLabel : Label
    {
        public ToolTip HelpToolTip { get; set; }
        private Font curFont;

        Control helpParent;

        Dictionary<string, Font> textFonts;

        public HelpLabel()
            : base()
        {
        }

        /// <summary>
        /// Descends into child controls before checking the control itself, so nested panels are
        /// covered at any depth.
        /// </summary>
        private static void SetHelpHandlers(Control parCtrl, ToolTip parTip, EventHandler tipHandler)
        {
            foreach (Control entry in parCtrl.Controls)
            {
                if (entry.HasChildren)
                    SetHelpHandlers(entry, parTip, tipHandler);

                var tip = parTip.GetToolTip(entry);
                if (tip != null && tip.Trim().Length > 0)
                    entry.MouseHover += tipHandler;
            }
        }

        public void SetHelpHandlers(Control parCtrl, ToolTip parTip)
        {
            // Each hover shrinks from this saved font, not the current one. A small font left by a
            // long tip therefore does not carry over to a short one.
            curFont = this.Font;
            HelpToolTip = parTip;
            helpParent = parCtrl;
            SetHelpHandlers(helpParent, HelpToolTip, HandleToolTipMouseOver);
        }

        private void HandleToolTipMouseOver(object sender, EventArgs e)
        {
            var tip = HelpToolTip.GetToolTip((Control)sender);
            if (tip != null && tip.Trim().Length > 0)
            {
                Font adaptedFont = new Font(curFont, curFont.Style);
                Graphics grfx = Graphics.FromHwnd(this.Handle);
                // Measures the tip wrapped at the label's width and steps the size down by 0.1
                // points, for example 9, 8.9, 8.8, until the height fits or the size is no longer
                // above 0.1.
                while (adaptedFont.Size > 0.1f && grfx.MeasureString(tip, adaptedFont, this.Width).Height > this.Height)
                {
                    adaptedFont = new Font(adaptedFont.FontFamily, adaptedFont.Size - 0.1f);
                }
                this.Font = adaptedFont;
                this.Text = tip;
            }
        }
    }
}
