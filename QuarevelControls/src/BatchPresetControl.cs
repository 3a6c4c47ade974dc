/*
 * Builds and manages a two-part preset picker: a filter combo box of categories and a menu strip
 * whose single top item drops down the matching presets. Presets come from a fixed table of
 * built-in settings, registry-marked favorites, a previous-session entry and .xmp files under the
 * settings folder and its first-level subfolders. InitializePresets must run first. Its last step
 * selects filter index 0, which raises FilterPresetsChanged and so SetMenu. SetMenu fills the
 * staging mnuPreset strip for the current filter, and SetComboFromMenu copies clones of those
 * entries into mnuMain's drop-down. Clicks go to PresetSettingClick, which sets selectedItem, the
 * field every Selected property reads.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using GarroLio;
using System.IO;
using System.Collections.Generic;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;

namespace Quarevel.Controls
{
	/// <summary>
	/// Summary description for BatchPresetControl.
	/// </summary>
	[Designer(typeof(BatchPresetControlDesigner))]
	public class BatchPresetControl : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Filter-combo position just after Favorites in single-file mode, where Favorites sits at
		/// 12. SetMenu tests for this value minus 1. GetPresetsFiles adds 1 more when favorites
		/// exist to get the index of the first custom-folder category.
		/// </summary>
		private const int PresetsCategoriesBatchSingle = 13;
		/// <summary>
		/// Same role in bracketed mode, where the extra Exposure Fusion entry shifts Favorites to
		/// 13.
		/// </summary>
		private const int PresetsCategoriesBatchBracketed = 14;

		/// <summary>
		/// Built-in preset settings filled by InitializeBuiltinPresets. Index i pairs with
		/// builtinPresetsNames[i], so both arrays must keep the same length and order.
		/// </summary>
		private XmpSettings[] builtinPresets;
		private string[] builtinPresetsNames;
		/// <summary>
		/// Set by the first SetMenu call that scans custom folders, so subfolder names are added to
		/// the filter combo only once.
		/// </summary>
		private bool addedCustomCategories;
		/// <summary>
		/// Preset names hidden from every list. They are compared against item texts and file
		/// display names, and AddToIgnoredList stores them with "&amp;&amp;" collapsed to "&amp;"
		/// to line up with those texts.
		/// </summary>
		private List<string> ignoredList = new List<string>();
		/// <summary>
		/// Favorite presets keyed by their raw registry name: built-ins first, then custom .xmp
		/// items, in the order InitializeFavoritePresets found them.
		/// </summary>
		private List<KeyValuePair<string, PresetComboMenuItem>> favoriteList = new List<KeyValuePair<string, PresetComboMenuItem>>();
		/// <summary>
		/// Current selection, set by PresetSettingClick or SelectedName and cleared when the
		/// drop-down ends up empty; the Selected properties all read from it.
		/// </summary>
		private PresetComboMenuItem selectedItem;
		/// <summary>
		/// Number of leading favoriteList entries that are built-ins, used by SetFavoriteMenu to
		/// place the separator before custom favorites.
		/// </summary>
		private int favoriteBuiltInPresetsCount;
		/// <summary>
		/// singleFile hides blending presets and fusion .xmp files. hasFavoritePresets adds the
		/// Favorites filter entry and shifts custom category indices by one.
		/// </summary>
		private bool singleFile, hasFavoritePresets;
		/// <summary>
		/// Position of the checked preset among the non-separator entries of mnuMain's drop-down,
		/// or -1 when none matches; the placeholder item is not counted.
		/// </summary>
		private int selectedIndex;
		private System.ComponentModel.IContainer components;
		private KComboBox cbxFilterPresets;
		/// <summary>
		/// cbxPreset is the visible strip holding mnuMain, whose drop-down is what the user picks
		/// from. mnuPreset is a staging strip that SetMenu fills and SetComboFromMenu copies from.
		/// </summary>
		private System.Windows.Forms.MenuStrip cbxPreset;
		private System.Windows.Forms.MenuStrip mnuPreset;
		private PresetComboMenuItem mnuMain;
		/// <summary>
		/// Separator entry recreated by each SetMenu call.
		/// </summary>
		private PresetComboMenuItem mnuSep1;
		private System.Windows.Forms.Label lblFilterPresets;

		/// <summary>
		/// When true, SetComboFromMenu puts a disabled placeholder at the top and selects it, so
		/// SelectedFileName stays null until the user picks a real preset.
		/// </summary>
		public bool AddSelectOneItem { get; set; }

		#region DesignerProperties

		[Localizable(true)]
		public Size PresetComboSize
		{
			get { return mnuMain.Size; }
			set
			{
				// Resizes the strip by the same delta as the item. For example, growing mnuMain
				// from 100x20 to 120x22 makes cbxPreset 20 wider and 2 taller.
				var lastsize = mnuMain.Size;
				mnuMain.Size = value;
				cbxPreset.Size = new Size(cbxPreset.Width + (value.Width - lastsize.Width), cbxPreset.Height + (value.Height - lastsize.Height));
			}
		}

		[Localizable(true)]
		public Point PresetComboLocation
		{
			get { return cbxPreset.Location; }
			set { cbxPreset.Location = value; }
		}

		[Localizable(true)]
		public Size FilterPresetsComboBoxSize
		{
			get { return cbxFilterPresets.Size; }
			set { cbxFilterPresets.Size = value; }
		}

		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public KComboBox ComboBoxFilterPresets
		{
			get { return cbxFilterPresets; }
		}

		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public MenuStrip ComboBoxPresetsList
		{
			get { return cbxPreset; }
		}

		[System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public Label LabelFilterPresets
		{
			get { return lblFilterPresets; }
		}


		[Localizable(true)]
		public Point LabelFilterPresetsLocation
		{
			get { return lblFilterPresets.Location; }
			set { lblFilterPresets.Location = value; }
		}

		[Localizable(true)]
		public Size LabelFilterPresetsSize
		{
			get { return lblFilterPresets.Size; }
			set { lblFilterPresets.Size = value; }
		}

		[Localizable(true)]
		public Point FilterPresetsComboBoxLocation
		{
			get { return cbxFilterPresets.Location; }
			set
			{
				var padding = this.SpacingBetweenComboBoxAndLabel;
				var lblTop = lblFilterPresets.Top;
				var cbxTop = cbxFilterPresets.Top;
				cbxFilterPresets.Location = value;
			}
		}

		/// <summary>
		/// Inverse view of singleFile. Set it before InitializePresets, because the Exposure Fusion
		/// filter entry and the built-in favorites are decided once there, while SetMenu reads the
		/// flag on every rebuild.
		/// </summary>
		public bool FusionPresetsEnabled
		{
			get { return !singleFile; }
			set { singleFile = !value; }
		}
		#endregion

		#region PublicMethods
		/// <summary>
		/// Rebuilds the menu at once so the name disappears from the current list.
		/// </summary>
		public void AddToIgnoredList(string presetName)
		{
			ignoredList.Add(presetName.Replace("&&", "&"));
            SetMenu();

        }
		/// <summary>
		/// Removes only an exact match, and rebuilds only when something was removed.
		/// </summary>
		public void RemoveFromIgnoredList(string presetName)
		{
			if (ignoredList.Contains(presetName))
			{
				ignoredList.Remove(presetName);
				SetMenu();
			}
        }
		public void ClearIgnoredList()
		{
			ignoredList.Clear();
            SetMenu();
		}

		/// <summary>
		/// Designer and default constructor; it selects bracketed (multi-file) mode.
		/// </summary>
		public BatchPresetControl()
			: this(false)
		{
		}


		#endregion

		/// <summary>
		/// Required before the control shows any presets, and skipped in design mode. Order
		/// matters: favorites need the built-in arrays, and the filter combo needs
		/// hasFavoritePresets to decide whether it gets a Favorites entry.
		/// </summary>
		public void InitializePresets()
		{
			if (this.DesignMode)
				return;

			InitializeBuiltinPresets();
			InitializeFavoritePresets();
			InitializeComboBoxes();
		}

		/// <summary>
		/// Collects registry-marked favorites. Built-ins come first, skipping blending ones in
		/// single-file mode and ignored names; then come .xmp items from the settings folder.
		/// </summary>
		private void InitializeFavoritePresets()
		{
			for (int i = 0; i < builtinPresets.Length; i++)
			{
				if (singleFile && builtinPresets[i] is BlendingSettings)
					continue;
				if (RegistryAccess.IsFavoritePreset(this.builtinPresetsNames[i]))
				{
					// Display text has "&&" collapsed to "&", while the favoriteList key keeps the
					// raw name.
					PresetComboMenuItem item = new PresetComboMenuItem(this.builtinPresetsNames[i].Replace("&&", "&"), true, builtinPresets[i].LastFileNameLoaded);
					if (ignoredList.Contains(item.Text))
						continue;
					if (item.DropDownItems.Count == 0)
					{
						item.Click += new EventHandler(PresetSettingClick);
					}
					item.ProcessingMethod = builtinPresets[i].MethodNumber;
					item.Settings = builtinPresets[i];
					favoriteList.Add(new KeyValuePair<string, PresetComboMenuItem>(this.builtinPresetsNames[i], item));
				}

			}
			// Recorded before custom items are appended, so every index below it is a built-in.
			favoriteBuiltInPresetsCount = favoriteList.Count;

			// Runs before the filter combo is filled, so its SelectedIndex is -1, which passes
			// GetPresetsFiles' root check. addToComboBox false keeps categories out of the combo,
			// and preserveHierarchy false flattens subfolder files into the result.
			PresetComboMenuItem[] xmp = this.GetPresetsFiles(RegistryAccess.XmpSettingsPath, 0, false, false);

			if (xmp != null)
			{
				foreach (PresetComboMenuItem item in xmp)
				{
					if (singleFile && item.Settings is BlendingSettings)
						continue;
					// Folder entries carry no FilePath, so only file items can become favorites.
					if ((item.FilePath != null) && RegistryAccess.IsFavoritePreset(item.FileName))
					{
						favoriteList.Add(new KeyValuePair<string, PresetComboMenuItem>(item.FileName, item));
					}
				}
			}

			// Once this is true, InitializeComboBoxes adds the Favorites filter entry and every
			// later index calculation counts it.
			if (favoriteList.Count > 0)
			{
				hasFavoritePresets = true;
			}


		}

		public BatchPresetControl(bool isSingleFile)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Set before any preset list is built, since it gates blending presets and fusion
			// files.
			this.singleFile = isSingleFile;
			
			cbxPreset.AutoSize = false;
			cbxPreset.Items.Add(mnuMain);

			// The renderer is told which strip it draws for, here the visible cbxPreset.
			KMenuStripRenderer renderer = new KMenuStripRenderer();
			renderer.MainMenuStrip = cbxPreset;
			cbxPreset.Renderer = renderer;

			cbxFilterPresets.DropDownWidth = 110;

		}
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
		}

        [Localizable(true)]
        public int SpacingBetweenComboBoxAndLabel
        {
            // Horizontal gap from the label's left edge to the combo's left edge. For example, a
            // label at 10 and a combo at 90 give 80.
            get { return cbxFilterPresets.Left - lblFilterPresets.Left; }
            set { }
        }


        #region PrivateMethods


        public bool CheckMenuForSetting(XmpSettings setting)
		{
			return false;

		}


		/// <summary>
		/// Clears Checked two levels deep in mnuMain's drop-down. That depth covers custom folders,
		/// which GetPresetsFiles nests only one level below the top.
		/// </summary>
		private void UnCheckAllMenuItems()
		{
			foreach (ToolStripItem item in mnuMain.DropDownItems)
			{
				if (item is ToolStripMenuItem)
				{
					ToolStripMenuItem subItem = (ToolStripMenuItem)item;
					subItem.Checked = false;
					if (subItem.DropDownItems.Count > 0)
					{
						foreach (ToolStripItem subSubItem in subItem.DropDownItems)
						{
							if (subSubItem is ToolStripMenuItem)
								((ToolStripMenuItem)subSubItem).Checked = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs on every filter change, including the SelectedIndex = 0 assignment at the end of
		/// InitializeComboBoxes.
		/// </summary>
		private void FilterPresetsChanged(object sender, System.EventArgs e)
		{
			cbxPreset.Items.Clear();
			SetMenu();
		}
		/// <summary>
		/// Only leaf items become the shown choice; folder items with sub-items are ignored.
		/// </summary>
		private void CheckOnly(ToolStripMenuItem item)
		{
			if (item.DropDownItems.Count == 0)
			{
				mnuMain.Text = item.Text;
				UnCheckAllMenuItems();
				item.Checked = true;
			}
		}
		/// <summary>
		/// Shared click handler for leaf preset items. It is also fired by PerformClick while lists
		/// are built, which is how the first entry becomes the default selection.
		/// </summary>
		private void PresetSettingClick(object sender, EventArgs e)
		{
			PresetComboMenuItem item = (PresetComboMenuItem)sender;
			mnuMain.Text = item.Text;
			selectedItem = item;
			CheckOnly(item);
		}
		/// <summary>
		/// Builds mnuPreset for the Favorites filter. Each kept item is inserted at the next
		/// position, so items keep favoriteList order, and the first kept one is clicked to become
		/// the selection.
		/// </summary>
		protected void SetFavoriteMenu()
		{
			if (cbxFilterPresets.SelectedIndex == 0)
			{
				mnuPreset.Items.Insert(0, new PresetComboMenuItem("-"));
			}
			int menuCount = 0;
			int builtinCount = 0;
			for (int i = 0; i < favoriteList.Count; i++)
			{
				KeyValuePair<string, PresetComboMenuItem> builtinItem = this.favoriteList[i];
				var key = builtinItem.Key.Replace("&&", "&");
				PresetComboMenuItem item = favoriteList[i].Value;

				if (ignoredList.Contains(item.Text))
					continue;
				// Counts only built-ins that survive the ignore check, so the separator lands
				// right after the shown built-ins.
				if (i < favoriteBuiltInPresetsCount) builtinCount++;
				if (item.DropDownItems.Count == 0)
					item.Click += new EventHandler(PresetSettingClick);
				if (menuCount == 0)
					item.PerformClick();
				mnuPreset.Items.Insert(menuCount++, item);


			}

			// For example, two built-in favorites and one file favorite, none ignored, give
			// built-ins at 0 and 1, a separator at 2 and the file at 3.
			if (builtinCount > 0 && favoriteBuiltInPresetsCount < favoriteList.Count)
			{
				var separator = new PresetComboMenuItem("-");
				separator.Available = true;
				mnuPreset.Items.Insert(builtinCount, separator);
			}
		}

		/// <summary>
		/// Adds built-ins that match the filter: all of them under All presets, otherwise those
		/// whose SettingsCategories contain the filter text. Those category strings must therefore
		/// equal the filter combo texts.
		/// </summary>
		protected void SetBuiltinMenu()
		{
			// Under All presets a separator goes in first. Later inserts at 0, 1, 2 and so on push
			// it after the built-ins, dividing them from the entries SetMenu appends.
			if (cbxFilterPresets.SelectedIndex == 0)
			{
				mnuPreset.Items.Insert(0, new PresetComboMenuItem("-"));
			}
			int menuCount = 0;
			for (int i = 0; i < builtinPresets.Length; i++)
			{
				if (singleFile && builtinPresets[i] is BlendingSettings)
					continue;
				if (cbxFilterPresets.Text == LocalText.TextAllPresets || builtinPresets[i].SettingsCategories.Contains(cbxFilterPresets.Text))
				{

					PresetComboMenuItem item = new PresetComboMenuItem(builtinPresetsNames[i].Replace("&&", "&"), true, builtinPresets[i].LastFileNameLoaded);
					if (ignoredList.Contains(item.Text))
						continue;
					if (item.DropDownItems.Count == 0)
					{
						item.Click += new EventHandler(PresetSettingClick);
					}
					item.ProcessingMethod = builtinPresets[i].MethodNumber;
					item.Settings = builtinPresets[i];
					// The first matching preset is clicked so it becomes the default selection.
					if (menuCount == 0)
						item.PerformClick();
					mnuPreset.Items.Insert(menuCount++, item);
					mnuSep1.MergeIndex++;
				}
			}
		}
		/// <summary>
		/// Scans searchPath for .xmp presets and, at level 0, each subfolder one level down,
		/// returning menu items, or null when the folder is missing. Root files are read only when
		/// the filter is a built-in category, Favorites or My Presets; subfolder files are always
		/// read. With preserveHierarchy, subfolder items are nested under a folder item; otherwise
		/// they are returned flat with Category set.
		/// </summary>
		protected PresetComboMenuItem[] GetPresetsFiles(string searchPath, int level, bool addToComboBox, bool preserveHierarchy)
		{
			// Index of the first custom-folder entry in the filter combo. It is 14 in bracketed
			// mode, or 15 with a Favorites entry; in single-file mode it is 13 or 14.
			int buildInCatCount = (singleFile ? PresetsCategoriesBatchSingle : PresetsCategoriesBatchBracketed) + (hasFavoritePresets ? 1 : 0);
			ArrayList files = new ArrayList();
			DirectoryInfo directory = new DirectoryInfo(searchPath);

			if (directory.Exists)
			{
				if ((level != 0) || (cbxFilterPresets.SelectedIndex < buildInCatCount))	// Search on Custom Root folder only when Presets root folder or "all presets" are not selected
				{
					FileSystemInfo[] xmpFiles = directory.GetFileSystemInfos(QuarevelConstants.XmpSearchFilter);

					if (xmpFiles.Length > 0)
					{
						for (int i = 0; i < xmpFiles.Length; i++)
						{
							FileSystemInfo fileInfo = xmpFiles[i];

							// Remove sub-directories names
							if ((fileInfo.FullName.Substring(searchPath.Length)).IndexOf("\\") > 0)
								continue;

							string fileName = fileInfo.FullName;

							// The method number returned for the file decides below whether it is
							// offered in single-file mode.
							int currentMethodNumber = InteropPM.ParseXmp(fileName, -1, null);

							// Skip multi-file & single file XMP files if doing batch processing of 1 file only
							if (singleFile && (currentMethodNumber >= (int)EBlendingType.Fusion))
								continue;

							// Display name is the file name up to its last dot, so Warm.v2.xmp
							// gives Warm.v2; ignored names are matched against it.
							string stName = fileInfo.Name.Substring(0, fileInfo.Name.LastIndexOf("."));


							if (ignoredList.Contains(stName))
								continue;

							PresetComboMenuItem customPresetItem = new PresetComboMenuItem(stName);

							customPresetItem.ProcessingMethod = currentMethodNumber;
							customPresetItem.FilePath = searchPath;

							// Inserting at 0 reverses scan order; SetMenu sorts by text
							// afterwards.
							files.Insert(0, customPresetItem);
						}
					}
				}

				DirectoryInfo[] directories = directory.GetDirectories();

				foreach (DirectoryInfo fileInfo in directories)
				{
					PresetComboMenuItem folderItem = new PresetComboMenuItem(fileInfo.Name);
					if (level == 0)		// Search for sub-categories files only when the root folder is the selection
					{
						// Adds the trailing backslash once, so every subfolder path built below is
						// well formed.
						if (!searchPath.EndsWith("\\"))
							searchPath += "\\";

						// Level 1 reads its files and lists its own subfolders but does not
						// recurse, so those deeper folders come back with nothing nested and are
						// dropped.
						PresetComboMenuItem[] customPresetsCat = GetPresetsFiles(searchPath + fileInfo.Name + "\\", level + 1, addToComboBox, preserveHierarchy);

						if ((customPresetsCat != null) && (customPresetsCat.Length > 0))
						{
							// Only the first menu build with addToComboBox adds folder names, and
							// only for folders that yielded at least one preset.
							if (!addedCustomCategories)
							{
								if (addToComboBox)
								{
									cbxFilterPresets.Items.Add(fileInfo.Name);
								}
							}
							
							// When a custom category is selected, only its own folder contributes.
							if ((cbxFilterPresets.SelectedIndex >= buildInCatCount) && (fileInfo.Name != cbxFilterPresets.Text))
								continue;
							foreach (PresetComboMenuItem  item in customPresetsCat)
							{
								PresetComboMenuItem subItem = item;
								if (subItem.DropDownItems.Count == 0)
									subItem.Click += new EventHandler(PresetSettingClick);
								subItem.Category = fileInfo.Name;
								if ((cbxFilterPresets.SelectedIndex >= buildInCatCount)|| !preserveHierarchy)
									files.Insert(0, subItem);
								else
									folderItem.DropDownItems.Insert(0, subItem);
							}
						}
					}

					// Folders with nothing nested are left out, which includes flattened mode,
					// where items went straight into files.
					if (folderItem.DropDownItems.Count > 0)
						files.Insert(0, folderItem);
				}
			}
			else
				return null;


			return (PresetComboMenuItem[])files.ToArray(typeof(PresetComboMenuItem));
		}
		
		/// <summary>
		/// Null when nothing is selected or the placeholder is. Built-ins return FileName as is,
		/// while custom presets combine FilePath with FileName plus .xmp: a FilePath of
		/// C:\Presets\Cat\ and a FileName of Warm give C:\Presets\Cat\Warm.xmp.
		/// </summary>
		public string SelectedFileName
		{
			get
			{
				if (selectedItem == null)
					return null;

				return ((!this.AddSelectOneItem) || (!selectedItem.Text.Equals(LocalText.TextBatchSelectOnePresetItem))) ?
					(selectedItem.IsBuiltin ? selectedItem.FileName : Path.Combine(selectedItem.FilePath, String.Format("{0}.xmp", selectedItem.FileName))) :
					null;

			}
		}

		public string SelectedName
		{
			get
			{
				return (selectedItem != null) ?
					 selectedItem.Text :
					null;
			}
			// Searches only top-level mnuPreset entries, not items nested in folders; with no
			// match the selection stays as it was.
			set
			{
				foreach (PresetComboMenuItem item in mnuPreset.Items)
				{
					if (value == item.Text)
					{
						mnuMain.Text = item.Text;
						selectedItem = item;
						CheckOnly(item);
						break;
					}
				}
			}
		}

		public XmpSettings SelectedPreset
		{
			get
			{
				return (selectedItem != null) ?
					selectedItem.Settings :
					null;
			}
		}

		public PresetComboMenuItem SelectedMenuItem
		{
			get { return this.selectedItem; }
		}
		#endregion

		/// <summary>
		/// Rebuilds mnuPreset from scratch for the current filter, then mirrors it into mnuMain.
		/// The Favorites filter is handled alone and returns early. Otherwise built-ins, the
		/// previous-session entry and custom presets are added in that order, each gated by the
		/// filter index or text.
		/// </summary>
		public void SetMenu()
		{
			mnuSep1 = new PresetComboMenuItem("-");
			mnuSep1.MergeIndex = 0;

			mnuPreset.Items.Clear();
			// Favorites filter index: 12 in single-file mode, 13 in bracketed mode.
			if (hasFavoritePresets && cbxFilterPresets.SelectedIndex == (this.singleFile ? PresetsCategoriesBatchSingle : PresetsCategoriesBatchBracketed) - 1)
			{
				this.SetFavoriteMenu();
				mnuSep1.Visible = false;
				SetComboFromMenu();
				return;
			}
			// Built-in category entries run up to 11 in single-file mode and 12 in bracketed mode,
			// counting the trailing separator.
			if (cbxFilterPresets.SelectedIndex < (singleFile ? 12 : PresetsCategoriesBatchSingle))
			{
				SetBuiltinMenu();
				// Drops the lone separator left when no built-in matched the filter.
				if (mnuPreset.Items.Count > 0 && mnuPreset.Items.Count == 1 && mnuPreset.Items[0].Text == "-")
					mnuPreset.Items.Clear();
			}

			// Previous session preset
			if (RegistryAccess.LastSettingsUsed != null &&
				RegistryAccess.LastSettingsUsed.Length > 0 &&
				this.FusionPresetsEnabled	&&
				cbxFilterPresets.Text == LocalText.TextAllPresets)
			{
				// Shown only in bracketed mode under All presets. The stored value is either one
				// of two built-in names or a file that is parsed, and the processing method is
				// chosen accordingly.
				PresetComboMenuItem previousPresetItem = new PresetComboMenuItem(LocalText.TextBatchPreviousSessionItem, true, RegistryAccess.LastSettingsUsed);
				if (RegistryAccess.LastSettingsUsed == LocalText.TextTxtAve)	// Exposure Fusion bracketed was used
					previousPresetItem.ProcessingMethod = PresetsCategoriesBatchBracketed;
				else if (RegistryAccess.LastSettingsUsed == LocalText.TextPresetThumbnailsFusionAuto)	// Exposure Fusion single file was used
					previousPresetItem.ProcessingMethod = (int)EBlendingType.FusionAuto;
				else
					previousPresetItem.ProcessingMethod = InteropPM.ParseXmp(RegistryAccess.LastSettingsUsed, -1, null);

				previousPresetItem.Click += new EventHandler(PresetSettingClick);


				mnuPreset.Items.Add(previousPresetItem);


				// Separator between the previous-session entry and the custom presets that follow.
				mnuPreset.Items.Add(new PresetComboMenuItem("-"));
			}


			string xmpFilesPath = RegistryAccess.XmpSettingsPath;

			// Custom presets appear under All presets, My Presets and the custom folder
			// categories.
			if (cbxFilterPresets.Text == LocalText.TextAllPresets || cbxFilterPresets.SelectedIndex >= (singleFile ? 12 : PresetsCategoriesBatchSingle))
			{
				// addToComboBox is true, so the first pass also adds folder categories to the
				// filter combo; the flag set next stops repeats.
				PresetComboMenuItem[] customPresets = this.GetPresetsFiles(xmpFilesPath, 0, true, true);
				if (!addedCustomCategories)
					addedCustomCategories = true;
				if ((customPresets != null) && (customPresets.Length > 0))
				{
					// Sorted by text with string.CompareTo, which compares culture-sensitively.
					Array.Sort(customPresets, (PresetComboMenuItem item1, PresetComboMenuItem item2) => item1.Text.CompareTo(item2.Text));
					int separatorIndex = GetItemIndex(mnuSep1);

					int menuCount = 0;
					foreach (PresetComboMenuItem item in customPresets)
					{
						if (item.DropDownItems.Count == 0)
							item.Click += new EventHandler(this.PresetSettingClick);
						// The first custom item becomes the default only for My Presets or a
						// folder category, or when nothing came before it; under All presets the
						// first built-in keeps that role.
						if (menuCount == 0)
							if (cbxFilterPresets.SelectedIndex >= (singleFile ? 12 : PresetsCategoriesBatchSingle) || mnuPreset.Items.Count == 0)
								item.PerformClick();
						mnuPreset.Items.Add(item);
						menuCount++;
					}
				}
				else
					mnuSep1.Visible = false;
			}

			mnuSep1.Visible = false;


			SetComboFromMenu();
		}
		/// <summary>
		/// Copies mnuPreset into mnuMain's drop-down. Each "-" entry that is visible or available
		/// becomes a ToolStripSeparator, and every other entry becomes a clone, checked when its
		/// text matches mnuMain.Text as set by the earlier click. The originals stay in mnuPreset
		/// for SelectedName.
		/// </summary>
		private void SetComboFromMenu()
		{
			cbxPreset.Items.Clear();
			mnuMain.DropDownItems.Clear();

			selectedIndex = -1;

			int itemIndex = 0;

			if (this.AddSelectOneItem)
			{
				PresetComboMenuItem item = new PresetComboMenuItem(LocalText.TextBatchSelectOnePresetItem);
				item.ProcessingMethod = -1;
				item.FilePath = string.Empty;
				item.Click += new EventHandler(PresetSettingClick);
				// Clicking the placeholder makes it selectedItem and the shown text, so no real
				// preset is checked below until the user picks one.
				item.PerformClick();
				mnuMain.DropDownItems.Add(item);
				item.Enabled = false;
				item.Checked = false;
			}



			foreach (ToolStripMenuItem itemX in mnuPreset.Items)
			{
				if (itemX.Text != "-")
				{
					PresetComboMenuItem item = ((PresetComboMenuItem)itemX).Clone();

					// The match is by text, so entries sharing a text are all checked, and
					// selectedIndex ends on the last of them.
					item.Checked = (item.Text == mnuMain.Text);
					mnuMain.DropDownItems.Add(item);
					if (item.Checked)
					{
						var itemEnabled = itemX.Enabled;
						item.Enabled = false;
						selectedIndex = itemIndex;
						item.Enabled = itemEnabled;
					}
					itemIndex++;
				}
				else
				{
					if (itemX.Visible || itemX.Available)
						mnuMain.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
				}
			}

			// An empty drop-down leaves nothing to select, so the shown text and the selection are
			// reset.
			if (mnuMain.DropDownItems.Count == 0)
			{
				mnuMain.Text = "";
				selectedItem = null;
			}


			// Re-added because cbxPreset was emptied at the start.
			cbxPreset.Items.Add(mnuMain);
		}
		/// <summary>
		/// Entry order fixes the indices that SetMenu and GetPresetsFiles rely on. In bracketed
		/// mode: All at 0, short list 1, separator 2, entries 3-6, separator 7, entries 8-11,
		/// separator 12, then Favorites at 13 when present, then My Presets. Single-file mode lacks
		/// Exposure Fusion, which moves everything after it down by one. The first SetMenu appends
		/// custom folder names after these.
		/// </summary>
		private void InitializeComboBoxes()
		{
			cbxFilterPresets.Items.Add(LocalText.TextAllPresets);
			cbxFilterPresets.Items.Add(LocalText.TextBuiltinPresetsShortList);
			cbxFilterPresets.Items.Add(new FilterComboMenuItem("-"));
			cbxFilterPresets.Items.Add(LocalText.TextBuiltinPresetsArtistic);
			cbxFilterPresets.Items.Add(LocalText.TextBuiltinPresetsRealistic);
			cbxFilterPresets.Items.Add(LocalText.TextBuiltinPresetsArchitecture);
			cbxFilterPresets.Items.Add(LocalText.TextBuiltinPresetsBlackAndWhite);
			cbxFilterPresets.Items.Add(new FilterComboMenuItem("-"));
			cbxFilterPresets.Items.Add(LocalText.TextBuiltinPresetsDetailsEnhancer);
			cbxFilterPresets.Items.Add(LocalText.TextBuiltinPresetsContrastOptimizer);
			cbxFilterPresets.Items.Add(LocalText.TextBuiltinPresetsToneCompressor);
			if (!singleFile)
			{
				cbxFilterPresets.Items.Add(LocalText.TextBuiltinPresetsExposureFusion);
			}
			cbxFilterPresets.Items.Add(new FilterComboMenuItem("-"));
			if (this.hasFavoritePresets)
				cbxFilterPresets.Items.Add(LocalText.TextBuiltinPresetsFavorite);
			cbxFilterPresets.Items.Add(LocalText.TextPresetThumbnailsTabMyPresets.Trim());

			// Hooked before index 0 is selected, so that selection builds the first menu.
			cbxFilterPresets.SelectedIndexChanged += new EventHandler(FilterPresetsChanged);
			cbxFilterPresets.SelectedIndex = 0;
		}

		/// <summary>
		/// Fills two parallel arrays of 38 entries each; entry i of builtinPresetsNames is the menu
		/// text and favorite key for builtinPresets[i]. Each settings object's string array lists
		/// the filter texts under which SetBuiltinMenu shows it.
		/// </summary>
		private void InitializeBuiltinPresets()
		{
			builtinPresets = new XmpSettings[] 
			{
				// Enhancer
				new ToneMappingSettings(EToneMappingMethod.Details, XmpSettings.ESettingsType.BuiltIn, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsDetailsEnhancer }),
				// Optimizer
				new ToneMappingSettings(EToneMappingMethod.Contrast, XmpSettings.ESettingsType.BuiltIn, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsContrastOptimizer }),
				// Compressor
				new ToneMappingSettings(EToneMappingMethod.Tone, XmpSettings.ESettingsType.BuiltIn, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsToneCompressor }),

				// Fusion
				new BlendingSettings(EBlendingType.ExposureFusion, XmpSettings.ESettingsType.BuiltIn, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsArchitecture, LocalText.TextBuiltinPresetsExposureFusion }),

				// Enhancer - Painterly
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Painterly, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),
				
				// Enhancer (Painterly #2)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Painterly2, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Enhancer (Painterly #3)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Painterly3, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Enhancer (Painterly #4)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Painterly4, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Fusion Chain AdjustSlider,
				new BlendingSettings(EBlendingType.ExposureFusion, BlendingSettings.EFusionAdjustBuiltinPreset.Vibrancy, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsExposureFusion }),

				// Optimizer (Vibrant)
				new ToneMappingSettings(EToneMappingMethod.Contrast, ToneMappingSettings.EContrastOptimizerBuiltinPreset.Vibrant, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsContrastOptimizer }),

				// Enhancer - Enhanced
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Enhanced, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),
				
				// Optimizer (Natural)
				new ToneMappingSettings(EToneMappingMethod.Contrast, ToneMappingSettings.EContrastOptimizerBuiltinPreset.Natural, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsContrastOptimizer }),

				// Fusion -> Realistic
				new BlendingSettings(EBlendingType.FusionRealistic, XmpSettings.ESettingsType.BuiltIn, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsArchitecture, LocalText.TextBuiltinPresetsExposureFusion }),

				// Fusion -> Realistic
				new BlendingSettings(EBlendingType.FusionRealistic, BlendingSettings.EFusionRealisticBuiltinPreset.Interior, new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsArchitecture, LocalText.TextBuiltinPresetsExposureFusion }),

				// Optimizer (Architectural)
				new ToneMappingSettings(EToneMappingMethod.Contrast, ToneMappingSettings.EContrastOptimizerBuiltinPreset.Architectural, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsArchitecture, LocalText.TextBuiltinPresetsContrastOptimizer }),

				// Compressor -> Natural
				new ToneMappingSettings(EToneMappingMethod.Tone, ToneMappingSettings.EToneCompressorBuiltinPreset.Natural, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsToneCompressor }),

					// Enhancer - Surreal
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Surreal, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Fusion -> Enhance Fusion
				new BlendingSettings(EBlendingType.ExposureFusion, BlendingSettings.EFusionAdjustBuiltinPreset.GrungeFusion, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsExposureFusion }),
				
				// Enhancer (Grunge)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Grunge, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),
				
				// Enhancer - Grunge #2
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Grunge2, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),
				
				// Enhancer (Creative #1)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Creative1, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),
				
				// Enhancer (Creative #2)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Creative2, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Enhancer (Creative #3)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Creative3, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Optimizer (Interior)
				new ToneMappingSettings(EToneMappingMethod.Contrast, ToneMappingSettings.EContrastOptimizerBuiltinPreset.Interior, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsContrastOptimizer }),

				// Enhancer (Natural)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Natural, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Enhancer (Natural2)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Natural2, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Fusion ->  Neutral
				new BlendingSettings(EBlendingType.ExposureFusion, BlendingSettings.EFusionAdjustBuiltinPreset.Neutral, new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsExposureFusion }),
				
				// Enhancer (3D)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.ThreeD, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Enhancer (Natural3)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Natural3, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsDetailsEnhancer }),
				
				// Enhancer (Exterior)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Exterior, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsArchitecture, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Enhancer (Exterior2)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Exterior2, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsShortList, LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsBlackAndWhite, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Enhancer (BlackAndWhite1)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.BlackAndWhite1, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsBlackAndWhite, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Optimizer (BlackAndWhite2)
				new ToneMappingSettings(EToneMappingMethod.Contrast, ToneMappingSettings.EContrastOptimizerBuiltinPreset.BlackAndWhite2, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsBlackAndWhite, LocalText.TextBuiltinPresetsContrastOptimizer }),

				// Comressor (BlackAndWhite3)
				new ToneMappingSettings(EToneMappingMethod.Tone, ToneMappingSettings.EToneCompressorBuiltinPreset.BlackAndWhite3, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsBlackAndWhite, LocalText.TextBuiltinPresetsToneCompressor }),

				// Enhancer (BlackAndWhite4)
				new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.BlackAndWhite4, EHdrDocumentType.Hdr16Bits, new string[] { LocalText.TextBuiltinPresetsArtistic, LocalText.TextBuiltinPresetsBlackAndWhite, LocalText.TextBuiltinPresetsDetailsEnhancer }),

				// Fusion -> Enhance Fusion #2
				new BlendingSettings(EBlendingType.ExposureFusion, BlendingSettings.EFusionAdjustBuiltinPreset.Original, new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsBlackAndWhite, LocalText.TextBuiltinPresetsExposureFusion }),

				// Fusion -> Auto
				new BlendingSettings(EBlendingType.FusionAuto,  new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsExposureFusion }),

				// Average
				new BlendingSettings(EBlendingType.Average,  new string[] { LocalText.TextBuiltinPresetsRealistic, LocalText.TextBuiltinPresetsExposureFusion }),
			
			};

			// Must stay in step with builtinPresets, because every loop indexes both arrays up to
			// builtinPresets.Length.
			builtinPresetsNames = new string[] { 
				LocalText.TextPresetThumbnailsEnhancerDefault, 
				LocalText.TextPresetThumbnailsContrastOptimizerDefault, 
				LocalText.TextPresetThumbnailsCompressorDefault,
				LocalText.TextPresetThumbnailsFusionDefault,	
				LocalText.TextPresetThumbnailsEnhancerPainterly, 
				LocalText.TextPresetThumbnailsEnhancerPainterly2, 
				LocalText.TextPresetThumbnailsEnhancerPainterly3, 
				LocalText.TextPresetThumbnailsEnhancerPainterly4, 
				LocalText.TextPresetThumbnailsEnhancerPainterly5, 
				LocalText.TextPresetThumbnailsOptimizerVibrant, 
				LocalText.TextPresetThumbnailsEnhancerEnhanced, 
				LocalText.TextPresetThumbnailsOptimizerEnhanced2, 
				LocalText.TextPresetThumbnailsRealisticDefault,  
				LocalText.TextPresetThumbnailsRealisticInterior2, 
				LocalText.TextPresetThumbnailsRealisticInterior3, 
				LocalText.TextPresetThumbnailsCompressorDeep,
				LocalText.TextPresetThumbnailsEnhancerSurreal, 
				LocalText.TextPresetThumbnailsEnhancerSurreal2, 
				LocalText.TextPresetThumbnailsEnhancerGrunge, 
				LocalText.TextPresetThumbnailsEnhancerGrunge2, 
				LocalText.TextPresetThumbnailsEnhancerCreative, 
				LocalText.TextPresetThumbnailsEnhancerCreative2, 
				LocalText.TextPresetThumbnailsEnhancerCreative3, 
				LocalText.TextPresetThumbnailsEnhancerSoft,
				LocalText.TextPresetThumbnailsEnhancerSoft2, 
				LocalText.TextPresetThumbnailsEnhancerSoft3, 
				LocalText.TextPresetThumbnailsEnhancerSoft4, 
				LocalText.TextPresetThumbnailsEnhancerSmooth, 
				LocalText.TextPresetThumbnailsEnhancerSmooth2, 
				LocalText.TextPresetThumbnailsEnhancerSmooth3, 
				LocalText.TextPresetThumbnailsEnhancerBlackAndWhite, 
				LocalText.TextPresetThumbnailsEnhancerBlackAndWhite2, 
				LocalText.TextPresetThumbnailsOptimizerBlackAndWhite3, 
				LocalText.TextPresetThumbnailsCompressorMonochromePhotographic, 
				LocalText.TextPresetThumbnailsEnhancerMonochromeArtistic, 
				LocalText.TextPresetThumbnailsFusionMonochromeNatural,
				LocalText.TextPresetThumbnailsFusionAuto,
				LocalText.TextTxtAve,
			};
		}

		/// <summary>
		/// Linear search by reference; returns -1 when the item is not in mnuPreset.
		/// </summary>
		protected int GetItemIndex(ToolStripMenuItem menuItem)
		{
			for (int i = 0; i < mnuPreset.Items.Count; i++)
				if (mnuPreset.Items[i] == menuItem)
					return i;
			return -1;
		}

		#region Windows Form Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// mnuMain is placed in cbxPreset and mnuSep1 in mnuPreset. mnuPreset is not added to
		/// Controls, so it only stages items.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new System.ComponentModel.ComponentResourceManager(typeof(BatchPresetControl));
			this.cbxPreset = new System.Windows.Forms.MenuStrip();
			this.mnuMain = new Quarevel.Controls.PresetComboMenuItem();
			this.mnuPreset = new System.Windows.Forms.MenuStrip();
			this.mnuSep1 = new Quarevel.Controls.PresetComboMenuItem();
			this.lblFilterPresets = new System.Windows.Forms.Label();
			this.cbxFilterPresets = new Quarevel.Controls.KComboBox();
			this.cbxPreset.SuspendLayout();
			this.mnuPreset.SuspendLayout();
			this.SuspendLayout();
			//
			// cbxPreset
			//
			resources.ApplyResources(this.cbxPreset, "cbxPreset");
			this.cbxPreset.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuMain});
			this.cbxPreset.Name = "cbxPreset";
			//
			// mnuMain
			//
			resources.ApplyResources(this.mnuMain, "mnuMain");
			this.mnuMain.Category = null;
			this.mnuMain.FileName = null;
			this.mnuMain.FilePath = null;
			this.mnuMain.IsBuiltin = false;
			this.mnuMain.MergeIndex = 0;
			this.mnuMain.Name = "mnuMain";
			this.mnuMain.ProcessingMethod = 0;
			this.mnuMain.Settings = null;
			//
			// mnuPreset
			//
			resources.ApplyResources(this.mnuPreset, "mnuPreset");
			this.mnuPreset.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuSep1});
			this.mnuPreset.Name = "mnuPreset";
			//
			// mnuSep1
			//
			resources.ApplyResources(this.mnuSep1, "mnuSep1");
			this.mnuSep1.Category = null;
			this.mnuSep1.FileName = null;
			this.mnuSep1.FilePath = null;
			this.mnuSep1.IsBuiltin = false;
			this.mnuSep1.MergeIndex = 3;
			this.mnuSep1.Name = "mnuSep1";
			this.mnuSep1.ProcessingMethod = 0;
			this.mnuSep1.Settings = null;
			//
			// lblFilterPresets
			//
			this.lblFilterPresets.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.lblFilterPresets, "lblFilterPresets");
			this.lblFilterPresets.Name = "lblFilterPresets";
			//
			// cbxFilterPresets
			//
			this.cbxFilterPresets.BackColor = System.Drawing.Color.Transparent;
			this.cbxFilterPresets.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.cbxFilterPresets.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			resources.ApplyResources(this.cbxFilterPresets, "cbxFilterPresets");
			this.cbxFilterPresets.Name = "cbxFilterPresets";
			//
			// BatchPresetControl
			//
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.Transparent;
			this.Controls.Add(this.cbxFilterPresets);
			this.Controls.Add(this.lblFilterPresets);
			this.Controls.Add(this.cbxPreset);
			this.Name = "BatchPresetControl";
			this.cbxPreset.ResumeLayout(false);
			this.cbxPreset.PerformLayout();
			this.mnuPreset.ResumeLayout(false);
			this.mnuPreset.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion



		/// <summary>
		/// Separator entry for the filter combo. ToString returns Text because a ComboBox without a
		/// DisplayMember shows each item's ToString.
		/// </summary>
		private class FilterComboMenuItem : System.Windows.Forms.MenuItem
		{
			public override string ToString()
			{
				return this.Text;
			}
			public FilterComboMenuItem(string text)
				: base(text)
			{
			}
		}
	}
}
