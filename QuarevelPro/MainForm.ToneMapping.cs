using System;
using System.Drawing;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Controls;
using Quarevel.Controls.ToneMapping;
using Quarevel.Utils;

namespace QuarevelPro
{
	/// <summary>
	/// Process > Tone Mapping: a panel beside the image with the method, its presets and its sliders. Each change
	/// tone-maps a downsampled copy of the image as a preview; Process tone-maps the full image and shows the result.
	/// </summary>
	public partial class MainForm
	{
		private static readonly EToneMappingMethod[] toneMappingMethods = { EToneMappingMethod.DetailsEnhancer, EToneMappingMethod.ToneCompressor, EToneMappingMethod.ContrastOptimizer };

		private Panel tmPanel;
		private RadioButton[] tmMethodButtons;
		private PresetControl tmPresets;
		private ToneMappingControl tmControl;
		private Button tmUndo, tmRedo, tmProcess;
		private EToneMappingMethod tmMethod;
		/// <summary>The image being tone-mapped, held by a reference of its own while the view shows previews.</summary>
		private PhotoImage tmSource;
		/// <summary>The downsampled copy the previews are made from.</summary>
		private PhotoImage tmPreviewInput;
		private bool tmPreviewRunning, tmPreviewPending;

		private void AddToneMappingMenu()
		{
			ToolStripMenuItem process = TopMenu("&Process");
			process.DropDownItems.Add("&Tone Mapping...", null, delegate { OpenToneMapping(); });
		}

		private void OpenToneMapping()
		{
			PhotoImage photo = imageView.Photo;
			if (photo == null || tmPanel != null) return;
			tmSource = photo.GetNewRef();

			// The preview is made from a copy that fits the view.
			Size view = imageView.ClientSize;
			float scale = Math.Min(1f, Math.Min(Math.Max(160, view.Width - 320) / (float)photo.Width, Math.Max(120, view.Height) / (float)photo.Height));
			if (scale < 1f)
			{
				int w = Math.Max(1, (int)(photo.Width * scale)), h = Math.Max(1, (int)(photo.Height * scale));
				tmPreviewInput = new PhotoImage(w, h, photo.SamplesPerPixel, photo.BitsPerSample);
				tmPreviewInput.ImageBuffer = InteropWrapper.GetResizedImage(photo, w, h);
			}
			else
				tmPreviewInput = photo.GetNewRef();

			tmPanel = new Panel();
			tmPanel.Dock = DockStyle.Right;
			tmPanel.Width = 320;
			tmPanel.AutoScroll = true;
			tmPanel.BackColor = Color.FromArgb(230, 230, 230);
			tmMethodButtons = new RadioButton[toneMappingMethods.Length];
			for (int i = 0; i < toneMappingMethods.Length; i++)
			{
				EToneMappingMethod method = toneMappingMethods[i];
				RadioButton button = new KRadioButton();
				button.Text = LocalText.GetMethodName(method);
				button.Bounds = new Rectangle(8, 6 + i * 22, 280, 20);
				button.Checked = i == 0;
				button.CheckedChanged += delegate { if (button.Checked && method != tmMethod) SetToneMappingMethod(method, null); };
				tmMethodButtons[i] = button;
				tmPanel.Controls.Add(button);
			}
			tmUndo = PanelButton("Undo", 8, delegate { tmPresets.Undo(); });
			tmRedo = PanelButton("Redo", 84, delegate { tmPresets.Redo(); });
			tmProcess = PanelButton("Process", 160, delegate { ProcessToneMapping(); });
			PanelButton("Close", 236, delegate { CloseToneMapping(tmSource.GetNewRef()); });

			// KForm moves the controls added to it into its client panel, the view's parent. Docking lays out from the
			// last child to the first: the panel just before the view gets its room first.
			Controls.Add(tmPanel);
			imageView.Parent.Controls.SetChildIndex(tmPanel, imageView.Parent.Controls.GetChildIndex(imageView) + 1);
			tmMethod = EToneMappingMethod.EMNone;
			SetToneMappingMethod(EToneMappingMethod.DetailsEnhancer, null);
		}

