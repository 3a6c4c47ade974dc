using System.Windows.Forms;
using GarroLio;

namespace Quarevel.Controls
{
    public class MainMenuRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The item is enabled for the base call so it paints with the colour set here instead
            // of its own disabled colour, then it is disabled again. An item disabled only with its
            // menu (a modal dialog disables the window) is left alone: disabling it again would keep
            // it disabled once the dialog closes.
            if (!e.Item.Enabled && (e.ToolStrip == null || e.ToolStrip.Enabled))
            {
                e.Item.Enabled = true;
                e.Item.ForeColor = QuarevelConstants.ColorForeDarkDisabled;
                base.OnRenderItemText(e);
                e.Item.Enabled = false;
            }
            else
            {
                e.Item.ForeColor = QuarevelConstants.ColorForeDark;
                base.OnRenderItemText(e);
            }
        }

        private void RenderMainItem(ToolStripItemRenderEventArgs e)
        {
        }
    }
}
