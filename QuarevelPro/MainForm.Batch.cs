using System.Windows.Forms;

namespace QuarevelPro
{
	/// <summary>
	/// File > Batch: sets of bracketed exposures merged and processed with presets by the command-line engine
	/// (BatchForm); File > Convert: single files tone-mapped, turned into HDR images or unwatermarked (ConvertForm).
	/// </summary>
	public partial class MainForm
	{
		private void AddBatchMenus()
		{
			ToolStripMenuItem file = TopMenu("&File");
			file.DropDownItems.Add(new ToolStripMenuItem("&Batch...", null, delegate { using (BatchForm form = new BatchForm()) form.ShowDialog(this); }));
			file.DropDownItems.Add(new ToolStripMenuItem("&Convert...", null, delegate { using (ConvertForm form = new ConvertForm()) form.ShowDialog(this); }));
		}
	}
}
