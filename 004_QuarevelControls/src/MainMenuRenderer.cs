using System.Windows.Forms;
using GarroLio;

namespace Quarevel.Controls
{
    public class MainMenuRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The item is enabled for the base call so it paints with the colour set here instead
            // of its own disabled colour, then it is disabled again.
            if (!e.Item.Enabled)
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
