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
			// Above the separator before Exit.
			int at = file.DropDownItems.Count;
			while (at > 0 && !(file.DropDownItems[at - 1] is ToolStripSeparator))
				at--;
			at = at > 0 ? at - 1 : file.DropDownItems.Count;
			file.DropDownItems.Insert(at, new ToolStripMenuItem("&Batch...", null, delegate { using (BatchForm form = new BatchForm()) form.ShowDialog(this); }));
			file.DropDownItems.Insert(at + 1, new ToolStripMenuItem("&Convert...", null, delegate { using (ConvertForm form = new ConvertForm()) form.ShowDialog(this); }));
		}
	}
}
