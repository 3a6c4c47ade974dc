/*
 * Collects a batch setup from the form's controls, builds a BatchProcessor from it and runs it,
 * relaying its messages and progress back to the window. InputImages gives the images (chosen
 * files, or a folder's image files, naturally sorted) and Sets cuts them into set sizes, either a
 * fixed count or by repeating EXIF exposures; ShowSets runs both on each change to the source
 * choices. StartBatch first stores the choices through SaveChoices, then copies each control into
 * the processor. The batch field holds the running processor from StartBatch until its finish
 * event, and Stop and closing the form reach it through that field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing.Batch;
using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Controls;
using Quarevel.Utils;
using static QuarevelPro.DialogLayout;

namespace QuarevelPro
{
	/// <summary>
	/// File > Batch: the images of a folder (or chosen files), in name order, cut into sets of bracketed exposures, each
	/// set merged and processed with the chosen presets by a BatchProcessor, with the options it offers; its messages
	/// go to the log, and Stop ends the batch.
	/// </summary>
	public class BatchForm : KForm
	{
		/// <summary>
		/// Parallel to namingNames: the combo index chosen from namingNames picks the entry here,
		/// so both arrays must keep the same order and the same seven entries.
		/// </summary>
		private static readonly BatchProcessor.ENamingType[] namingTypes =
		{
			BatchProcessor.ENamingType.FirstImage, BatchProcessor.ENamingType.FirstImageDontConcatenate,
			BatchProcessor.ENamingType.SetNumberStartLong, BatchProcessor.ENamingType.SetNumberStartShort,
			BatchProcessor.ENamingType.SetNumberEndLong, BatchProcessor.ENamingType.SetNumberEndShort,
			BatchProcessor.ENamingType.FolderName
		};
		private static readonly string[] namingNames =
		{
			"First name and what the others add (IMG_1_2_3)", "First name (IMG_1)",
			"Set number, all names (1_IMG_1_2_3)", "Set number, first name (1_IMG_1)",
			"All names, set number (IMG_1_2_3_1)", "First name, set number (IMG_1_1)",
			"Folder name"
		};
		/// <summary>
		/// Parallel to noiseNames, which fills the noise combo box; StartBatch indexes this array
		/// with that box's selection.
		/// </summary>
		private static readonly ENoiseReductionType[] noiseTypes = { ENoiseReductionType.None, ENoiseReductionType.Uniform, ENoiseReductionType.Heavy, ENoiseReductionType.CyanMagenta, ENoiseReductionType.Extreme };
		private static readonly string[] noiseNames = { "None", "Uniform", "Heavy", "Cyan and magenta", "Extreme" };
		/// <summary>
		/// Indexed by the alignment combo box, whose three entries the constructor adds in this
		/// order.
		/// </summary>
		private static readonly EAlignmentType[] alignmentTypes = { EAlignmentType.Translation, EAlignmentType.FullRotation, EAlignmentType.SimplifiedRotation };

		private readonly KRadioButton fromFolder = new KRadioButton(), fromFiles = new KRadioButton(), perSet = new KRadioButton(), automatic = new KRadioButton();
		private readonly TextBox sourceFolder = new TextBox(), outputFolder = new TextBox(), suffix = new TextBox();
		private readonly Label chosenFiles = new Label();
		private readonly HelpLabel setsInfo = new HelpLabel();
		private readonly UpDownControl imagesPerSet = new UpDownControl(), autoMax = new UpDownControl(), jpegQuality = new UpDownControl(), ghostStrength = new UpDownControl(), noiseStrength = new UpDownControl();
		private readonly UpDownControl longEdge = new UpDownControl(), shortEdge = new UpDownControl(), sharpenAmount = new UpDownControl(), sharpenRadius = new UpDownControl(), sharpenThreshold = new UpDownControl();
		private readonly UpDownControl[] contrast = { new UpDownControl(), new UpDownControl(), new UpDownControl(), new UpDownControl() };
		private readonly BatchPresetControl presetChooser = new BatchPresetControl();
		private readonly KListBox chosenPresets = new KListBox(), log = new KListBox();
		private readonly KCheckBox hdrOnly = new KCheckBox(), align = new KCheckBox(), crop = new KCheckBox(), ghosts = new KCheckBox(), reduceCA = new KCheckBox();
		private readonly KCheckBox relative = new KCheckBox(), keepHdr = new KCheckBox(), resize = new KCheckBox(), proportional = new KCheckBox();
		private readonly KCheckBox saveAligned = new KCheckBox();
		private readonly KComboBox alignment = new KComboBox(), noise = new KComboBox(), format = new KComboBox(), hdrFormat = new KComboBox(), naming = new KComboBox();
		private readonly ProgressBar setProgress = new ProgressBar(), batchProgress = new ProgressBar();
		private readonly KButton start = new KButton(ECustomControlType.ePushButton), stop = new KButton(ECustomControlType.ePushButton), close = new KButton(ECustomControlType.ePushButton);
		/// <summary>
		/// The files picked with Choose..., naturally sorted; empty until a choice is confirmed,
		/// and kept as they were when the dialog is cancelled.
		/// </summary>
		private string[] files = new string[0];
		/// <summary>
		/// The processor of the running batch, or null when none runs; StartBatch sets it and its
		/// BatchFinished handler clears it.
		/// </summary>
		private BatchProcessor batch;

		public BatchForm()
		{
			Text = "Batch Processing";
			ClientSize = new Size(900, 730);
			StartPosition = FormStartPosition.CenterParent;

			RoundedPanel source = Group(this, "Source images", 8, 8, 440, 138);
			Place(source, fromFolder, "Folder", 10, 24, 76);
			// Source and output folders start from the paths SaveChoices stored for the previous
			// batch.
			Place(source, sourceFolder, RegistryAccess.BatchSettings.SourcePath, 90, 23, 254);
			Place(source, Button("Browse...", delegate { ChooseFolder(sourceFolder); }), null, 350, 21, 80);
			Place(source, fromFiles, "Files", 10, 50, 76);
			Place(source, Button("Choose...", delegate { ChooseFiles(); }), null, 90, 47, 90);
			Place(source, chosenFiles, "none chosen", 186, 52, 240);
			// The two ways of making sets are a choice of their own.
			Panel grouping = new Panel();
			grouping.BackColor = Color.Transparent;
			grouping.Bounds = new Rectangle(0, 72, 440, 30);
			// A separate container: WinForms groups radio buttons by parent, so perSet and
			// automatic exclude each other without unchecking fromFolder or fromFiles.
			source.Controls.Add(grouping);
			Place(grouping, perSet, "Images per set", 10, 6, 124);
			Place(grouping, imagesPerSet, null, 136, 4, 52);
			Place(grouping, automatic, "By exposures, at most", 200, 6, 166);
			Place(grouping, autoMax, null, 370, 4, 52);
			Place(source, setsInfo, string.Empty, 10, 108, 420);
			imagesPerSet.Minimum = 1;
			imagesPerSet.Maximum = 9;
			// The saved count is clamped into the same 1..9 range, so a stored value outside it
			// still gives a valid count; e.g. 12 becomes 9 and 0 becomes 1.
			imagesPerSet.Value = Math.Max(1, Math.Min(9, RegistryAccess.BatchSettings.FrameCount));
			autoMax.Minimum = 2;
			autoMax.Maximum = 9;
			// By exposures a set can hold at least two images, so the saved maximum is held to
			// 2..9.
			autoMax.Value = Math.Max(2, Math.Min(9, RegistryAccess.BatchSettings.AutoBracketMax));
			fromFolder.Checked = true;
			perSet.Checked = true;
			setsInfo.HelpToolTip = new ToolTip();
			setsInfo.HelpToolTip.SetToolTip(setsInfo, "By exposures: a set ends where an exposure (EXIF time, aperture and ISO) repeats, or when it is full");
			// Any change to the source, the folder text or the set rule recounts the sets; in
			// automatic mode that reopens every image to read its EXIF.
			foreach (Control c in new Control[] { fromFolder, fromFiles, perSet, automatic, sourceFolder, imagesPerSet, autoMax })
				c.TextChanged += delegate { ShowSets(); };
			foreach (RadioButton r in new[] { fromFolder, fromFiles, perSet, automatic })
				r.CheckedChanged += delegate { ShowSets(); };
			imagesPerSet.ValueChanged += delegate { ShowSets(); };
			autoMax.ValueChanged += delegate { ShowSets(); };

			RoundedPanel presets = Group(this, "Presets", 8, 154, 440, 232);
			presetChooser.Location = new Point(10, 22);
			// Its resources leave the preset menu docked at the top, over the filter, and too narrow for its padding (the
			// menu then hides its entry): it goes below the filter, unpadded and wider.
			presetChooser.ComboBoxPresetsList.Dock = DockStyle.None;
			presetChooser.ComboBoxPresetsList.Padding = Padding.Empty;
			presetChooser.PresetComboLocation = new Point(0, 26);
			presetChooser.PresetComboSize = new Size(316, 22);
			presetChooser.Width = 320;
			presetChooser.InitializePresets();
			presetChooser.SelectedName = RegistryAccess.BatchSettings.LastUsedPreset;
			presets.Controls.Add(presetChooser);
			// Buttons and list start 6 pixels under the chooser; the list's height makes it end at
			// 198, just above hdrOnly at 206.
			int below = presetChooser.Bottom + 6;
			Place(presets, Button("Add", delegate { AddPreset(); }), null, 340, below, 90);
			// Does nothing when no entry is selected, where SelectedIndex is -1.
			Place(presets, Button("Remove", delegate { if (chosenPresets.SelectedIndex >= 0) chosenPresets.Items.RemoveAt(chosenPresets.SelectedIndex); }), null, 340, below + 32, 90);
			Place(presets, chosenPresets, null, 10, below, 320);
			chosenPresets.Height = 198 - below;
			Place(presets, hdrOnly, "Only merge to HDR, no presets", 10, 206, 300);

			RoundedPanel merging = Group(this, "Merging", 8, 394, 440, 134);
			Place(merging, align, "Align", 10, 24, 60);
			Place(merging, alignment, null, 74, 22, 180);
			Place(merging, crop, "Crop to what all cover", 262, 24, 170);
			alignment.Items.AddRange(new object[] { "Shift", "Shift and turn", "Shift, turn, perspective" });
			alignment.SelectedIndex = 0;
			align.Checked = RegistryAccess.BatchSettings.DoAlign;
			crop.Checked = true;
			Place(merging, saveAligned, "Save the aligned images", 262, 52, 170);
			Place(merging, ghosts, "Reduce ghosts, strength", 10, 52, 190);
			Place(merging, ghostStrength, null, 204, 50, 56);
			ghostStrength.Minimum = 1;
			ghostStrength.Maximum = 10;
			ghostStrength.Value = 5;
			Place(merging, new Label(), "Reduce noise", 10, 82, 96);
			Place(merging, noise, null, 108, 78, 150);
			Place(merging, new Label(), "Strength", 266, 82, 64);
			Place(merging, noiseStrength, null, 330, 78, 56);
			noise.Items.AddRange(noiseNames);
			noise.SelectedIndex = 0;
			noiseStrength.Minimum = 0;
			noiseStrength.Maximum = 100;
			noiseStrength.Value = 50;
			Place(merging, reduceCA, "Reduce chromatic aberrations", 10, 106, 260);
			reduceCA.Checked = RegistryAccess.BatchSettings.ReduceCA;

			RoundedPanel output = Group(this, "Output", 456, 8, 436, 196);
			Place(output, new Label(), "Folder", 10, 26, 56);
			Place(output, outputFolder, RegistryAccess.BatchSettings.DestinationPath, 70, 23, 270);
			Place(output, Button("Browse...", delegate { ChooseFolder(outputFolder); }), null, 346, 21, 80);
			Place(output, relative, "A subfolder of that name in each set's folder", 10, 50, 400);
			Place(output, new Label(), "Format", 10, 80, 56);
			Place(output, format, null, 70, 76, 130);
			Place(output, new Label(), "JPEG quality", 210, 80, 90);
			Place(output, jpegQuality, null, 302, 76, 56);
			format.Items.AddRange(new object[] { "JPEG", "TIFF 8 bits", "TIFF 16 bits" });
			// Array.IndexOf gives -1 when the saved format is none of the three, and Math.Max
			// turns that into JPEG; the entries follow ldrFormats' order, which SaveChoices relies
			// on.
			format.SelectedIndex = Math.Max(0, Array.IndexOf(ConvertForm.ldrFormats, RegistryAccess.BatchSettings.SaveAs));
			jpegQuality.Minimum = 1;
			jpegQuality.Maximum = 100;
			jpegQuality.Value = Math.Max(1, Math.Min(100, RegistryAccess.BatchSettings.JpegQuality));
			Place(output, keepHdr, "Keep the HDR images, as", 10, 108, 190);
			Place(output, hdrFormat, null, 204, 104, 130);
			hdrFormat.Items.AddRange(new object[] { "Radiance (.hdr)", "OpenEXR (.exr)" });
			// Any saved HDR type other than Exr shows as Radiance.
			hdrFormat.SelectedIndex = RegistryAccess.BatchSettings.SaveHdrImageAs == EImageFormatType.Exr ? 1 : 0;
			// The saved flag says to delete the HDR images, so the box shows its opposite.
			keepHdr.Checked = !RegistryAccess.BatchSettings.DoRemoveHdr;
			Place(output, new Label(), "Names", 10, 138, 56);
			Place(output, naming, null, 70, 134, 356);
			naming.Items.AddRange(namingNames);
			naming.SelectedIndex = 0;
			Place(output, new Label(), "Suffix", 10, 166, 56);
			Place(output, suffix, string.Empty, 70, 163, 150);

			RoundedPanel finishing = Group(this, "Finishing", 456, 212, 436, 112);
			Place(finishing, resize, "Resize to", 10, 24, 84);
			Place(finishing, longEdge, null, 96, 22, 64);
			Place(finishing, new Label(), "x", 164, 26, 14);
			Place(finishing, shortEdge, null, 180, 22, 64);
			Place(finishing, proportional, "Short edge in proportion", 252, 24, 180);
			foreach (UpDownControl edge in new[] { longEdge, shortEdge })
			{
				edge.Minimum = 1;
				edge.Maximum = 20000;
			}
			resize.Checked = RegistryAccess.BatchSettings.ResizeOutput;
			// Saved sizes below 1 become 1, the edges' minimum.
			longEdge.Value = Math.Max(1, RegistryAccess.BatchSettings.ResizeOutputWidth);
			shortEdge.Value = Math.Max(1, RegistryAccess.BatchSettings.ResizeOutputHeight);
			proportional.Checked = RegistryAccess.BatchSettings.ResizeOutputProportionally;
			Place(finishing, new Label(), "Sharpen: amount, radius, threshold", 10, 54, 230);
			Place(finishing, sharpenAmount, null, 244, 50, 56);
			Place(finishing, sharpenRadius, null, 304, 50, 56);
			Place(finishing, sharpenThreshold, null, 364, 50, 56);
			sharpenAmount.Maximum = 500;
			sharpenRadius.DecimalPlaces = 1;
			sharpenRadius.Increment = 0.5m;
			sharpenRadius.Maximum = 10;
			sharpenThreshold.Maximum = 255;
			Place(finishing, new Label(), "Contrast (high, light, shadow, dark)", 10, 84, 206);
			// Four boxes, 54 pixels apart from x = 216; StartBatch reads them in the label's
			// order: highlights, lights, shadows, darks.
			for (int i = 0; i < contrast.Length; i++)
			{
				Place(finishing, contrast[i], null, 216 + i * 54, 80, 50);
				contrast[i].Maximum = 100;
			}

			Place(this, log, null, 456, 332, 436);
			log.Height = 262;
			Place(this, setProgress, null, 456, 600, 436);
			Place(this, batchProgress, null, 456, 626, 436);
			Place(this, start, "Start", 600, 660, 90);
			Place(this, stop, "Stop", 698, 660, 90);
			Place(this, close, "Close", 796, 660, 90);
			start.Click += delegate { StartBatch(); };
			stop.Click += delegate { if (batch != null) batch.StopBatch(); };
			close.Click += delegate { Close(); };
			stop.Enabled = false;
			// The change handlers were attached after the first values were set, so the first
			// count has to be shown here.
			ShowSets();
		}

		private void ChooseFolder(TextBox box)
		{
			// The dialog opens at the box's current path; on cancel the box keeps its text.
			using (FolderBrowserDialog dialog = new FolderBrowserDialog())
			{
				dialog.SelectedPath = box.Text;
				if (dialog.ShowDialog(this) == DialogResult.OK)
					box.Text = dialog.SelectedPath;
			}
		}

		private void ChooseFiles()
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = MiscUtils.GetImagesFiterString();
				dialog.Multiselect = true;
				dialog.InitialDirectory = sourceFolder.Text;
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				files = dialog.FileNames;
				// Sorted with NaturalComparer, the same order InputImages gives a folder, so sets
				// follow the names.
				Array.Sort(files, new NaturalComparer());
				chosenFiles.Text = string.Format("{0} files", files.Length);
				// Checking fromFiles recounts through CheckedChanged only when it was unchecked;
				// the ShowSets below covers a new choice made while it was already checked.
				fromFiles.Checked = true;
				ShowSets();
			}
		}

		/// <summary>The images to process, in name order: the chosen files, or the image files of the folder.</summary>
		private string[] InputImages()
		{
			// Returns the files field itself, not a copy.
			if (fromFiles.Checked)
				return files;
			// A missing folder, or an empty path, gives no images and so zero sets.
			if (!Directory.Exists(sourceFolder.Text))
				return new string[0];
			List<string> images = new List<string>();
			// Directory.GetFiles lists only the folder's top level; each file is kept by its
			// extension alone.
			foreach (string f in Directory.GetFiles(sourceFolder.Text))
				if (FileUtils.IsImageExtension(FileUtils.GetFileExtension(f)))
					images.Add(f);
			images.Sort(new NaturalComparer());
			return images.ToArray();
		}

		/// <summary>
		/// The number of images in each set: imagesPerSet at a time (the last set takes what is left), or, by exposures,
		/// a set ends before an image whose exposure (EXIF time, aperture and ISO) one of the set's has, or once it holds
		/// autoMax images. Images without EXIF exposures count as all different.
		/// </summary>
		private int[] Sets(string[] images)
		{
			List<int> sets = new List<int>();
			if (perSet.Checked)
			{
				// Fixed size: steps through the images n at a time; e.g. 7 images, 3 per set: i =
				// 0, 3, 6 give 3, 3 and min(3, 1) = 1, so [3, 3, 1].
				for (int i = 0; i < images.Length; i += (int)imagesPerSet.Value)
					sets.Add(Math.Min((int)imagesPerSet.Value, images.Length - i));
				return sets.ToArray();
			}
			List<string> exposures = new List<string>();
			foreach (string image in images)
			{
				string exposure;
				using (PhotoImage photo = new PhotoImage(image, false))
				{
					int[] exif = photo.ExifBuffer;
					// The key is built from EXIF entries 0, 1, 2, 3 and 5; with no buffer, or
					// those entries all zero, the image's path is the key instead.
					exposure = exif == null || (exif[0] == 0 && exif[1] == 0 && exif[2] == 0 && exif[3] == 0 && exif[5] == 0)
						? image : string.Format("{0}/{1} {2}/{3} {4}", exif[0], exif[1], exif[2], exif[3], exif[5]);
				}
				// A repeat of an exposure already in the current set, or a full set, closes the
				// set before this image, which starts the next; e.g. exposures A B C A B C give
				// [3, 3] with autoMax 5 and [2, 2, 2] with autoMax 2.
				if (exposures.Contains(exposure) || exposures.Count == (int)autoMax.Value)
				{
					sets.Add(exposures.Count);
					exposures.Clear();
				}
				exposures.Add(exposure);
			}
			// Adds the last, unfinished set; with no images the result is empty.
			if (exposures.Count > 0)
				sets.Add(exposures.Count);
			return sets.ToArray();
		}

		private void ShowSets()
		{
			string[] images = InputImages();
			// Sets is skipped for an empty list, so zero images show zero sets without opening any
			// file.
			setsInfo.Text = string.Format("{0} images in {1} sets", images.Length, images.Length == 0 ? 0 : Sets(images).Length);
		}

		/// <summary>The preset chosen above, in the list of presets the batch applies.</summary>
		private void AddPreset()
		{
			// Nothing is added without a selected entry; adding the same preset twice gives two
			// entries.
			PresetComboMenuItem item = presetChooser.SelectedMenuItem;
			if (item == null) return;
			CustomSettings preset = new CustomSettings();
			preset.Name = presetChooser.SelectedName;
			preset.ProcessingMethod = item.ProcessingMethod;
			if (item.IsBuiltin)
			{
				preset.Type = CustomSettings.SettingsType.BuiltInPreset;
				preset.Settings = item.Settings;
				preset.FileName = item.FileName;
				// The default tone-mapping presets come without values (ToneMappingSettings sets none for a built-in
				// without a file): they take their method's defaults.
				if (preset.FileName == null && item.Settings is ToneMappingSettings)
					preset.Settings = new ToneMappingSettings(((ToneMappingSettings)item.Settings).Method, XmpSettings.ESettingsType.Default);
				// Averaging and automatic fusion are named, not filed: the batch passes them by these names.
				if (preset.FileName == null && (preset.Name == LocalText.TextTxtAve || preset.Name == LocalText.TextPresetThumbnailsFusionAuto))
					preset.FileName = preset.Name;
			}
			else
			{
				preset.Type = CustomSettings.SettingsType.CustomPreset;
				// A custom preset goes by its file; Settings is not assigned in this branch.
				preset.FileName = presetChooser.SelectedFileName;
			}
			chosenPresets.Items.Add(preset);
		}

		private void Log(string text)
		{
			// Each line of a multi-line message becomes its own entry; TopIndex then scrolls to
			// the newest.
			foreach (string line in text.Split('\n'))
				log.Items.Add(line);
			log.TopIndex = Math.Max(0, log.Items.Count - 1);
		}

		private void StartBatch()
		{
			string[] images = InputImages();
			if (images.Length == 0)
			{
				Log("No images to process.");
				return;
			}
			List<CustomSettings> presets = new List<CustomSettings>();
			// Copied in display order, which is the order the batch gets the presets.
			foreach (CustomSettings preset in chosenPresets.Items)
				presets.Add(preset);
			// Choices are stored before the run starts, so they are kept even if the batch fails
			// or is stopped.
			SaveChoices();

			// A fresh processor for each run; the settings below are copied once from the
			// controls, so edits during the run don't reach it.
			batch = new BatchProcessor();
			batch.InputImages = images;
			batch.NumberOfImagesInSet = Sets(images);
			batch.InputPresets = presets;
			batch.GenerateHdrOnly = hdrOnly.Checked;
			batch.OutputPath = outputFolder.Text;
			batch.OutputRelativeToSource = relative.Checked;
			// Format index 0 is JPEG; 1 and 2 are both TIFF, told apart by LdrBits: 16 for index
			// 2, 0 for index 1.
			batch.LdrSaveType = format.SelectedIndex == 0 ? EImageFormatType.Jpeg : EImageFormatType.Tiff;
			batch.LdrBits = format.SelectedIndex == 2 ? 16 : 0;
			batch.JpegQuality = (int)jpegQuality.Value;
			batch.DeleteHdr = !keepHdr.Checked;
			batch.HdrSaveType = hdrFormat.SelectedIndex == 1 ? EImageFormatType.Exr : EImageFormatType.HdrFormat;
			batch.NamingType = namingTypes[naming.SelectedIndex];
			batch.NamingSuffix = suffix.Text;
			batch.AlignImages = align.Checked;
			batch.AlignmentType = alignmentTypes[Math.Max(0, alignment.SelectedIndex)];
			batch.NoCrop = !crop.Checked;
			batch.SaveAlignedOutput = saveAligned.Checked;
			// Without Resize the size properties are not set, so the processor keeps its own
			// values.
			if (resize.Checked)
			{
				batch.ResizeLongEdge = (int)longEdge.Value;
				batch.ResizeShortEdge = (int)shortEdge.Value;
				batch.ResizeShortEdgeProportionally = proportional.Checked;
			}
			batch.SharpenAmount = (int)sharpenAmount.Value;
			batch.SharpenRadius = (float)sharpenRadius.Value;
			batch.SharpenThreshold = (int)sharpenThreshold.Value;
			batch.ContrastHighlights = (int)contrast[0].Value;
			batch.ContrastLights = (int)contrast[1].Value;
			batch.ContrastShadows = (int)contrast[2].Value;
			batch.ContrastDarks = (int)contrast[3].Value;
			HdrSettings hdr = new HdrSettings();
			// The output colour space is not on the form; it comes from the saved batch settings.
			hdr.OutputColorSpace = (int)RegistryAccess.BatchSettings.DefaultBatchColorProfile;
			hdr.DeghostingEnabled = ghosts.Checked;
			hdr.DeghostingStrength = (int)ghostStrength.Value;
			hdr.ReduceNoise = noiseTypes[Math.Max(0, noise.SelectedIndex)];
			hdr.NoiseReductionStrength = (int)noiseStrength.Value;
			hdr.ReduceChromaticAberrations = reduceCA.Checked;
			batch.HdrGenerationSettings = hdr;

			// The handlers are attached to this local, so they stay tied to this run's processor.
			BatchProcessor running = batch;
			running.BatchProgressing += delegate(string text, ELoggingType type)
			{
				// Messages of any logging type other than Normal are indented by four spaces;
				// BeginInvoke queues each update on the form's thread.
				BeginInvoke((MethodInvoker)delegate { Log(type == ELoggingType.Normal ? text : "    " + text); });
			};
			running.BatchProgressedLocally += delegate(int value, int max) { BeginInvoke((MethodInvoker)delegate { ShowProgress(setProgress, value, max); }); };
			running.BatchProgressedGlobally += delegate(int value, int max) { BeginInvoke((MethodInvoker)delegate { ShowProgress(batchProgress, value, max); }); };
			running.BatchFinished += delegate(bool cancelled)
			{
				BeginInvoke((MethodInvoker)delegate
				{
					// Clearing batch stops Stop and closing from reaching the finished processor;
					// the buttons return to their idle state.
					batch = null;
					start.Enabled = true;
					stop.Enabled = false;
				});
			};
			// The log is cleared and the buttons switched before the run starts, so this run's
			// messages land in an empty log.
			log.Items.Clear();
			start.Enabled = false;
			stop.Enabled = true;
			running.StartBatch();
		}

		private static void ShowProgress(ProgressBar bar, int value, int max)
		{
			// Maximum is set first and the value clamped into 0..Maximum, since ProgressBar.Value
			// throws outside its range; e.g. max 0 becomes 1, and value 150 of 100 shows 100.
			bar.Maximum = Math.Max(1, max);
			bar.Value = Math.Max(0, Math.Min(bar.Maximum, value));
		}

		/// <summary>The window's choices, for the next batch.</summary>
		private void SaveChoices()
		{
			RegistryAccess.BatchSettings.SourcePath = sourceFolder.Text;
			RegistryAccess.BatchSettings.DestinationPath = outputFolder.Text;
			RegistryAccess.BatchSettings.FrameCount = (int)imagesPerSet.Value;
			RegistryAccess.BatchSettings.AutoBracketMax = (int)autoMax.Value;
			// Relies on the format entries being in ldrFormats' order, so the index maps back to
			// the saved type.
			RegistryAccess.BatchSettings.SaveAs = ConvertForm.ldrFormats[format.SelectedIndex];
			RegistryAccess.BatchSettings.JpegQuality = (int)jpegQuality.Value;
			RegistryAccess.BatchSettings.SaveHdrImageAs = hdrFormat.SelectedIndex == 1 ? EImageFormatType.Exr : EImageFormatType.Hdr;
			RegistryAccess.BatchSettings.DoRemoveHdr = !keepHdr.Checked;
			RegistryAccess.BatchSettings.DoAlign = align.Checked;
			RegistryAccess.BatchSettings.ReduceCA = reduceCA.Checked;
			RegistryAccess.BatchSettings.ResizeOutput = resize.Checked;
			RegistryAccess.BatchSettings.ResizeOutputWidth = (int)longEdge.Value;
			RegistryAccess.BatchSettings.ResizeOutputHeight = (int)shortEdge.Value;
			RegistryAccess.BatchSettings.ResizeOutputProportionally = proportional.Checked;
			// A null name leaves the stored last preset as it was.
			if (presetChooser.SelectedName != null)
				RegistryAccess.BatchSettings.LastUsedPreset = presetChooser.SelectedName;
			if (chosenPresets.Items.Count > 0)
			{
				// The menu's "previous session" entry: the last preset's file, or averaging and automatic fusion by name.
				CustomSettings last = (CustomSettings)chosenPresets.Items[chosenPresets.Items.Count - 1];
				// A built-in default preset has no file name, so it leaves LastSettingsUsed as it
				// was.
				if (last.FileName != null)
					RegistryAccess.LastSettingsUsed = last.FileName;
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// A running batch is asked to stop before the form closes.
			if (batch != null)
				batch.StopBatch();
			base.OnFormClosing(e);
		}
	}
}