		private Button PanelButton(string text, int left, EventHandler click)
		{
			Button button = DialogLayout.Button(text, click);
			button.Bounds = new Rectangle(left, 74, 72, 26);
			tmPanel.Controls.Add(button);
			return button;
		}

		/// <summary>Shows the presets and sliders of the method, starting from settings (its defaults when null).</summary>
		private void SetToneMappingMethod(EToneMappingMethod method, ToneMappingSettings settings)
		{
			tmMethod = method;
			for (int i = 0; i < toneMappingMethods.Length; i++)
				tmMethodButtons[i].Checked = toneMappingMethods[i] == method;
			if (tmControl != null)
			{
				tmPanel.Controls.Remove(tmControl);
				tmControl.Dispose();
				tmPanel.Controls.Remove(tmPresets);
				tmPresets.Dispose();
			}
			if (method == EToneMappingMethod.DetailsEnhancer)
				tmControl = new DetailsEnhancerControl(RegistryAccess.UsePreviousSettings, tmSource.DocumentType);
			else if (method == EToneMappingMethod.ToneCompressor)
				tmControl = new ToneCompressorControl(RegistryAccess.UsePreviousSettings);
			else
				tmControl = new ContrastOptimizerControl(RegistryAccess.UsePreviousSettings);
			if (settings != null)
				tmControl.CurrentSettings = settings;

			// A clone keeps the settings' type, from which the presets check Previous for sticky settings.
			tmPresets = new PresetControl(method, (ToneMappingSettings)tmControl.CurrentSettings.Clone());
			tmPresets.Bounds = new Rectangle(8, 108, 284, tmPresets.Height);
			tmPresets.SettingsChanged += ToneMappingPresetChanged;
			tmControl.Location = new Point(8, tmPresets.Bottom + 6);
			tmControl.SettingsChanged += delegate
			{
				tmPresets.AddSettingsToList(tmControl.CurrentSettings);
				RunToneMappingPreview();
			};
			tmPanel.Controls.Add(tmPresets);
			tmPanel.Controls.Add(tmControl);
			RunToneMappingPreview();
		}

		/// <summary>A preset, the default, the previous settings, undo or redo: the sliders take them.</summary>
		private void ToneMappingPresetChanged(bool manual)
		{
			ToneMappingSettings chosen = tmPresets.CurrentSetting as ToneMappingSettings;
			if (chosen == null) return;
			ToneMappingSettings settings = (ToneMappingSettings)chosen.GetCopy();
			if (settings.Method != tmMethod)
			{
				// A preset of another method brings its method along.
				BeginInvoke((MethodInvoker)delegate { SetToneMappingMethod(settings.Method, settings); });
				return;
			}
			tmControl.CurrentSettings = settings;
			// After undo or redo the list takes the restored entry back without a new step.
			tmPresets.AddSettingsToList(settings);
			RunToneMappingPreview();
		}

		private ToneMapper NewToneMapper(PhotoImage input, bool preview)
		{
			ToneMapper mapper = new ToneMapper(tmMethod, input.DocumentType);
			mapper.ApplySettings(tmControl.CurrentSettings.GetCopy());
			mapper.InputPhoto = input;
			mapper.DisposeInput = false;
			mapper.IsPreview = preview;
			return mapper;
		}

