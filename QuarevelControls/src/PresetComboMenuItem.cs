using System;
using System.Drawing;
using System.Windows.Forms;

using AldeFen.Processing.Settings;

namespace Quarevel.Controls
{
	/// <summary>
	/// Menu entry for a settings preset. It carries where the preset file lives and, for built-in
	/// presets, the settings object itself. An entry whose text is "-" is a separator: it paints as
	/// a line and ignores clicks.
	/// </summary>
	public class PresetComboMenuItem : ToolStripMenuItem
	{
		private const string SeparatorText = "-";

		/// <summary>
		/// Every handler attached through Click, kept so Clone can attach them to the copy.
		/// </summary>
		private EventHandler clickHandlers;

		public PresetComboMenuItem()
			: base()
		{
		}

		/// <summary>
		/// A user preset or folder entry: the text is also the file name, without extension.
		/// </summary>
		public PresetComboMenuItem(string text)
			: base(text)
		{
			FileName = text;
		}

		public PresetComboMenuItem(string text, bool isBuiltin, string fileName)
			: base(text)
		{
			IsBuiltin = isBuiltin;
			FileName = fileName;
		}

		/// <summary>
		/// Sub-folder of the preset folder the file is in; null or empty for the root.
		/// </summary>
		public string Category { get; set; }

		/// <summary>
		/// Preset file name without extension. Built-in entries may instead hold a full path or a
		/// method marker starting with "*".
		/// </summary>
		public string FileName { get; set; }

		/// <summary>
		/// Folder the preset file was found in.
		/// </summary>
		public string FilePath { get; set; }

		public bool IsBuiltin { get; set; }

		/// <summary>
		/// Processing method number of the preset, as found in its file.
		/// </summary>
		public int ProcessingMethod { get; set; }

		/// <summary>
		/// Settings of a built-in preset; null for entries read from files.
		/// </summary>
		public XmpSettings Settings { get; set; }

		public new event EventHandler Click
		{
			add
			{
				clickHandlers += value;
				base.Click += value;
			}
			remove
			{
				clickHandlers -= value;
				base.Click -= value;
			}
		}

		/// <summary>
		/// A copy that can sit in another menu: same text, state, preset data and Click handlers,
		/// with the sub-entries copied the same way. Handlers receive the copy as sender.
		/// </summary>
		public PresetComboMenuItem Clone()
		{
			PresetComboMenuItem copy = new PresetComboMenuItem(Text, IsBuiltin, FileName);
			copy.Category = Category;
			copy.FilePath = FilePath;
			copy.ProcessingMethod = ProcessingMethod;
			copy.Settings = Settings;
			copy.Name = Name;
			copy.Enabled = Enabled;
			copy.Available = Available;
			copy.Checked = Checked;
			copy.Image = Image;
			copy.ToolTipText = ToolTipText;

			foreach (ToolStripItem subItem in DropDownItems)
			{
				PresetComboMenuItem presetSubItem = subItem as PresetComboMenuItem;
				copy.DropDownItems.Add(presetSubItem != null ? (ToolStripItem)presetSubItem.Clone() : new ToolStripSeparator());
			}

			if (clickHandlers != null)
				copy.Click += clickHandlers;

			return copy;
		}

		protected override void OnClick(EventArgs e)
		{
			if (Text == SeparatorText)
				return;
			base.OnClick(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (Text != SeparatorText)
			{
				base.OnPaint(e);
				return;
			}
			// Drawn like the menu renderer's separators: a 1 px line across the middle.
			e.Graphics.FillRectangle(Brushes.Black, new Rectangle(5, Height / 2, Width - 10, 1));
		}
	}
}
