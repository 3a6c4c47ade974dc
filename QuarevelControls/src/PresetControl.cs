/*
 * Presents a preset picker as a one-item menu strip whose dropdown behaves like a combo box, and
 * keeps an undo/redo history of image-processing settings behind it. A model strip, mnuPreset,
 * holds the real entries but is never added to the control's children. SetBuiltinMenu inserts the
 * built-in presets into it once. SetMenu replaces the user entries after mnuSep1 with a fresh
 * folder scan, and SetComboFromMenu then clones every model entry into mnuMain's dropdown.
 * Choosing, loading, saving or deleting a preset updates settingsList or the files on disk, then
 * calls CheckOnly or CheckMenuForSetting to mark one entry and copy its text into mnuMain as the
 * visible label.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;

using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Utils;
using GarroLio.Exceptions;

namespace Quarevel.Controls
{
	/// <summary>
	/// Summary description for PresetControl.
	/// </summary>
	public class PresetControl : UserControl
	{
		private const string SeparatorStart = "---";

        private Label lblPreset;
        private MenuStrip mnuPreset;
        private PresetComboMenuItem mnuMain;
        private PresetComboMenuItem mnuItmDefault;
        private PresetComboMenuItem mnuItmPrevious;
        private PresetComboMenuItem mnuItmLoadSettings;
        private PresetComboMenuItem mnuItmSaveSettings;
        private PresetComboMenuItem mnuItmDeleteSettings;
        private PresetComboMenuItem mnuItmExportSettings;
        private PresetComboMenuItem mnuSep1;
        private PresetComboMenuItem mnuSep2;
        private PresetComboMenuItem mnuSep4;
        private PresetComboMenuItem mnuSep5;
        private MenuStrip cbxPreset;
        
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
        protected int sepIdx;
        /// <summary>
        /// Undo/redo history for the current method; CreateSettings replaces it whenever the method
        /// or blending type changes.
        /// </summary>
        protected XmpSettingsList settingsList;
        private XmpSettings initialSetting;
		protected string sepLabel;
        private OpenFileDialog openXmpDialog;
        private OpenFileDialog deleteXmpDialog;
        private PresetComboMenuItem mnuItmCustom;

        Win32.Dialogs.SavePresetDialog saveXmpDialog;

		/// <summary>
		/// Numeric method id compared with XmpSettings.MethodNumber and with file methods; the
		/// constructor stores the same value here and in ebType, and BlendingType keeps the two
		/// equal.
		/// </summary>
		private int method;
		private int ebType;
		/// <summary>
		/// Set once SetBuiltinMenu has inserted the built-in entries, so SetMenu never inserts them
		/// a second time.
		/// </summary>
		private bool builtinSet;
		/// <summary>
		/// Position of the checked entry among the non-separator dropdown entries, or -1 when
		/// SetComboFromMenu finds none checked.
		/// </summary>
		private int selectedIndex;

		/// <summary>
		/// Does nothing before the dropdown has been filled; otherwise marshals to the UI thread
		/// and acts like a click on the Default entry.
		/// </summary>
		public void SetDefault()
		{
			if (mnuMain.DropDownItems.Count == 0)
			{
				return;
			}
			if (this.InvokeRequired)
			{
				this.Invoke(new MethodInvoker(SetDefault));
				return;
			}
			MenuItemDefaultSettingsClick(mnuItmDefault, null);
		}

		/// <summary>
		/// Only top-level dropdown entries are searched, so a checked entry inside a folder submenu
		/// yields null.
		/// </summary>
		public string SelectedItemText
		{
			get
			{
				foreach (ToolStripItem item in mnuMain.DropDownItems)
				{
					if (item is ToolStripMenuItem && ((ToolStripMenuItem)item).Checked)
					{
						return item.Text;
					}
				}
				return null;
			}
		}

		public bool AllowSave
		{
			get
			{
				return allowSave;
			}
			set
			{
				allowSave = value;
				mnuItmSaveSettings.Visible = value;
			}
		}

		public bool AllowDelete
		{
			get
			{
				return allowDelete;
			}
			set
			{
				// mnuSep5 is hidden together with the Delete entry so no separator is left
				// standing next to the hidden item.
				allowDelete = value;
				mnuItmDeleteSettings.Visible = value;
				mnuSep5.Visible = value;
			}
		}

		/// <summary>
		/// DesignMode is not yet set while the constructor runs, so LicenseManager.UsageMode is
		/// checked too; the constructor relies on this to decide whether to rethrow its failures.
		/// </summary>
		protected bool InDesignMode
		{
			get
			{
				if (this.DesignMode)
				{
					return true;
				}
				return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
			}
		}

        /// <summary>
        /// Private backing events sit behind public add/remove accessors; each Fire method raises
        /// one and does nothing when no handler is attached.
        /// </summary>
        private event QuarevelEvents.SettingsChangedHandler SettingsChangedEvent;
		public event QuarevelEvents.SettingsChangedHandler SettingsChanged
		{
			add
			{
				SettingsChangedEvent += value;
			}

			remove
			{
				SettingsChangedEvent -= value;
			}
		}

		/// <summary>
		/// manual goes straight to subscribers; the parameterless overload, used by menu clicks and
		/// undo/redo, passes true.
		/// </summary>
		protected void FireSettingsChangedEvent(bool manual)
		{
			
			if ( SettingsChangedEvent != null )
			{
				SettingsChangedEvent(manual );
			}
		}

		protected void FireSettingsChangedEvent()
		{
			FireSettingsChangedEvent(true);
		}

		private event QuarevelEvents.SettingsSavedHandler SettingsSavedEvent;
		public event QuarevelEvents.SettingsSavedHandler SettingsSaved
		{
			add
			{
				SettingsSavedEvent += value;
			}

			remove
			{
				SettingsSavedEvent -= value;
			}
		}

		private event EventHandler SettingsSavingEvent;
		public event EventHandler SettingsSaving
		{
			add
			{
				SettingsSavingEvent += value;
			}

			remove
			{
				SettingsSavingEvent -= value;
			}
		}

		private event EventHandler SettingsSavingCancelledEvent;
		public event EventHandler SettingsSavingCancelled
		{
			add
			{
				SettingsSavingCancelledEvent += value;
			}

			remove
			{
				SettingsSavingCancelledEvent -= value;
			}
		}

		protected void FireSettingsSavedEvent(string fileName)
		{
			
			if ( SettingsSavedEvent != null )
			{
				SettingsSavedEvent(fileName);
			}
		}

		protected void FireSettingsSavingEvent()
		{
			
			if ( SettingsSavingEvent != null )
			{
				SettingsSavingEvent(this, new EventArgs() );
			}
		}

		protected void FireSettingsSavingCancelledEvent()
		{
			
			if ( SettingsSavingCancelledEvent != null )
			{
				SettingsSavingCancelledEvent(this, new EventArgs() );
			}
		}


		/// <summary>
		/// One-shot read: after LoadXmpSettings sets aside a preset of another method, the next
		/// read returns it and clears the flag. Every later read, including internal ones such as
		/// those in GetPresetsFiles, returns the history's current setting.
		/// </summary>
		public XmpSettings CurrentSetting
		{
			get
			{
				if (differentMethod)
				{
					differentMethod = false;
					return this.selectedSettings;
				}
				return settingsList.CurrentSetting;
			}
		}

		public XmpSettingsList SettingsHistory
		{
			get
			{
				return settingsList;
			}
		}

		/// <summary>
		/// A null settings argument is replaced by the method's defaults; the new list, with its
		/// change handler, replaces any earlier list and its undo history.
		/// </summary>
		private void CreateSettings(int method, XmpSettings settings)
		{
			if (settings == null)
			{
				settings = XmpSettings.GetXmpSettings(method);
				settings.SetDefault();
			}

			settingsList = new XmpSettingsList(settings);
			settingsList.SettingsChanged += new QuarevelEvents.SettingsChangedHandler( SettingsSettingsChanged);
		}

		/// <summary>
		/// Assigning a different method rebuilds settingsList from defaults; assigning the same
		/// value keeps the history.
		/// </summary>
		public EToneMappingMethod Method
		{
			get
			{
				return (EToneMappingMethod) method;
			}
			set
			{
				int tmpMethod = (int) value;
			
				if ( tmpMethod != method)
				{
					method = tmpMethod;
					CreateSettings(method, null);
				}
			}
		}

		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
		public EBlendingType BlendingType
		{
			get
			{
				return (EBlendingType) ebType;
			}
			set
			{
				int tmpMethod = (int) value;
			
				if ( tmpMethod != ebType)
				{
					ebType = tmpMethod;
					CreateSettings(ebType, null);
				}

				// Unlike Method, this copies the type into method even when it is unchanged, so
				// method checks and file filtering then use the blending type.
				method = ebType;
			}
		}


		private bool allowSave = true;
		private bool allowDelete = true;

		/// <summary>
		/// Read by InitializeComponent and SetBuiltinMenu, so it takes full effect only when set
		/// before they run, as the constructor does.
		/// </summary>
		public bool ShowAllPresets { get; set; }
		public bool AllowExposureFusion { get; set; }


        public PresetControl( int method, XmpSettings settings, bool showAll, bool allowEF )
        {
            try
            {
                // Both flags are set before InitializeComponent, because it reads ShowAllPresets
                // to decide whether the Default entry joins the model strip.
                this.ShowAllPresets = showAll;
                this.AllowExposureFusion = allowEF;
                this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			    this.method = method;
			    this.ebType = method;
                this.method = method;

                // This call is required by the Windows.Forms Designer.
                InitializeComponent();

                KMenuStripRenderer kmsr;

                // Only these four methods relabel the Default entry; any other method keeps the
                // resource text.
                switch (method)
                {
                    case (int)EToneMappingMethod.ToneCompressor:
                        mnuItmDefault.Text = LocalText.TextPresetThumbnailsCompressorDefault;
                        break;
                    case (int)EToneMappingMethod.ContrastOptimizer:
                        mnuItmDefault.Text = LocalText.TextPresetThumbnailsContrastOptimizerDefault;
                        break;
                    case (int)EBlendingType.Fusion:
                        mnuItmDefault.Text = LocalText.TextPresetThumbnailsFusionDefault;
                        break;
                    case (int)EBlendingType.FusionRealistic:
                        mnuItmDefault.Text = LocalText.TextPresetThumbnailsRealisticDefault;
                        break;
                }

                this.BackColor = Color.Transparent;

                // The label is hidden and the strip moved up into its place, so the control
                // shrinks by the label's height.
                lblPreset.Visible = false;

                cbxPreset.Location = new System.Drawing.Point(cbxPreset.Left, lblPreset.Top);
                this.Size = new Size(this.Width, this.Height - lblPreset.Height);
				
                openXmpDialog.InitialDirectory = RegistryAccess.LastOpenDirectoryForPresets;
				deleteXmpDialog.InitialDirectory = RegistryAccess.XmpSettingsPath;


				// Only the built-ins are added here; user presets and the dropdown itself are
				// filled by SetMenu when the control loads.
				cbxPreset.Items.Clear();
				mnuMain.DropDownItems.Clear();
                initialSetting = settings;
				CreateSettings(method, settings);
                SetBuiltinMenu();

                cbxPreset.AutoSize = false;

                // embed main menu into combobox
                cbxPreset.Items.Add(mnuMain);
                // The custom renderer is told which strip is the main menu; cbxPreset holds only
                // mnuMain.
                kmsr = new KMenuStripRenderer();
                kmsr.MainMenuStrip = cbxPreset;
                cbxPreset.Renderer = kmsr;
                this.SizeChanged += new EventHandler(PresetControlSizeChanged);

                this.mnuMain.MouseMove += new MouseEventHandler(PresetComboBoxMouseMove);
            }
            catch (Exception e)
            {
                // Failures are wrapped and rethrown at run time but swallowed at design time.
                if (!this.InDesignMode)
                {
                    throw new Exception("Designer mode not set: " + e);
                }
            }
        }

        void PresetComboBoxMouseMove(object sender, MouseEventArgs e)
        {
            // Moves focus to the strip's parent when the pointer crosses the main item and neither
            // has focus.
            if (!this.cbxPreset.Parent.Focused && !this.cbxPreset.Focused)
            {
                this.cbxPreset.Parent.Focus();
            }
        }

        void PresetControlSizeChanged(object sender, EventArgs e)
        {
            // Converts the control's width to unscaled units: a 300-pixel control at a DpiRatioX
            // of 1.5 gives mnuMain and the strip a width of 200.
            this.mnuMain.Width = (int)(this.Width / GraphicsUtils.DpiRatioX);
            this.cbxPreset.Width = this.mnuMain.Width;
        }

		public PresetControl(int method, XmpSettings settings) : this(method, settings, false, false)
        {
		}

		public PresetControl(EToneMappingMethod method, ToneMappingSettings settings) : this((int) method, settings)
        {
		}


		public PresetControl(ToneMappingSettings settings) : this( settings.Method, settings)
        {
		}

		public PresetControl(EToneMappingMethod method) : this(method, null)
        {
		}

        /// <summary>
        /// The chain ends in the main constructor with DetailsEnhancer, no given settings, and both
        /// ShowAllPresets and AllowExposureFusion false.
        /// </summary>
        public PresetControl() : this(EToneMappingMethod.DetailsEnhancer)
        {
        }

		/// <summary>
		/// The copy joins the history only when its method matches. The menu then points at the
		/// matching preset or at Custom, and a setting of another method always lands on Custom
		/// because CheckMenuForSetting rejects it at once.
		/// </summary>
		public void AddSettingsToList(XmpSettings setting)
		{
			if (method == setting.MethodNumber)
			{
				settingsList.Add(setting.GetCopy());
			}

			if (!CheckMenuForSetting(setting))
			{
				CheckOnly(mnuItmCustom);
			}

		}

		private bool HasBuiltinPresets
		{
			get
			{
                // True when the current setting is tone mapping, or blending with BlendingType
                // Fusion; false before settingsList exists.
                return ((settingsList != null) && ((settingsList.CurrentSetting is ToneMappingSettings) || (settingsList.CurrentSetting is BlendingSettings && this.BlendingType == EBlendingType.Fusion)));
			}
		}

		/// <summary>
		/// Inserts the built-in entries once, from parallel lists of file names and display names
		/// that must stay in the same order. Display names come from colon-separated localized
		/// strings, so "A:B" gives two names matched by position to the first two files.
		/// </summary>
		private void SetBuiltinMenu()
		{
			if (this.HasBuiltinPresets  || this.ShowAllPresets)
			{
                List<string> bipPresetFiles = null;
                List<string> bipPresetNames = null;

				// The combined list starts from the DetailsEnhancer short list and inserts entries
				// from the other methods at fixed positions, each index counted after the earlier
				// inserts. Entries starting with * name a method rather than a file, and
				// GetXmpFileName passes them through unchanged.
				if (ShowAllPresets)
				{
                    bipPresetFiles = new List<string>(ToneMappingSettings.BuiltinPresetFilesDetailsEnhancerShortList);
                    bipPresetNames = new List<string>(LocalText.TextBuiltinPresetNamesDetailsEnhancer.Split(":".ToCharArray()));

                    bipPresetFiles.Insert(3, ToneMappingSettings.BuiltinPresetFilesToneCompressor[0]);
                    bipPresetNames.Insert(3, LocalText.TextBuiltinPresetNamesToneCompressor.Split(":".ToCharArray())[0]);

                    bipPresetFiles.Insert(2, ToneMappingSettings.BuiltinPresetFilesContrastOptimizerShortList[1]);
                    bipPresetNames.Insert(2, LocalText.TextBuiltinPresetNamesContrastOptimizer.Split(":".ToCharArray())[1]);

                    bipPresetFiles.Insert(8, ToneMappingSettings.BuiltinPresetFilesContrastOptimizerShortList[0]);
                    bipPresetNames.Insert(8, LocalText.TextBuiltinPresetNamesContrastOptimizer.Split(":".ToCharArray())[0]);


                    if (AllowExposureFusion)
                    {
                        bipPresetFiles.Insert(4, string.Format("*{0}", EBlendingType.FusionRealistic));
                        bipPresetNames.Insert(4, LocalText.TextPresetThumbnailsRealisticDefault);
                    }

                    // With exposure fusion the first file becomes the Fusion marker while its
                    // display name stays; without it the first pair is dropped.
                    if (AllowExposureFusion)
                    {
                        bipPresetFiles[0] = string.Format("*{0}", EBlendingType.Fusion);
                    }
                    else
                    {
                        bipPresetFiles.RemoveAt(0);
                        bipPresetNames.RemoveAt(0);
                    }

					// Inserting at 0 in this order leaves the DetailsEnhancer, ContrastOptimizer
					// and ToneCompressor defaults as the first three entries.
					bipPresetFiles.Insert(0, string.Format("*{0}", EToneMappingMethod.ToneCompressor));
					bipPresetNames.Insert(0, LocalText.TextPresetThumbnailsCompressorDefault);

                    bipPresetFiles.Insert(0, string.Format("*{0}", EToneMappingMethod.ContrastOptimizer));
                    bipPresetNames.Insert(0, LocalText.TextPresetThumbnailsContrastOptimizerDefault);

					bipPresetFiles.Insert(0, string.Format("*{0}", EToneMappingMethod.DetailsEnhancer));
                    bipPresetNames.Insert(0, LocalText.TextPresetThumbnailsEnhancerDefault);
				}
				else
				{
					// Picks the adjust list for blending settings, otherwise the list for the
					// current tone-mapping method, falling back to the DetailsEnhancer short list.
					bipPresetFiles = new List<string>( settingsList.CurrentSetting is BlendingSettings ? 
						BlendingSettings.BuiltinPresetFilesAdjust :
						(this.Method == EToneMappingMethod.ToneCompressor ? 
                        ToneMappingSettings.BuiltinPresetFilesToneCompressor :
                        (this.Method == EToneMappingMethod.ContrastOptimizer ?
                        ToneMappingSettings.BuiltinPresetFilesContrastOptimizer :
                        ToneMappingSettings.BuiltinPresetFilesDetailsEnhancerShortList)));
				
					bipPresetNames = new List<string>( (settingsList.CurrentSetting is BlendingSettings ? 
						LocalText.TextBuiltinPresetNamesAdjust :
						(this.Method == EToneMappingMethod.ToneCompressor ? 
                        LocalText.TextBuiltinPresetNamesToneCompressor :
                        (this.Method == EToneMappingMethod.ContrastOptimizer ?
                        LocalText.TextBuiltinPresetNamesContrastOptimizer :
						LocalText.TextBuiltinPresetNamesDetailsEnhancer))).Split(":".ToCharArray()));

					// For DetailsEnhancer tone mapping the first pair is removed.
					if (	(settingsList.CurrentSetting is  ToneMappingSettings && this.Method == EToneMappingMethod.DetailsEnhancer) ||
                            (this.ShowAllPresets))
					{
                        bipPresetFiles.RemoveAt(0);
                        bipPresetNames.RemoveAt(0);
					}
				}

				int numBuiltin = bipPresetNames.Count;

				PresetComboMenuItem mnuSepStart = new PresetComboMenuItem("-");
				// A new separator goes just before mnuSep1 when all presets are shown, otherwise
				// just before the Default entry.
				mnuPreset.Items.Insert(GetItemIndex(this.ShowAllPresets ? mnuSep1 : mnuItmDefault), mnuSepStart);

                PresetComboMenuItem itemToInsertAfter = this.ShowAllPresets ? mnuSepStart : mnuItmDefault;

				// Walking the lists backwards and inserting each entry right after the same anchor
				// keeps list order: for A, B, C the strip ends anchor, A, B, C.
				for(int i = 0; i < numBuiltin; i++)
				{
					string fileName = bipPresetFiles[numBuiltin-1-i];
					// File names are cut at their first dot, so "x.y.xmp" becomes "x"; * markers
					// are kept whole.
					if (!fileName.StartsWith("*"))
					{
						fileName = fileName.Substring(0, fileName.IndexOf("."));
					}

					PresetComboMenuItem presetItem = new PresetComboMenuItem( bipPresetNames[numBuiltin-1-i], true, fileName);

					// Only entries without a submenu get the click handler that loads a preset.
					if (presetItem.DropDownItems.Count == 0)
					{
						presetItem.Click += new System.EventHandler(PresetSettingClick);
					}
					mnuPreset.Items.Insert(GetItemIndex(itemToInsertAfter) + 1, presetItem);
				}

				builtinSet = true;
			}
		}

		/// <summary>
		/// Builds entries for preset files in searchPath that fit the current method, plus, at
		/// level 0 only, one submenu per subfolder holding matching files; deeper folders are not
		/// searched. Returns null when the folder is missing or access is denied, and an empty
		/// array when nothing matches.
		/// </summary>
		protected PresetComboMenuItem[] GetPresetsFiles(string searchPath, int level)
		{

			ArrayList tmpStack = new ArrayList();
			DirectoryInfo dirInfo = new DirectoryInfo(searchPath);
			if (dirInfo.Exists)
			{
				try
				{
                    FileSystemInfo[] files = dirInfo.GetFileSystemInfos(QuarevelConstants.XmpSearchFilter);
					if (files.Length>0)
					{
                        for (int k = 0; k < files.Length; k++)
						{
                            FileSystemInfo file = files[k];
                            // Skips any entry whose path past searchPath has a backslash after its
                            // first character, keeping only files directly in the folder.
                            if (file.FullName.Substring(searchPath.Length).IndexOf("\\") > 0)
                            {
                                continue;
                            }

				            int fileMethod=0;
				            string fileName = file.FullName;
				            
                            fileMethod = this.CurrentSetting.DetermineFileMethod(fileName);

                            // File methods at or above the Fusion value count as exposure fusion.
                            bool isEF = fileMethod >= (int)EBlendingType.Fusion;

                            // The method clause admits its own method, or, with ShowAllPresets,
                            // any non-fusion file and fusion files when allowed; the ebType clause
                            // admits its own type, or any file when both ShowAllPresets and
                            // AllowExposureFusion are on.
                            if ( ( method > 0 && (method == fileMethod || (this.ShowAllPresets && (!isEF || this.AllowExposureFusion))) ) ||
                                 ( ebType > 0 && (ebType == fileMethod || (this.ShowAllPresets && this.AllowExposureFusion))) )
							{
								// Insert at 0 reverses scan order; the entry text is the file name
								// without its last extension.
								tmpStack.Insert(0, new PresetComboMenuItem(file.Name.Substring(0, file.Name.LastIndexOf("."))));
							}
						}
					}

                    foreach (DirectoryInfo dir in dirInfo.GetDirectories())
                    {
                        PresetComboMenuItem dirItem = new PresetComboMenuItem(dir.Name);

                        if (level == 0)
                        {
                            PresetComboMenuItem[] subMenuFilesItems = GetPresetsFiles(string.Format("{0}\\{1}", searchPath, dir.Name), level + 1);

                            if (subMenuFilesItems != null && subMenuFilesItems.Length > 0)
                            {
                                foreach (PresetComboMenuItem item in subMenuFilesItems)
                                {
                                    PresetComboMenuItem subItem = (PresetComboMenuItem)item;

                                    subItem.Category = dir.Name;
									if (subItem.DropDownItems.Count == 0)
									{
										subItem.Click += new System.EventHandler(PresetSettingClick);
									}
                                    dirItem.DropDownItems.Insert(0, subItem);
                                }
                            }
                        }

                        // Folders without matching files are left out.
                        if (dirItem.DropDownItems.Count > 0)
                        {
                            tmpStack.Insert(0, dirItem);
                        }
                    }
				}
				catch (UnauthorizedAccessException)
				{
					return null;
				}
			}
			else
			{
				return null;
			}
			return (PresetComboMenuItem[])tmpStack.ToArray(typeof(PresetComboMenuItem));
		}


		/// <summary>
		/// Rebuilds mnuMain's dropdown from clones of the model entries, checking the clone whose
		/// text equals mnuMain's current label. Entries titled "-" become real separators only when
		/// Visible reports true, and they are not counted in selectedIndex.
		/// </summary>
		private void SetComboFromMenu()
		{
			cbxPreset.Items.Clear();
            mnuMain.DropDownItems.Clear();
			selectedIndex = -1;
            int idx = 0;
            PresetComboMenuItem mainItem;
            bool en;

            foreach (ToolStripMenuItem menuItem in mnuPreset.Items)
			{
                if ( menuItem.Text != "-" )
				{
                    mainItem = ((PresetComboMenuItem)menuItem).Clone();
                    mainItem.Checked = mainItem.Text == this.mnuMain.Text;
                    mnuMain.DropDownItems.Add(mainItem);
                    if (mainItem.Checked)
					{
						// The clone's Enabled is briefly cleared and then set to the source
						// entry's Enabled value.
						en = menuItem.Enabled;
                        mainItem.Enabled = false;
						selectedIndex = idx;
                        mainItem.Enabled = en;
					}
					idx++;
				}
				else
				{
                    if (menuItem.Visible)
					{
                        mnuMain.DropDownItems.Add(new ToolStripSeparator());
					}
				}
			}
		
			// mnuMain is re-added because the strip's items were cleared above.
			cbxPreset.Items.Add(mnuMain);

		}

		/// <summary>
		/// Reference search in the model strip; returns -1 when the item is absent.
		/// </summary>
		private int GetItemIndex(ToolStripMenuItem menuItem)
		{
			for(int i=0; i < mnuPreset.Items.Count; i++)
			{
				if ( mnuPreset.Items[i] == menuItem)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Replaces the user entries after mnuSep1 with a fresh scan of the preset folder, then
		/// rebuilds the dropdown. When the scan finds nothing or fails, the old user entries stay
		/// where they are and mnuSep1 is hidden.
		/// </summary>
		public void SetMenu()
		{
			if (!builtinSet)
			{
				SetBuiltinMenu();
			}

			string defaultPath = RegistryAccess.XmpSettingsPath;
			PresetComboMenuItem[] tmpItems = GetPresetsFiles(defaultPath, 0);

			if (( tmpItems != null ) && (tmpItems.Length>0))
			{
				// Sorted descending because each entry is then inserted right after mnuSep1, which
				// reverses the order: C, B, A inserted in turn ends as A, B, C.
				Array.Sort( tmpItems, delegate( PresetComboMenuItem item1, PresetComboMenuItem item2 ) { return -item1.Text.CompareTo( item2.Text ); } );

				string foundCheckedMenu = null;
				// The separator gap is the old user entry count plus one: with mnuSep1 at 10 and
				// mnuSep2 at 13 the loop runs twice, each time removing the entry just after
				// mnuSep1.
				int numUserPresets = GetItemIndex(mnuSep2) - GetItemIndex(mnuSep1);
				if (numUserPresets > 1)
				{
					for(int i = 1; i < numUserPresets; i++)
					{
                        ToolStripMenuItem foundItem = (ToolStripMenuItem)mnuPreset.Items[GetItemIndex(mnuSep1) + 1];

						if (foundItem.Checked)
						{
							// The text of a checked old entry is remembered so the matching new
							// entry can be checked again.
							foundCheckedMenu = foundItem.Text;
						}
						int foundIdx = GetItemIndex(foundItem);
						if (foundIdx >= 0)
						{
							mnuPreset.Items.RemoveAt(foundIdx);
						}
					}
				}

				foreach(PresetComboMenuItem menuItem in tmpItems)
				{
					PresetComboMenuItem smi = menuItem;
					if (menuItem.FileName == foundCheckedMenu)
					{
                        CheckOnly(smi);
					}
					if (smi.DropDownItems.Count == 0)
					{
						smi.Click += new System.EventHandler(PresetSettingClick);
					}
                    if ( GetItemIndex(mnuSep1) + 1 >= mnuPreset.Items.Count )
                    {
                        mnuPreset.Items.Add(smi);
                    }
                    else
                    {
                        mnuPreset.Items.Insert(GetItemIndex(mnuSep1) + 1, smi);
                    }
				}
				mnuSep1.Visible = true;
			}
			else
			{
				mnuSep1.Visible = false;
			}

			// mnuSep2 only marks the end of the user block and is always hidden.
			mnuSep2.Visible = false;
			
			SetComboFromMenu();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// cbxPreset is disposed and nulled explicitly, in addition to the designer components.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}

                if (cbxPreset != null && !cbxPreset.IsDisposed)
                {
                    cbxPreset.Dispose();
                }
                cbxPreset = null;
			}

			base.Dispose( disposing );
		}


		#region Designer
		#region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PresetControl));
            this.lblPreset = new System.Windows.Forms.Label();
            this.mnuPreset = new System.Windows.Forms.MenuStrip();
            this.mnuMain = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuItmDefault = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuItmPrevious = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuItmCustom = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuSep1 = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuSep2 = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuItmExportSettings = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuItmLoadSettings = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuItmSaveSettings = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuItmDeleteSettings = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuSep5 = new Quarevel.Controls.PresetComboMenuItem();
            this.mnuSep4 = new Quarevel.Controls.PresetComboMenuItem();

            this.cbxPreset = new System.Windows.Forms.MenuStrip();
            this.openXmpDialog = new System.Windows.Forms.OpenFileDialog();
            this.deleteXmpDialog = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();

            this.lblPreset.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            resources.ApplyResources(this.lblPreset, "lblPreset");
            this.lblPreset.Name = "lblPreset";

            this.mnuPreset.Items.AddRange(new System.Windows.Forms.ToolStripMenuItem[] {
            this.mnuItmSaveSettings,
            this.mnuItmLoadSettings,
            this.mnuItmDeleteSettings,
            this.mnuSep5,
            this.mnuItmPrevious,
            this.mnuItmCustom});

            if ( !ShowAllPresets )
            {
                this.mnuPreset.Items.Add(this.mnuItmDefault);
            }

            this.mnuPreset.Items.AddRange(new System.Windows.Forms.ToolStripMenuItem[] {this.mnuSep1, this.mnuSep2});
            if (!ShowAllPresets)
            {
                resources.ApplyResources(this.mnuItmDefault, "mnuItmDefault");
                this.mnuItmDefault.Checked = true;
                this.mnuItmDefault.MergeAction = System.Windows.Forms.MergeAction.Insert;
            }
			this.mnuItmDefault.Click += new System.EventHandler(this.MenuItemDefaultSettingsClick);

            this.mnuMain.Checked = false;
            this.mnuMain.Text = "Main";
            this.mnuMain.Width = 150;
            this.mnuMain.Height = 22;
            this.mnuMain.AutoSize = false;
            this.mnuMain.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            resources.ApplyResources(this.mnuItmPrevious, "mnuItmPrevious");
            this.mnuItmPrevious.Click += new System.EventHandler(this.MenuItemPreviousSettingsClick);
            resources.ApplyResources(this.mnuItmCustom, "mnuItmCustom");

            resources.ApplyResources(this.mnuSep1, "mnuSep1");
            resources.ApplyResources(this.mnuSep2, "mnuSep2");

            resources.ApplyResources(this.mnuItmLoadSettings, "mnuItmLoadSettings");
            this.mnuItmLoadSettings.Click += new System.EventHandler(this.MenuItemLoadSettingsClick);
            resources.ApplyResources(this.mnuItmSaveSettings, "mnuItmSaveSettings");
            this.mnuItmSaveSettings.Click += new System.EventHandler(this.MenuItemSaveSettingsClick);
            resources.ApplyResources(this.mnuItmDeleteSettings, "mnuItmDeleteSettings");
            this.mnuItmDeleteSettings.Click += new System.EventHandler(this.MenuItemDeleteSettingsClick);

            resources.ApplyResources(this.mnuSep4, "mnuSep4");
            resources.ApplyResources(this.mnuSep5, "mnuSep5");

            resources.ApplyResources(this.mnuItmExportSettings, "mnuItmExportSettings");
            this.mnuItmExportSettings.Click += new System.EventHandler(this.MenuItemExportSettingsClick);

            this.cbxPreset.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.cbxPreset, "cbxPreset");
            this.cbxPreset.Dock = System.Windows.Forms.DockStyle.None;
            this.cbxPreset.AllowMerge = false;
            this.cbxPreset.AllowItemReorder = false;
            this.cbxPreset.AllowDrop = false;
			this.cbxPreset.Padding = new Padding(0);
            this.cbxPreset.Name = "cbxPreset";

            this.openXmpDialog.DefaultExt = "xmp";
            resources.ApplyResources(this.openXmpDialog, "openXmpDialog");
            this.deleteXmpDialog.DefaultExt = "xmp";
            resources.ApplyResources(this.deleteXmpDialog, "deleteXmpDialog");
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            this.Controls.Add(this.cbxPreset);
            this.Controls.Add(this.lblPreset);
            this.Name = "PresetControl";
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
		}
        #endregion

		#endregion
		/// <summary>
		/// Rebuilds the menu from disk on every click.
		/// </summary>
		private void MenuButtonClick(object sender, EventArgs e)
		{
			SetMenu();
		}


		public bool CanUndo
		{
			get
			{
				return settingsList.CanUndo;
			}
		}

		public bool CanRedo
		{
			get
			{
				return settingsList.CanRedo;
			}
		}

		/// <summary>
		/// Undo and Redo step through the history only when possible, then notify subscribers with
		/// manual set to true.
		/// </summary>
		public void Undo()
		{
			if ( CanUndo )
			{
				settingsList.Undo();
				this.FireSettingsChangedEvent();
			}
		}

		public void Redo()
		{
			if ( CanRedo )
			{
				settingsList.Redo();
				this.FireSettingsChangedEvent();
			}
		}
		public void RemoveRedoHistory()
		{
			settingsList.RemoveRedoHistory();
		}

		/// <summary>
		/// Set together with selectedSettings when a loaded preset has a different method from this
		/// control; CurrentSetting reads and clears it.
		/// </summary>
		private bool differentMethod;
		private XmpSettings selectedSettings;


		/// <summary>
		/// Returns false after showing a message when the file cannot be read as settings, or when
		/// it is a fusion preset while fusion is off. A preset of this control's method joins the
		/// undo history; one of another method is set aside for the next CurrentSetting read and
		/// leaves the history and the selection unchanged.
		/// </summary>
		private bool LoadXmpSettings(string xmpFileName)
		{
			try
			{
				XmpSettings tmpSettings = XmpSettings.GetSettingsForFile(xmpFileName);

				if ( tmpSettings.MethodNumber >= (int) EBlendingType.Fusion && !this.AllowExposureFusion)
				{
					MessageBox.Show(LocalText.TextMsgErrorFusionPreset);
					return false;
				}
				
                if (  tmpSettings.MethodNumber == method )
				{
					settingsList.AddSettings(tmpSettings);
				}
                else 
                {
                   differentMethod = true;
                   selectedSettings = tmpSettings;
                }

				this.CheckMenuForSetting( tmpSettings);
			}
			catch(XmpSettingsException xmpException)
			{
				MessageBox.Show(xmpException.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes the history's current setting, not a preset set aside for another method; any
		/// failure is only reported in a message box.
		/// </summary>
		private void SaveXmpSettings(string xmpFileName)
		{
			try
			{
				settingsList.CurrentSetting.SaveXmpParams( xmpFileName);
			}
			catch(Exception e)
			{
				MessageBox.Show(string.Format("The following error occured while saving settings file:\n{0}", e.Message));
			}
		}
		private void SetToolTips()
		{
			ToolTip tooltip = new ToolTip();
		}

		/// <summary>
		/// At run time the menu is filled on load. When no entry matches the current setting,
		/// Previous is chosen if the setting has sticky values marked as default and the registry
		/// asks for previous settings; otherwise Default is chosen.
		/// </summary>
		protected override  void OnLoad(EventArgs e)
		{
			base.OnLoad (e);
			
            if (!this.InDesignMode)
            {
				SetMenu();
				if (! CheckMenuForSetting(CurrentSetting))
				{
					CheckOnly(CurrentSetting.HasSticky && CurrentSetting.DefaultSticky && RegistryAccess.UsePreviousSettings ? mnuItmPrevious : mnuItmDefault);
				}

                mnuItmDefault.Visible = !this.ShowAllPresets;

				SetToolTips();
			}
		}
		private void PresetDropDown(object sender, EventArgs e)
		{
			SetMenu();	
		}

		/// <summary>
		/// Keeps the selection in step whenever the history's current setting changes.
		/// </summary>
		private void SettingsSettingsChanged(bool manual)
		{
			CheckMenuForSetting(CurrentSetting);
		}
		private void PresetClick(object sender, EventArgs e)
		{
			
		}
		/// <summary>
		/// Returns the text of every dropdown entry, separators included, in dropdown order.
		/// </summary>
		private string[] GetPresetMenuFileNames()
		{
			int sep2 = GetItemIndex(mnuSep2);
			int sep1 = GetItemIndex(mnuSep1);
			ArrayList tmpStack = null;
			tmpStack = new ArrayList();
            foreach(ToolStripItem menuItem in mnuMain.DropDownItems)
			{
				tmpStack.Add(menuItem.Text);
			}
			return (string[]) tmpStack.ToArray(typeof(string));
		}

		/// <summary>
		/// Acts only on files under the user preset folder: strips that folder prefix and
		/// everything from the first dot, then checks the top-level entry with that text, or Custom
		/// when there is none. Files elsewhere leave the selection unchanged.
		/// </summary>
		private void CheckFileMenuItem( string fileName )
		{
			if (fileName.StartsWith(RegistryAccess.XmpSettingsPath))
			{
				bool found = false;
				fileName = fileName.Substring(RegistryAccess.XmpSettingsPath.Length);
				fileName = fileName.Substring(0, fileName.IndexOf("."));
				
                foreach (ToolStripItem item in mnuMain.DropDownItems)
				{
                    if (item.Text == fileName && item is ToolStripMenuItem)
                    {
                        CheckOnly((ToolStripMenuItem)item);
                        found = true;
                        break;
                    }
				}
                if (!found)
                {
                    CheckOnly(mnuItmCustom);
                }
			}
		}

		/// <summary>
		/// The last-used folder is stored only after a successful load.
		/// </summary>
		private void MenuItemLoadSettingsClick(object sender, EventArgs e)
		{
			openXmpDialog.InitialDirectory = RegistryAccess.LastOpenDirectoryForPresets;
			openXmpDialog.FileName = "";
		
			if (openXmpDialog.ShowDialog() == DialogResult.OK)
			{
				string tmpFileName = openXmpDialog.FileName;
				if ( LoadXmpSettings(tmpFileName))
				{
					RegistryAccess.LastOpenDirectoryForPresets = FileUtils.GetFilePath(tmpFileName);
                    CheckFileMenuItem(tmpFileName);
					FireSettingsChangedEvent();
				}
				
			}
		}

        /// <summary>
        /// Each read disposes the previous dialog and builds a new one aimed at the preset folder,
        /// so callers read it once and then use the saveXmpDialog field.
        /// </summary>
        private Win32.Dialogs.SavePresetDialog SaveXmpDialog
        {
            get
            {
                if (saveXmpDialog != null)
                {
					saveXmpDialog.Dispose();
                    saveXmpDialog = null;
                }
                if (saveXmpDialog == null)
                {
                    MiscUtils.GetImagesFiterString();

                    // The filter is in Win32 form, with descriptions and patterns separated by NUL
                    // characters.
                    saveXmpDialog = new Win32.Dialogs.SavePresetDialog("xmp", "", "XMP files (*.xmp)\0*.xmp\0All files (*.*)\0*.*\0");
                }
                saveXmpDialog.InitialPath = RegistryAccess.XmpSettingsPath;
                return saveXmpDialog;
            }
        }

		private void MenuItemSaveSettingsClick(object sender, EventArgs e)
		{
            MiscUtils.TraceMsg("In Save settings");
            MiscUtils.TraceMsg("In Save settings", this.CurrentSetting.GetDebugDump());
            
            // Subscribers get SettingsSaving before the dialog opens, then either SettingsSaved
            // with the file name or SettingsSavingCancelled.
            FireSettingsSavingEvent();

			if(SaveXmpDialog.Show(this)) 
			{
                // Uses the field, not the property, since reading SaveXmpDialog again would
                // replace the dialog that holds the chosen name.
                string fileName = saveXmpDialog.FileNames[0];
                MiscUtils.TraceMsg("Settings file choosen is {0}, proceeding with saving...", fileName);
                SaveXmpSettings(fileName);
				MiscUtils.TraceMsg("Done SaveXmpSettings, dump is:\n{0}", this.CurrentSetting.GetDebugDump());
                // The path is removed from the XmpSettings cache before SetMenu rescans and
                // CheckFileMenuItem selects the saved entry.
                XmpSettings.RemoveFromCache(fileName);
                SetMenu();
                CheckFileMenuItem(fileName);
				FireSettingsSavedEvent(fileName);
			}
			else
			{
				MiscUtils.TraceMsg("Save settings dialog aborted");
				FireSettingsSavingCancelledEvent();
			}
		}

		private void MenuItemDeleteSettingsClick(object sender, EventArgs e)
		{
            MiscUtils.TraceMsg("In Delete settings");

            if (!Directory.Exists(RegistryAccess.XmpSettingsPath))
            {
                MessageBox.Show(LocalText.TextMsgErrDeletePresetFolderDoesntExist);
                return;
            }

			deleteXmpDialog.InitialDirectory = RegistryAccess.XmpSettingsPath;
			deleteXmpDialog.FileName = null;
		
			if (deleteXmpDialog.ShowDialog() == DialogResult.OK)
			{
				string fileName = deleteXmpDialog.FileName;
				DialogResult result = MessageBox.Show(string.Format(LocalText.TextMsgDeletePreset, fileName.Substring(fileName.LastIndexOf("\\") + 1)), "", MessageBoxButtons.YesNo);
				if(result == DialogResult.Yes)
				{
					try
					{
                        // Measured before deleting: a value of 2 means the file is the only user
                        // entry. SetMenu leaves old entries in place when its scan comes back
                        // empty, so that last entry, just before mnuSep2, is removed here.
                        int numUserPresets = GetItemIndex(mnuSep2) - GetItemIndex(mnuSep1);
                        FileInfo tmpFile = new FileInfo(fileName);
                        if (tmpFile.IsReadOnly)
                        {
                            File.SetAttributes(fileName, FileAttributes.Normal);
                        }
						File.Delete(fileName);

                        if (numUserPresets == 2)
                        {
                            mnuPreset.Items.Remove(mnuPreset.Items[GetItemIndex(mnuSep2) - 1]);
                        }

						SetMenu();
						// Takes the bare name after the last backslash and drops the extension,
						// its dot and the backslash offset: for D:\x\Soft.xmp with a three-letter
						// extension, 13 - 4 - 3 - 2 gives length 4, "Soft".
						string itemName = fileName.Substring(fileName.LastIndexOf("\\") + 1, fileName.Length - fileName.LastIndexOf("\\") - QuarevelConstants.XmpExtensions[0].Length - 2);
						// If the deleted preset was the displayed one, the selection moves to
						// Custom.
						if ( itemName == mnuMain.Text)
						{
                            CheckOnly(mnuItmCustom);
                        }
					}
					catch(Exception)
					{
						MessageBox.Show(string.Format(LocalText.TextMsgErrDeletePreset, fileName.Substring(fileName.LastIndexOf("\\") + 1)));
					}
				}
			}

		}

		/// <summary>
		/// Resets the history to defaults; with ShowAllPresets the Default entry is hidden, so no
		/// entry is checked here.
		/// </summary>
		private void MenuItemDefaultSettingsClick(object sender, EventArgs e)
		{
			try
			{
				settingsList.SetDefault();

                if (!this.ShowAllPresets)
                {
                    this.CheckOnly(sender as ToolStripMenuItem);
                }

				FireSettingsChangedEvent();

			}
			catch(XmpSettingsException xmpException)
			{
				MessageBox.Show(xmpException.Message);
			}
		}
		private void MenuItemPreviousSettingsClick(object sender, EventArgs e)
		{
			try
			{
				settingsList.SetSticky();
                // Picks the entry by fixed position 4, so Previous must stay the fifth dropdown
                // entry.
                CheckOnly((ToolStripMenuItem)mnuMain.DropDownItems[4]);
				FireSettingsChangedEvent();
			}
			catch(XmpSettingsException xmpException)
			{
				MessageBox.Show(xmpException.Message);
			}
		}
		private void MenuItemExportSettingsClick(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// Clears checks on top-level entries and one level of submenu entries.
		/// </summary>
		private void UnCheckAllMenuItems()
		{
            foreach(ToolStripItem item in mnuMain.DropDownItems)
			{
                if (item is ToolStripMenuItem)
                {
                    ToolStripMenuItem menu = (ToolStripMenuItem)item;

                    menu.Checked = false;
                    if (menu.DropDownItems.Count > 0)
                    {
                        foreach (ToolStripItem subMenu in menu.DropDownItems)
                        {
                            if (subMenu is ToolStripMenuItem)
                            {
                                ((ToolStripMenuItem)subMenu).Checked = false;
                            }
                        }
                    }
                }
			}
		}
        /// <summary>
        /// Matches FileName among top-level entries only; when nothing matches, every entry stays
        /// unchecked.
        /// </summary>
        public void CheckMenuItemForXmpFileName(string xmpFileName2Match)
        {
            this.UnCheckAllMenuItems();
            foreach (ToolStripItem item in mnuMain.DropDownItems)
            {
                PresetComboMenuItem menu = item as PresetComboMenuItem;
                if (menu != null)
                {
                    if (menu.FileName == xmpFileName2Match)
                    {
                        CheckOnly(menu);
                        break;
                    }
                }
            }
        }
		/// <summary>
		/// Entries with a submenu are ignored. For a leaf, the label takes its text and it becomes
		/// the only checked entry; only dropdown entries are unchecked, and SetComboFromMenu later
		/// rechecks the clone whose text matches the label.
		/// </summary>
		private void CheckOnly(ToolStripMenuItem item)
		{
            if ( item.DropDownItems.Count == 0 )
            {
                mnuMain.Text = item.Text;
                UnCheckAllMenuItems();
                item.Checked = true;
            }
		}

        /// <summary>
        /// * markers pass through unchanged. Other names resolve under the built-in or the user
        /// folder, then the Category subfolder, with the default extension: a user entry Soft in
        /// category Portraits gives the user folder, then Portraits, then Soft with that extension.
        /// </summary>
        private static string GetXmpFileName(PresetComboMenuItem item)
        {
            if (item.FileName.StartsWith("*"))
            {
                return item.FileName;
            }

            string path = item.IsBuiltin ? RegistryAccess.BuiltinSettingsPath : RegistryAccess.XmpSettingsPath;
            if (item.Category != null && item.Category.Length > 0)
            {
                path = Path.Combine(path, item.Category);
            }
            return Path.Combine(path, string.Format("{0}.{1}", item.FileName, QuarevelConstants.XmpDefaultExtension));
        }

		/// <summary>
		/// Selects the first dropdown entry whose preset equals the setting and returns true; a
		/// setting of another method returns false without touching the selection. Default is
		/// matched against a defaulted copy, leaf entries against their file through EqualsFile,
		/// and folder entries through their children.
		/// </summary>
		public bool CheckMenuForSetting(XmpSettings setting)
		{
			if (setting.MethodNumber != method )
			{
				return false;
			}

			XmpSettings tmpSettings;

            foreach (ToolStripItem item in mnuMain.DropDownItems)
            {
                if (item is ToolStripMenuItem)
                {
                    PresetComboMenuItem pmenu = item as PresetComboMenuItem;

                    bool isDefault = pmenu.Text == mnuItmDefault.Text || item == mnuItmDefault;

                    // Entries with no FileName or a "-" FileName are skipped unless they are the
                    // Default entry, matched by text or by reference.
                    if ((pmenu == null || pmenu.FileName == null || pmenu.FileName == "-") && !isDefault)
                    {
                        continue;
                    }

                    if (isDefault)
                    {
                        // A copy is reset to defaults so the caller's setting is left unmodified.
                        tmpSettings = setting.GetCopy();
                        tmpSettings.SetDefault();
                        if (tmpSettings.Equals(setting))
                        {
                            CheckOnly((ToolStripMenuItem)item);
                            return true;
                        }
                        continue;
                    }

                    if (pmenu.DropDownItems.Count == 0)
                    {
                        tmpSettings = setting.GetCopy();
                        if (tmpSettings.EqualsFile(GetXmpFileName(pmenu)))
                        {
                            CheckOnly((ToolStripMenuItem)item);
                            return true;
                        }
                        continue;
                    }

                    foreach (PresetComboMenuItem item2 in pmenu.DropDownItems)
                    {
                        tmpSettings = setting.GetCopy();
                        if (tmpSettings.EqualsFile(GetXmpFileName(item2)))
                        {
                            this.CheckOnly(item2);
                            return true;
                        }
                    }
                }
            }
			return false;
		}

		/// <summary>
		/// Only when the file's method equals the control's method does the clicked entry become
		/// the label and the checked item, since LoadXmpSettings sets other methods aside.
		/// </summary>
		private void PresetSettingClick(object sender, EventArgs e)
		{
			PresetComboMenuItem item = (PresetComboMenuItem) sender;
			int xmpMethod = XmpSettings.DetermineXmpFileMethod(GetXmpFileName(item));
			LoadXmpSettings( GetXmpFileName(item));
			if (xmpMethod == method)
			{
				mnuMain.Text = item.Text;
				CheckOnly((PresetComboMenuItem)sender);
			}
			FireSettingsChangedEvent();
		}

		/// <summary>
		/// Returns true whenever at least one SettingsChanged handler is attached; the settings
		/// themselves are not inspected.
		/// </summary>
		public bool HasSettingsChanged()
		{
			if (SettingsChangedEvent != null)
			{
				return true;
			}
			return false;
		}

    }
}
