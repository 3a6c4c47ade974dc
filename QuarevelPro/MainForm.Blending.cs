/*
 * Runs an exposure fusion session inside the main form. OpenExposureFusion ends any earlier
 * session; for a lone RAW image it waits for the RawExposureGenerator, and ExposuresReady then
 * builds two Blenders, one on the full exposures and one on downsampled copies, before
 * BuildFusionPanel docks the side panel. Choosing a type swaps the sliders and presets. Slider,
 * preset and type changes all go through RunFusionPreview, which keeps one preview running and
 * folds later changes into a single rerun. Worker callbacks come back through BeginInvoke and
 * check that their Blender is still the current one, so results of a closed session are dropped.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Controls;
using Quarevel.Controls.Blending;

namespace QuarevelPro
{
	/// <summary>
	/// Process > Exposure Fusion: blends the opened exposures (or the four a RawExposureGenerator
	/// makes of a single RAW) with a Blender. A panel beside the image holds the blending type, its
	/// presets and its sliders; every change runs a preview Blender on downsampled exposures, shown
	/// in the image view; Process runs the Blender on the full exposures, and the result saves
	/// through File > Save As.
	/// </summary>
	public partial class MainForm
	{
		/// <summary>
		/// The combo box items are added in this order, so SelectedIndex indexes this array
		/// directly; a stored type missing from it makes IndexOf return -1, and the panel starts on
		/// index 0.
		/// </summary>
		private static readonly EBlendingType[] FusionTypes = { EBlendingType.Fusion, EBlendingType.FusionAuto, EBlendingType.Intensive, EBlendingType.Realistic, EBlendingType.EBT_COLORBLENDING_AVERAGING, EBlendingType.TwoImages };

		private FlowLayoutPanel fusionPanel;
		private ComboBox fusionType;
		private Panel fusionPresetHost;
		private Panel fusionSlidersHost;
		private Label fusionStatus;
		private PresetControl fusionPresets;
		private ProcessingSettingsControl fusionSliders;
		private BlendingSettings fusionSettings;
		private PhotoImage[] fusionImages;
		private RawExposureGenerator fusionGenerator;
		private Blender fusionSource;
		private Blender fusionPreview;
		private PhotoImage fusionShown;
		/// <summary>
		/// While a preview runs, each further change only sets fusionPreviewPending. For example,
		/// five slider moves during one run cause exactly one rerun, which uses the latest
		/// settings.
		/// </summary>
		private bool fusionPreviewRunning;
		private bool fusionPreviewPending;

		private void AddBlendingMenu()
		{
			TopMenu("&Process").DropDownItems.Add("Exposure &Fusion...", null, delegate { OpenExposureFusion(); });
		}

		/// <summary>Starts a session on the opened images; a single RAW gets its made-up exposures first.</summary>
		public void OpenExposureFusion()
		{
			CloseExposureFusion();
			// A snapshot of the list: images opened or closed later do not change the session.
			fusionImages = images.ToArray();
			if (fusionImages.Length == 1 && fusionImages[0].IsRaw)
			{
				fusionGenerator = new RawExposureGenerator(fusionImages[0]);
				fusionGenerator.StartProcess(delegate(IProcess process, EProcessDoneState state)
				{
					// BeginInvoke moves the handling onto the form's thread, where the panel and
					// fields may be touched.
					BeginInvoke((MethodInvoker)delegate { ExposuresReady(state, fusionGenerator.LastException); });
				});
				return;
			}
			ExposuresReady(EProcessDoneState.COMPLETED, null);
		}

		private void ExposuresReady(EProcessDoneState state, Exception error)
		{
			Size previewSize;
			try
			{
				// A failed generator's exception is rethrown here so the catch below reports it
				// and closes the session.
				if (state == EProcessDoneState.EXCEPTION)
					throw error;
				fusionSource = new Blender();
				// Both input sets belong elsewhere, to the form's image list or to the generator
				// freed in CloseExposureFusion.
				fusionSource.DisposeInput = false;
				fusionPreview = new Blender();
				fusionPreview.IsPreview = true;
				if (fusionGenerator != null)
				{
					fusionSource.InputPhotos = fusionGenerator.InputPhotos;
					fusionSource.UsesFakeExposures = true;
					fusionSource.rawInfo = fusionImages[0].Info;
					fusionSource.CheckIntegrity();
					fusionSource.StoredImageBufferFileName = fusionGenerator.StoredImageBufferFileName;
					fusionSource.ReadBigBufferFromDisk();
					// The made-up exposures come downsampled from the generator's low resolution copy.
					previewSize = FusionPreviewSize(fusionSource);
					// These photos are empty shells of 8 bits a sample; their pixels come from the
					// generator's preview buffer assigned below.
					PhotoImage[] previewPhotos = new PhotoImage[fusionSource.NbImages];
					for (int i = 0; i < previewPhotos.Length; i++)
					{
						previewPhotos[i] = new PhotoImage(previewSize.Width, previewSize.Height, fusionSource.spp, 8);
						previewPhotos[i].FileName = fusionImages[0].FileName;
					}
					fusionPreview.InputPhotos = previewPhotos;
					fusionPreview.UsesFakeExposures = true;
					fusionPreview.InputPhotosBuffer = fusionGenerator.GetPreviewBigBuffer(previewSize, true);
				}
				else
				{
					// Anything it throws lands in the catch below.
					CheckSameSize(fusionImages);
					fusionSource.InputPhotos = fusionImages;
					// Reading the stack loads it (CheckIntegrity, LoadImages) once for every run.
					PBuffer stack = fusionSource.InputPhotosBuffer;
					// The preview blends downsampled copies of the exposures, loaded the same way.
					previewSize = FusionPreviewSize(fusionSource);
					PhotoImage[] previewPhotos = new PhotoImage[fusionImages.Length];
					for (int i = 0; i < previewPhotos.Length; i++)
					{
						previewPhotos[i] = new PhotoImage(previewSize.Width, previewSize.Height, fusionSource.spp, fusionSource.bpsIn);
						previewPhotos[i].FileName = fusionImages[i].FileName;
						previewPhotos[i].ImageBuffer = InteropWrapper.GetResizedImage(fusionImages[i], previewSize.Width, previewSize.Height);
					}
					fusionPreview.InputPhotos = previewPhotos;
					// The same read loads the preview stack from the resized buffers just set.
					stack = fusionPreview.InputPhotosBuffer;
				}
				// Both stacks are loaded by now; every later run reuses them instead of loading
				// again.
				fusionSource.LoadImagesRequired = false;
				fusionPreview.LoadImagesRequired = false;
				// For example, a 4000 px wide source shown in an 800 px preview gives 0.2.
				fusionPreview.PreviewToSourceRatio = (float)previewSize.Width / fusionSource.w;
			}
			catch (Exception e)
			{
				// With no image opened there is no file name to report.
				ShowError(e, fusionImages.Length > 0 ? fusionImages[0].FileName : null);
				CloseExposureFusion();
				return;
			}
			BuildFusionPanel();
		}

		/// <summary>The exposures' size, shrunk to fit the image view.</summary>
		private Size FusionPreviewSize(Blender source)
		{
			// Never above 1, so small images are not enlarged; a view narrower than 64 or lower
			// than 48 px counts as that size. Example: a 4000x3000 source in an 800x600 view gives
			// min(0.2, 0.2) = 0.2, so 800x600.
			float scale = Math.Min(1f, Math.Min((float)Math.Max(64, imageView.Width) / source.w, (float)Math.Max(48, imageView.Height) / source.h));
			// Each side stays at least 1 px, even for a very elongated image.
			return new Size(Math.Max(1, (int)(source.w * scale)), Math.Max(1, (int)(source.h * scale)));
		}

		private void BuildFusionPanel()
		{
			fusionPanel = new FlowLayoutPanel();
			fusionPanel.FlowDirection = FlowDirection.TopDown;
			fusionPanel.WrapContents = false;
			fusionPanel.AutoScroll = true;
			fusionPanel.Dock = DockStyle.Right;
			fusionPanel.Width = 300;
			fusionPanel.BackColor = QuarevelConstants.ColorBackDark;

			Label title = new Label();
			title.Text = LocalText.GetMethodName(EBlendingType.Fusion);
			title.ForeColor = Color.White;
			title.AutoSize = true;
			fusionPanel.Controls.Add(title);

			fusionType = new KComboBox();
			fusionType.DropDownStyle = ComboBoxStyle.DropDownList;
			fusionType.Width = 240;
			foreach (EBlendingType type in FusionTypes)
				fusionType.Items.Add(LocalText.GetMethodName(type));
			fusionPanel.Controls.Add(fusionType);

			fusionPresetHost = new Panel();
			fusionPresetHost.Size = new Size(240, 30);
			fusionPanel.Controls.Add(fusionPresetHost);
			fusionSlidersHost = new Panel();
			fusionSlidersHost.Size = new Size(240, 200);
			fusionPanel.Controls.Add(fusionSlidersHost);

			fusionStatus = new Label();
			fusionStatus.ForeColor = Color.White;
			fusionStatus.Size = new Size(240, 48);
			fusionPanel.Controls.Add(fusionStatus);

			fusionPanel.Controls.Add(FusionButton("Process", delegate { RunFinalFusion(); }));
			fusionPanel.Controls.Add(FusionButton("Save As...", delegate { SaveShownImageAs(); }));
			fusionPanel.Controls.Add(FusionButton("Close", delegate { CloseExposureFusion(); }));

			// KForm moves the controls added to it into its client panel, the view's parent; the panel
			// docks just before the image view fills the rest.
			Controls.Add(fusionPanel);
			// Docking runs from the highest child index down, so one index above the view makes
			// the panel take its strip first.
			imageView.Parent.Controls.SetChildIndex(fusionPanel, imageView.Parent.Controls.GetChildIndex(imageView) + 1);

			// The handler is attached before SelectedIndex is set, so that assignment already
			// builds the sliders, presets and first preview.
			fusionType.SelectedIndexChanged += delegate { FusionTypeChanged(); };
			int initial = Array.IndexOf(FusionTypes, RegistryAccess.BlendingType);
			fusionType.SelectedIndex = initial >= 0 ? initial : 0;
		}

		private static Button FusionButton(string text, EventHandler click)
		{
			Button button = DialogLayout.Button(text, click);
			button.Size = new Size(240, 26);
			return button;
		}

		private EBlendingType FusionSelectedType
		{
			// Valid only once BuildFusionPanel has set an index; -1 would throw.
			get { return FusionTypes[fusionType.SelectedIndex]; }
		}

		/// <summary>Puts up the panel and presets of the chosen type, with its default settings.</summary>
		private void FusionTypeChanged()
		{
			EBlendingType type = FusionSelectedType;
			// Stored so the next session opens on this type.
			RegistryAccess.BlendingType = type;
			fusionSlidersHost.Controls.Clear();
			if (fusionSliders != null)
				fusionSliders.Dispose();
			fusionSliders = null;
			// Only Intensive, Realistic and TwoImages get a slider panel; TwoImages needs at least
			// two exposures, otherwise it runs on default settings with no panel.
			if (type == EBlendingType.Intensive)
			{
				IntensiveSlidersControl intensive = new IntensiveSlidersControl(RegistryAccess.UsePreviousSettings);
				fusionSettings = intensive.CurrentSettings;
				fusionSliders = intensive;
			}
			else if (type == EBlendingType.Realistic)
			{
				RealisticSlidersControl realistic = new RealisticSlidersControl(RegistryAccess.UsePreviousSettings);
				fusionSettings = realistic.CurrentSettings;
				fusionSliders = realistic;
			}
			else if (type == EBlendingType.TwoImages && fusionSource.NbImages > 1)
			{
				TwoImagesControl twoImages = new TwoImagesControl(fusionSource.InputPhotos);
				fusionSettings = new BlendingSettings(type, BlendingSettings.ESettingsType.Default);
				// The image choice writes straight into the settings and skips the preset list.
				twoImages.SelectionChanged += delegate
				{
					fusionSettings.TwoImagesIndexImage1 = twoImages.IndexImage1;
					fusionSettings.TwoImagesIndexImage2 = twoImages.IndexImage2;
					RunFusionPreview();
				};
				fusionSliders = twoImages;
			}
			else
				fusionSettings = new BlendingSettings(type, BlendingSettings.ESettingsType.Default);
			if (fusionSliders != null)
			{
				// Every user change goes to the preset control before the preview restarts.
				fusionSliders.SettingsChanged += delegate
				{
					fusionPresets.AddSettingsToList(fusionSettings);
					RunFusionPreview();
				};
				fusionSlidersHost.Size = fusionSliders.Size;
				fusionSlidersHost.Controls.Add(fusionSliders);
			}
			else
				fusionSlidersHost.Height = 0;

			fusionPresetHost.Controls.Clear();
			if (fusionPresets != null)
				fusionPresets.Dispose();
			fusionPresets = new PresetControl((int)type, fusionSettings, false, true);
			fusionPresets.Width = fusionPresetHost.Width;
			fusionPresets.SettingsChanged += delegate { FusionPresetChanged(); };
			fusionPresetHost.Height = fusionPresets.Height;
			fusionPresetHost.Controls.Add(fusionPresets);
			RunFusionPreview();
		}

		/// <summary>A preset (or default, previous, undo) chosen: its settings go to the sliders and the preview.</summary>
		private void FusionPresetChanged()
		{
			BlendingSettings chosen = fusionPresets.CurrentSetting as BlendingSettings;
			if (chosen == null)
				return;
			// Setting SelectedIndex runs FusionTypeChanged at once, replacing the sliders,
			// settings and preset control; the copy below then goes into the new sliders. A preset
			// of a type not in FusionTypes leaves the current type.
			if (chosen.BlendingType != FusionSelectedType && Array.IndexOf(FusionTypes, chosen.BlendingType) >= 0)
			{
				// A preset of another blending type switches to that type first.
				fusionType.SelectedIndex = Array.IndexOf(FusionTypes, chosen.BlendingType);
			}
			// Edits to the sliders then change the copy, not the preset's own object.
			BlendingSettings copy = (BlendingSettings)chosen.GetCopy();
			if (fusionSliders is IntensiveSlidersControl)
				((IntensiveSlidersControl)fusionSliders).CurrentSettings = copy;
			else if (fusionSliders is RealisticSlidersControl)
				((RealisticSlidersControl)fusionSliders).CurrentSettings = copy;
			// TwoImages keeps its own settings, whose image indexes come from its selection.
			if (!(fusionSliders is TwoImagesControl))
				fusionSettings = copy;
			RunFusionPreview();
		}

		/// <summary>Runs the preview Blender with the current settings; a change made meanwhile runs once more after.</summary>
		private void RunFusionPreview()
		{
			// Both are null outside a session, which makes calls from a closed panel do nothing.
			if (fusionPreview == null || fusionSettings == null)
				return;
			if (fusionPreviewRunning)
			{
				fusionPreviewPending = true;
				return;
			}
			fusionPreviewRunning = true;
			fusionPreviewPending = false;
			fusionStatus.Text = string.Format(LocalText.TextBlendingProcessingStatus, LocalText.GetMethodName(FusionSelectedType));
			fusionPreview.ApplySettings(fusionSettings);
			// The local keeps the Blender that actually ran, since fusionPreview may be replaced
			// or cleared before the callback arrives.
			Blender preview = fusionPreview;
			preview.StartProcess(delegate(IProcess process, EProcessDoneState state)
			{
				BeginInvoke((MethodInvoker)delegate { FusionPreviewDone(preview, state); });
			});
		}

		private void FusionPreviewDone(Blender preview, EProcessDoneState state)
		{
			fusionPreviewRunning = false;
			// The session was closed meanwhile; CloseExposureFusion left a running preview
			// undisposed, so it is freed here.
			if (preview != fusionPreview)
			{
				preview.Dispose();
				return;
			}
			if (state == EProcessDoneState.COMPLETED && preview.OutputPhoto != null)
			{
				fusionStatus.Text = string.Empty;
				ShowFusionResult(preview.OutputPhoto);
			}
			else if (state == EProcessDoneState.EXCEPTION)
				fusionStatus.Text = preview.LastException.Message;
			// A change that came during the run is previewed now, with the current settings.
			if (fusionPreviewPending)
				RunFusionPreview();
		}

		/// <summary>Shows a preview or result in the image view, freeing the one it replaces.</summary>
		private void ShowFusionResult(PhotoImage photo)
		{
			PhotoImage old = fusionShown;
			fusionShown = photo;
			ShowImage(photo);
			// Skipped when the same photo is shown again, which would free what is on screen.
			if (old != null && old != photo)
				old.Dispose();
		}

		/// <summary>Runs the Blender on the full exposures; the result is shown and saves with File > Save As.</summary>
		private void RunFinalFusion()
		{
			if (fusionSource == null || fusionSettings == null)
				return;
			fusionStatus.Text = string.Format(LocalText.TextBlendingProcessingStatus, LocalText.GetMethodName(FusionSelectedType));
			fusionSource.ApplySettings(fusionSettings);
			fusionSettings.SaveSticky();
			fusionSource.OutputPhotos = null;
			Blender source = fusionSource;
			source.StartProcess(delegate(IProcess process, EProcessDoneState state)
			{
				BeginInvoke((MethodInvoker)delegate
				{
					// A result from a session that has since been closed is dropped.
					if (source != fusionSource)
						return;
					if (state == EProcessDoneState.COMPLETED && source.OutputPhoto != null)
					{
						fusionStatus.Text = source.OutputPhoto.ShortFileName;
						ShowFusionResult(source.OutputPhoto);
					}
					else if (state == EProcessDoneState.EXCEPTION)
					{
						fusionStatus.Text = string.Empty;
						ShowError(source.LastException, source.OutputPhoto != null ? source.OutputPhoto.FileName : null);
					}
				});
			});
		}

		/// <summary>Ends the session: the panel goes, the Blenders and made-up exposures are freed.</summary>
		public void CloseExposureFusion()
		{
			if (fusionPanel != null)
			{
				// Disposing the panel also disposes its child controls, the sliders and presets
				// among them, which is why only the fields are cleared below.
				fusionPanel.Parent.Controls.Remove(fusionPanel);
				fusionPanel.Dispose();
				fusionPanel = null;
			}
			fusionPresets = null;
			fusionSliders = null;
			fusionSettings = null;
			// A running preview is left to FusionPreviewDone, which frees it once it finishes.
			if (fusionPreview != null && !fusionPreviewRunning)
				fusionPreview.Dispose();
			fusionPreview = null;
			if (fusionSource != null)
				fusionSource.Dispose();
			fusionSource = null;
			if (fusionGenerator != null)
				fusionGenerator.Dispose();
			fusionGenerator = null;
			// The view goes back to the first opened image only when a fusion result had been put
			// in it.
			if (fusionShown != null && images.Count > 0)
				ShowImage(images[0]);
			fusionShown = null;
		}
	}
}
