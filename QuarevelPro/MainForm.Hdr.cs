/*
 * Merges the opened images into one HDR image. OpenMergeToHdr checks that there are at least two
 * images of one size, loads the options from the registry into an HdrSettings, lets HdrMergeDialog
 * edit them, saves them back and builds an HdrGenerator with MakeHdrGenerator. The generator runs
 * on its own thread: ShowProgress relays its progress to the toolbar and the task bar, and its
 * completion callback hands MergeToHdrDone to the UI thread. Only one merge runs at a time,
 * because hdrGenerator is set only while a merge is running, and hdrResult keeps the last HDR
 * image until the next merge replaces it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Controls;
using Quarevel.Utils;
using static QuarevelPro.DialogLayout;

namespace QuarevelPro
{
	/// <summary>
	/// Process > Merge to HDR: a dialog with the options of HdrSettings, read from and saved to the GenerateHDR section
	/// of the registry, then an HdrGenerator merging the opened images' files on its own thread, its progress in the
	/// toolbar. The HDR image is shown and saves through File > Save As (.hdr, .exr).
	/// </summary>
	public partial class MainForm
	{
		private const string HdrSection = RegistryAccess.GenerateHDRSection;

		/// <summary>
		/// Non-null only from the start of a merge until MergeToHdrDone, which acts as the guard
		/// against a second merge.
		/// </summary>
		private HdrGenerator hdrGenerator;
		/// <summary>
		/// The image shown after the last merge, disposed when a newer merge result takes its
		/// place.
		/// </summary>
		private PhotoImage hdrResult;

		private void AddHdrMenu()
		{
			TopMenu("&Process").DropDownItems.Add("&Merge to HDR...", null, delegate { OpenMergeToHdr(); });
		}

		private void OpenMergeToHdr()
		{
			// A merge is already running, so the menu item does nothing.
			if (hdrGenerator != null) return;
			try
			{
				// Checking before the dialog opens spares the user from setting options for inputs
				// that would be refused.
				CheckHdrInputs(images.ToArray());
			}
			catch (Exception e)
			{
				ShowError(e, null);
				return;
			}
			// The dialog writes into this same object, so after OK these settings hold the user's
			// choices.
			HdrSettings settings = ReadHdrSettings();
			using (HdrMergeDialog dialog = new HdrMergeDialog(settings))
			{
				// Cancel returns here, before anything is saved or started.
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
			}
			SaveHdrSettings(settings);
			try
			{
				// Builds the generator here; any exception from loading the files leaves
				// hdrGenerator null, so a later merge can still start.
				hdrGenerator = MakeHdrGenerator(images.ToArray(), settings);
			}
			catch (Exception e)
			{
				ShowError(e, null);
				return;
			}
			// The callback captures this local rather than the field, so it still refers to this
			// generator once MergeToHdrDone has cleared the field.
			HdrGenerator generator = hdrGenerator;
			ShowProgress(generator);
			generator.StartProcess(delegate(IProcess process, EProcessDoneState state)
			{
				// The callback runs on the generator's thread, and BeginInvoke moves the rest of
				// the work onto the UI thread.
				BeginInvoke((MethodInvoker)delegate { MergeToHdrDone(generator, state); });
			});
		}

		/// <summary>The progress the process reports, in the toolbar and the task bar, until TaskFinished.</summary>
		private void ShowProgress(PhotoProcessor process)
		{
			// The handler is called on the process thread: the task bar is updated there, and the
			// status text through BeginInvoke.
			process.ProgressMeter.NotifyProgress += delegate(string text, int progress, int total)
			{
				GlobalProgressNotifier.Instance.SetTaskProgress(process, progress, total);
				// Integer percentage, e.g. 3 of 8 gives 300/8 = 37%, and anything above 100 is
				// capped at 100. When total is 0 only the text is shown, which avoids dividing by
				// zero.
				BeginInvoke((MethodInvoker)delegate { status.Text = total > 0 ? string.Format("{0} {1}%", text, Math.Min(100, 100 * progress / total)) : text; });
			};
		}

		/// <summary>
		/// An HdrGenerator for the files of the photos with these settings. The exposures come from the EXIF data; where
		/// it is missing (or settings.ForceEvSpacing is 2) they are guessed from the photos' medians, settings.DefaultEV
		/// stops apart (0: measured), and where every photo has the same EXIF values the generator guesses them.
		/// </summary>
		public static HdrGenerator MakeHdrGenerator(PhotoImage[] photos, HdrSettings settings)
		{
			// The method is public, so it repeats the checks for callers that reach it directly.
			CheckHdrInputs(photos);
			string[] fileNames = new string[photos.Length];
			for (int i = 0; i < photos.Length; i++)
				fileNames[i] = photos[i].FileName;
			HdrGenerator generator = new HdrGenerator();
			generator.LoadInputPhotos(fileNames);
			generator.ApplySettings(settings);
			// Three cases: missing EXIF or a forced spacing gives computed exposures, Different
			// turns on GuessMultipleEV, and any other result leaves the EXIF exposures to the
			// generator.
			EExposureInfo exposureInfo = generator.ExifMissing();
			if (exposureInfo == EExposureInfo.ExifMissing || settings.ForceEvSpacing == 2)
			{
				int[] medians = new int[photos.Length];
				for (int i = 0; i < photos.Length; i++)
				{
					PhotoImage p = photos[i];
					// A buffer loaded here is not released by this method.
					if (!p.HasBuffer) p.LoadBuffer();
					// Takes the first value of GetImageMedian's result, giving one median per
					// photo.
					medians[i] = InteropWrapper.GetImageMedian(1, p.Width, p.Height, p.RowStride, p.SamplesPerPixel, p.BitsPerSample, p.ImageBuffer)[0];
				}
				float[] exposures = new float[photos.Length];
				// GuessEV fills exposures from the medians using the DefaultEV spacing, and
				// SetDelta hands them to the generator.
				InteropWrapper.GuessEV(false, photos.Length, settings.DefaultEV, medians, exposures);
				generator.SetDelta(exposures);
			}
			else if (exposureInfo == EExposureInfo.Different)
				generator.GuessMultipleEV = true;
			return generator;
		}

		/// <summary>Throws the code's message when there are fewer than two photos or they differ in size.</summary>
		private static void CheckHdrInputs(PhotoImage[] photos)
		{
			// The generator merges a single photo too; the window asks for bracketed exposures.
			if (photos.Length < 2)
				throw new QuarevelException(LocalText.TextMsgErrProcessNoImages);
			// Each photo is compared with the first. For 4000x3000, 4000x3000 and 3000x4000, the
			// third throws TextMsgErrDim.
			CheckSameSize(photos);
		}

		/// <summary>Throws the code's message when the photos differ in size.</summary>
		private static void CheckSameSize(PhotoImage[] photos)
		{
			// The generator and the blender check no sizes and would stack differing images as if they were one size.
			foreach (PhotoImage p in photos)
				if (p.Width != photos[0].Width || p.Height != photos[0].Height)
					throw new QuarevelException(LocalText.TextMsgErrDim);
		}

		private void MergeToHdrDone(HdrGenerator generator, EProcessDoneState state)
		{
			// Cleared first, so that a new merge may start even if the steps below throw.
			hdrGenerator = null;
			// The task bar entry is closed in every case and is marked a success only on
			// COMPLETED.
			GlobalProgressNotifier.Instance.TaskFinished(generator, state == EProcessDoneState.COMPLETED);
			if (state == EProcessDoneState.COMPLETED && generator.OutputPhoto != null)
			{
				// The new image is shown before the old one is disposed.
				PhotoImage old = hdrResult;
				hdrResult = generator.OutputPhoto;
				ShowImage(hdrResult);
				if (old != null) old.Dispose();
			}
			else if (state == EProcessDoneState.EXCEPTION)
			{
				// Clears the progress text that ShowProgress left. Any other end state, or a
				// completion with no output, changes neither the image nor the text.
				status.Text = string.Empty;
				ShowError(generator.LastException, null);
			}
			// The generator frees its low resolution copy of the inputs only with its output, which the view keeps.
			generator.LowResInputPhotosBuffer = null;
			generator.Dispose();
		}

		/// <summary>The options of the last merge, as the GenerateHDR section of the registry holds them.</summary>
		public static HdrSettings ReadHdrSettings()
		{
			HdrSettings settings = new HdrSettings();
			// Any stored value other than Align means no alignment.
			settings.AlignImages = RegistryAccess.CombinationSettings.GetNeedAlignment(HdrSection) == (int)eNeedAlignment.Align;
			// The registry tells rotation from rotation with perspective; the generator turns them with FullRotation
			// and SimplifiedRotation (which asks for the perspective).
			EAlignmentType alignment = RegistryAccess.CombinationSettings.GetAlignmentType(HdrSection);
			// Translation stays Translation, Rotation becomes FullRotation, and every other stored
			// type becomes SimplifiedRotation.
			settings.AlignmentType = alignment == EAlignmentType.Translation ? EAlignmentType.Translation : alignment == EAlignmentType.Rotation ? EAlignmentType.FullRotation : EAlignmentType.SimplifiedRotation;
			// Stored as a whole percent, so 10 reads back as 0.1.
			settings.AlignmentMaxShiftProportion = RegistryAccess.CombinationSettings.GetAlignmentMaxShiftPercent(HdrSection) / 100f;
			// Stored as NoCrop, the opposite of the setting: 0 means crop.
			settings.AlignmentCrop = RegistryAccess.CombinationSettings.GetNoCrop(HdrSection) == 0;
			// Any stored value other than NoReduction turns ghost removal on.
			settings.GhostingType = RegistryAccess.CombinationSettings.GetNeedGhostingReduction(HdrSection) != (int)eNeedGhostingReduction.NoReduction ? EGhostingType.DetectAndRemove : EGhostingType.None;
			settings.GhostingDetection = (EGhostingDetection)(int)RegistryAccess.CombinationSettings.GetGhostingDetection(HdrSection);
			settings.CurveType = (ECurveType)RegistryAccess.CombinationSettings.GetCurveType(HdrSection);
			settings.ReduceChromaticAberrations = RegistryAccess.CombinationSettings.GetCorrectCA(HdrSection);
			settings.ReduceNoise = RegistryAccess.CombinationSettings.GetReduceNoise(HdrSection);
			settings.NoiseReductionStrength = RegistryAccess.CombinationSettings.GetNoiseReductionStrength(HdrSection);
			// Nothing saves ForceEvSpacing, so it starts at 1 on every read and the dialog's "use
			// it even when EXIF data is there" box opens unchecked.
			settings.ForceEvSpacing = 1;
			return settings;
		}

		public static void SaveHdrSettings(HdrSettings settings)
		{
			// The inverse of ReadHdrSettings: each value is written in the form its reader
			// expects.
			RegistryAccess.CombinationSettings.SetNeedAlignment(HdrSection, settings.AlignImages ? (int)eNeedAlignment.Align : 1);
			// The three alignment types are stored as a base type plus a perspective flag.
			// SimplifiedRotation saves as Rotation with perspective set.
			RegistryAccess.CombinationSettings.SetAlignmentBaseType(HdrSection, settings.AlignmentType == EAlignmentType.Translation ? EAlignmentType.Translation : EAlignmentType.Rotation);
			RegistryAccess.CombinationSettings.SetAlignmentPerspective(HdrSection, settings.AlignmentType == EAlignmentType.SimplifiedRotation);
			// Rounded back to a whole percent, so 0.1 is written as 10.
			RegistryAccess.CombinationSettings.SetAlignmentMaxShiftPercent(HdrSection, (int)Math.Round(settings.AlignmentMaxShiftProportion * 100));
			RegistryAccess.CombinationSettings.SetNoCrop(HdrSection, settings.AlignmentCrop ? 0 : 1);
			RegistryAccess.CombinationSettings.SetNeedGhostingReduction(HdrSection, settings.GhostingType == EGhostingType.None ? (int)eNeedGhostingReduction.NoReduction : 1);
			RegistryAccess.CombinationSettings.SetGhostingDetection(HdrSection, (float)(int)settings.GhostingDetection);
			RegistryAccess.CombinationSettings.SetCurveType(HdrSection, settings.CurveTypeInt);
			RegistryAccess.CombinationSettings.SetCorrectCA(HdrSection, settings.ReduceChromaticAberrations);
			RegistryAccess.CombinationSettings.SetReduceNoise(HdrSection, settings.ReduceNoise);
			RegistryAccess.CombinationSettings.SetNoiseReductionStrength(HdrSection, settings.NoiseReductionStrength);
		}

		/// <summary>The options of Merge to HDR, written into the HdrSettings it is given when Merge is pressed.</summary>
		private class HdrMergeDialog : KForm
		{
			/// <summary>
			/// noiseTypes and noiseNames, and likewise curveTypes and curveNames, are matched by
			/// position: a combo box index picks the enum at the same index, so each pair must keep
			/// the same order and length.
			/// </summary>
			private static readonly ENoiseReductionType[] noiseTypes = { ENoiseReductionType.None, ENoiseReductionType.StandardAuto, ENoiseReductionType.DenoiseAllImages, ENoiseReductionType.DenoiseOnlyEvenImages, ENoiseReductionType.ReduceChromaticNoiseSmart };
			private static readonly string[] noiseNames = { "None", "All source images", "The darker source images", "The darker source images, one more", "Colour noise of the HDR image" };
			private static readonly ECurveType[] curveTypes = { ECurveType.Auto, ECurveType.Linear, ECurveType.FromImage };
			private static readonly string[] curveNames = { "Measured from the images", "Linear", "From the images' colour profile" };

			private readonly HdrSettings settings;
			private readonly KCheckBox align = new KCheckBox(), crop = new KCheckBox(), ghosts = new KCheckBox(), reduceCA = new KCheckBox(), forceSpacing = new KCheckBox();
			private readonly KRadioButton translation = new KRadioButton(), rotation = new KRadioButton(), perspective = new KRadioButton();
			private readonly UpDownControl maxShift = new UpDownControl(), noiseStrength = new UpDownControl(), evSpacing = new UpDownControl();
			private readonly KComboBox detection = new KComboBox(), noise = new KComboBox(), curve = new KComboBox();

			public HdrMergeDialog(HdrSettings settings)
			{
				// A reference, not a copy, so Apply changes the caller's object.
				this.settings = settings;
				Text = "Merge to HDR";
				ClientSize = new Size(460, 470);
				StartPosition = FormStartPosition.CenterParent;

				// Each group is full width at its own top, and the tops step down the dialog.
				RoundedPanel alignment = Group("Alignment", 8, 96);
				Place(alignment, align, "Align the images", 10, 24, 200);
				Place(alignment, translation, "Shift", 30, 46, 70);
				Place(alignment, rotation, "Shift and turn", 104, 46, 120);
				Place(alignment, perspective, "Shift, turn, perspective", 228, 46, 200);
				Place(alignment, crop, "Crop to what all images cover", 10, 70, 230);
				Place(alignment, new Label(), "Largest shift (%)", 250, 72, 110);
				Place(alignment, maxShift, null, 364, 70, 60);
				maxShift.Minimum = 1;
				maxShift.Maximum = 50;
				align.Checked = settings.AlignImages;
				translation.Checked = settings.AlignmentType == EAlignmentType.Translation;
				rotation.Checked = settings.AlignmentType == EAlignmentType.FullRotation;
				perspective.Checked = settings.AlignmentType == EAlignmentType.SimplifiedRotation;
				crop.Checked = settings.AlignmentCrop;
				// The stored proportion is clamped to the field's range, so 0.6 shows as 50.
				maxShift.Value = Math.Max(1, Math.Min(50, (int)Math.Round(settings.AlignmentMaxShiftProportion * 100)));

				RoundedPanel ghosting = Group("Ghosts", 110, 56);
				Place(ghosting, ghosts, "Detect and remove ghosts", 10, 24, 200);
				Place(ghosting, new Label(), "Detection", 214, 26, 70);
				Place(ghosting, detection, null, 288, 22, 150);
				detection.Items.AddRange(new object[] { "Normal", "High", "Highest" });
				ghosts.Checked = settings.GhostingType != EGhostingType.None;
				// Clamped to the three listed entries, and Apply casts the chosen index straight
				// back to EGhostingDetection.
				detection.SelectedIndex = Math.Max(0, Math.Min(2, (int)settings.GhostingDetection));

				RoundedPanel cleaning = Group("Noise and chromatic aberrations", 172, 80);
				Place(cleaning, new Label(), "Reduce noise of", 10, 26, 110);
				Place(cleaning, noise, null, 122, 22, 200);
				Place(cleaning, new Label(), "Strength", 328, 26, 60);
				Place(cleaning, noiseStrength, null, 384, 22, 54);
				Place(cleaning, reduceCA, "Reduce chromatic aberrations", 10, 50, 260);
				noise.Items.AddRange(noiseNames);
				noise.DropDownWidth = 260;
				// An unlisted value gives IndexOf -1, which Math.Max turns into the first entry,
				// None.
				noise.SelectedIndex = Math.Max(0, Array.IndexOf(noiseTypes, settings.ReduceNoise));
				noiseStrength.Minimum = 0;
				noiseStrength.Maximum = 100;
				noiseStrength.Value = Math.Max(0, Math.Min(100, settings.NoiseReductionStrength));
				reduceCA.Checked = settings.ReduceChromaticAberrations;

				RoundedPanel response = Group("Response curve", 258, 56);
				Place(response, curve, null, 10, 22, 260);
				curve.Items.AddRange(curveNames);
				// As with noise, an unlisted curve type selects the first entry, Auto.
				curve.SelectedIndex = Math.Max(0, Array.IndexOf(curveTypes, settings.CurveType));

				RoundedPanel exposure = Group("Exposure values where EXIF data is missing", 320, 80);
				Place(exposure, new Label(), "Spacing (EV, 0: measure)", 10, 26, 170);
				Place(exposure, evSpacing, null, 184, 22, 60);
				Place(exposure, forceSpacing, "Use it even when EXIF data is there", 10, 50, 280);
				evSpacing.DecimalPlaces = 1;
				evSpacing.Increment = 0.3m;
				evSpacing.Minimum = 0;
				evSpacing.Maximum = 4;
				// DefaultEV is clamped to 0..4 so that setting Value cannot fall outside the
				// field's range.
				evSpacing.Value = (decimal)Math.Max(0, Math.Min(4, settings.DefaultEV));
				forceSpacing.Checked = settings.ForceEvSpacing == 2;

				KButton merge = new KButton(ECustomControlType.ePushButton);
				merge.Text = "Merge";
				merge.Bounds = new Rectangle(264, 408, 90, 28);
				// Apply must run before DialogResult is set, because setting it closes the modal
				// dialog.
				merge.Click += delegate { Apply(); DialogResult = DialogResult.OK; };
				KButton cancel = new KButton(ECustomControlType.ePushButton);
				cancel.Text = "Cancel";
				cancel.Bounds = new Rectangle(362, 408, 90, 28);
				// Cancel closes without Apply, so the caller's settings stay untouched.
				cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
				Controls.Add(merge);
				Controls.Add(cancel);
				AcceptButton = merge;
			}

			private RoundedPanel Group(string title, int top, int height)
			{
				return DialogLayout.Group(this, title, 8, top, 444, height);
			}

			private void Apply()
			{
				settings.AlignImages = align.Checked;
				// If neither the first nor the second radio button is checked, including when none
				// is, the type is SimplifiedRotation.
				settings.AlignmentType = translation.Checked ? EAlignmentType.Translation : rotation.Checked ? EAlignmentType.FullRotation : EAlignmentType.SimplifiedRotation;
				settings.AlignmentCrop = crop.Checked;
				settings.AlignmentMaxShiftProportion = (float)maxShift.Value / 100f;
				settings.GhostingType = ghosts.Checked ? EGhostingType.DetectAndRemove : EGhostingType.None;
				settings.GhostingDetection = (EGhostingDetection)detection.SelectedIndex;
				// Math.Max keeps an index of -1, meaning nothing selected, from reading outside
				// the array.
				settings.ReduceNoise = noiseTypes[Math.Max(0, noise.SelectedIndex)];
				settings.NoiseReductionStrength = (int)noiseStrength.Value;
				settings.ReduceChromaticAberrations = reduceCA.Checked;
				settings.CurveType = curveTypes[Math.Max(0, curve.SelectedIndex)];
				settings.DefaultEV = (float)evSpacing.Value;
				// 2 forces the guessed spacing even when EXIF data is present, which
				// MakeHdrGenerator tests for.
				settings.ForceEvSpacing = forceSpacing.Checked ? 2 : 1;
			}
		}
	}
}
