using System;
using System.Windows.Forms;

namespace Quarevel.Controls.Win32.Dialogs
{
	/// <summary>
	/// Save dialog for preset files, over a WinForms SaveFileDialog. The filter is given in the
	/// Win32 form, description and pattern pairs each ended by a NUL character, for example
	/// "XMP files (*.xmp)\0*.xmp\0All files (*.*)\0*.*\0".
	/// </summary>
	public class SavePresetDialog : IDisposable
	{
		private SaveFileDialog dialog;

		public SavePresetDialog(string defaultExtension, string fileName, string filter)
		{
			dialog = new SaveFileDialog();
			dialog.DefaultExt = defaultExtension;
			dialog.AddExtension = true;
			dialog.OverwritePrompt = true;
			dialog.FileName = fileName;
			// The Win32 pairs become the "description|pattern|..." form WinForms expects.
			dialog.Filter = string.Join("|", filter.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
		}

		/// <summary>
		/// Folder the dialog opens in.
		/// </summary>
		public string InitialPath
		{
			get { return dialog.InitialDirectory; }
			set { dialog.InitialDirectory = value; }
		}

		/// <summary>
		/// The chosen file, as a one-element array after a confirmed Show.
		/// </summary>
		public string[] FileNames
		{
			get { return dialog.FileNames; }
		}

		/// <summary>
		/// Shows the dialog modally. True when the user confirmed a file name.
		/// </summary>
		public bool Show(IWin32Window owner)
		{
			return dialog.ShowDialog(owner) == DialogResult.OK;
		}

		public void Dispose()
		{
			if (dialog != null)
			{
				dialog.Dispose();
				dialog = null;
			}
		}
	}
}