		/// <summary>Tone-maps the preview copy; changes made meanwhile start one more run when it is done.</summary>
		private void RunToneMappingPreview()
		{
			if (tmPreviewRunning)
			{
				tmPreviewPending = true;
				return;
			}
			tmPreviewRunning = true;
			tmPreviewPending = false;
			tmUndo.Enabled = tmPresets.CanUndo;
			tmRedo.Enabled = tmPresets.CanRedo;
			PhotoImage input = tmPreviewInput;
			ToneMapper mapper = NewToneMapper(input, true);
			status.Text = string.Format("Preview: {0}", mapper.MethodName);
			mapper.StartProcess(delegate(IProcess process, EProcessDoneState state)
			{
				BeginInvoke((MethodInvoker)delegate
				{
					tmPreviewRunning = false;
					PhotoImage output = mapper.OutputPhoto;
					Exception error = mapper.LastException;
					mapper.Dispose();
					if (input != tmPreviewInput)
					{
						// The panel was closed meanwhile: the copy is let go only now.
						if (output != null) output.Dispose();
						input.Dispose();
						if (tmPreviewPending && tmPanel != null)
							RunToneMappingPreview();
						return;
					}
					if (state == EProcessDoneState.COMPLETED && output != null)
					{
						imageView.SetPhotoImage(output);
						ShowToneMappingHistogram(output);
						status.Text = string.Format("Preview: {0}, {1} x {2}", LocalText.GetMethodName(tmMethod), output.Width, output.Height);
					}
					else if (error != null)
						ShowError(error, tmSource.FileName);
					if (tmPreviewPending)
						RunToneMappingPreview();
				});
			});
		}

		/// <summary>The luminance histogram of an 8-bit preview, in the panel's histogram.</summary>
		private void ShowToneMappingHistogram(PhotoImage preview)
		{
			HistogramControl histogram = tmControl.Histogram;
			if (histogram == null) return;
			// The preview's buffer may be unshared server memory: its bytes are read through a copy.
			long length = (long)preview.RowStride * preview.Height;
			PBuffer copy = PBuffer.MakeManagedBuffer(typeof(byte), length);
			InteropPM.CopyMem(preview.ImageBuffer, 0, length, copy, 0);
			byte[] samples = copy.GetByteArray();
			int[] values = new int[256];
			int spp = preview.SamplesPerPixel;
			for (int y = 0; y < preview.Height; y++)
			{
				int row = y * preview.RowStride;
				for (int x = 0; x < preview.Width; x++)
				{
					int i = row + x * spp;
					values[spp < 3 ? samples[i] : (samples[i] * 29 + samples[i + 1] * 150 + samples[i + 2] * 77) >> 8]++;
				}
			}
			histogram.ImageSize = preview.Size;
			histogram.Values = values;
			histogram.Invalidate();
		}

		/// <summary>Tone-maps the full image with the panel's settings, then shows the result instead of the panel.</summary>
		private void ProcessToneMapping()
		{
			tmPanel.Enabled = false;
			menu.Enabled = false;
			UseWaitCursor = true;
			status.Text = string.Format("Tone mapping with {0}...", LocalText.GetMethodName(tmMethod));
			tmControl.CurrentSettings.SaveSticky();
			ToneMapper mapper = NewToneMapper(tmSource, false);
			ShowProgress(mapper);
			mapper.StartProcess(delegate(IProcess process, EProcessDoneState state)
			{
				BeginInvoke((MethodInvoker)delegate
				{
					GlobalProgressNotifier.Instance.TaskFinished(mapper, state == EProcessDoneState.COMPLETED);
					menu.Enabled = true;
					UseWaitCursor = false;
					PhotoImage output = mapper.OutputPhoto;
					Exception error = mapper.LastException;
					mapper.Dispose();
					if (state == EProcessDoneState.COMPLETED && output != null)
					{
						CloseToneMapping(output);
						return;
					}
					tmPanel.Enabled = true;
					status.Text = string.Empty;
					if (error != null)
						ShowError(error, tmSource.FileName);
				});
			});
		}

		/// <summary>Removes the panel and shows photo, which the view takes (of an opened image, a reference of its own).</summary>
		private void CloseToneMapping(PhotoImage photo)
		{
			tmPanel.Dispose();
			tmPanel = null;
			tmControl = null;
			tmPresets = null;
			ShowImage(photo);
			if (images.Contains(photo))
				photo.Dispose();
			if (!tmPreviewRunning)
				tmPreviewInput.Dispose();
			tmPreviewInput = null;
			tmSource.Dispose();
			tmSource = null;
		}
	}
}
