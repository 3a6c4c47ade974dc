/*
 * Converts a list of files on a background thread, one conversion type per run, reporting to the
 * log and a progress bar. StartConversion checks and stores the choices, sorts out large HDR
 * files, and starts a worker that first runs the rest through RunConverter, then each large file
 * through ToneMapLarge once per checked method. The stopped flag and the converter field are
 * shared between the UI thread and the worker: Stop and closing set the flag and stop the current
 * converter, and the worker checks the flag before each step. Each control update from the worker
 * goes through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Batch;
using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Controls;
using Quarevel.Utils;
using static QuarevelPro.DialogLayout;

namespace QuarevelPro
{
	/// <summary>
	/// File > Convert: single files converted by a Converter, one after another: HDR to LDR with the tone-mapping
	/// methods checked (each with the settings last used in Process > Tone Mapping), LDR or RAW to HDR, and watermark
	/// removal for a copy whose licence allows it. An HDR file the code counts as large (PhotoImage.IsLargeFile, from
	/// LargeFileTriggerMP) is tone-mapped through a LargeFileToneMapper instead.
	/// </summary>
	public class ConvertForm : KForm
	{
		/// <summary>
		/// Indexed like methodBoxes: box i stands for methods[i].
		/// </summary>
		private static readonly EToneMappingMethod[] methods = { EToneMappingMethod.DetailsEnhancer, EToneMappingMethod.ContrastOptimizer, EToneMappingMethod.ToneCompressor };
		/// <summary>
		/// In the order of the JPEG, TIFF 8 and TIFF 16 combo entries here and in BatchForm, which
		/// index it by their selection.
		/// </summary>
		internal static readonly EImageFormatType[] ldrFormats = { EImageFormatType.Jpeg, EImageFormatType.Tiff8, EImageFormatType.Tiff16 };

		private readonly KListBox inputs = new KListBox(), log = new KListBox();
		private readonly KRadioButton toLdr = new KRadioButton(), toHdr = new KRadioButton(), unwatermark = new KRadioButton();
		private readonly KCheckBox[] methodBoxes = { new KCheckBox(), new KCheckBox(), new KCheckBox() };
		private readonly KComboBox ldrFormat = new KComboBox(), hdrFormat = new KComboBox();
		private readonly UpDownControl jpegQuality = new UpDownControl();
		private readonly TextBox outputFolder = new TextBox();
		private readonly HelpLabel licenceNote = new HelpLabel();
		private readonly ProgressBar progress = new ProgressBar();
		private readonly KButton convert = new KButton(ECustomControlType.ePushButton), stop = new KButton(ECustomControlType.ePushButton), close = new KButton(ECustomControlType.ePushButton);
		private Converter converter;
		/// <summary>
		/// Written on the UI thread and read by the worker; volatile so the worker sees a Stop
		/// between files.
		/// </summary>
		private volatile bool stopped;

		public ConvertForm()
		{
			Text = "Convert";
			ClientSize = new Size(640, 650);
			StartPosition = FormStartPosition.CenterParent;

			RoundedPanel files = Group(this, "Files", 8, 8, 624, 150);
			Place(files, inputs, null, 10, 24, 500);
			inputs.Height = 116;
			Place(files, Button("Add...", delegate { AddFiles(); }), null, 520, 24, 94);
			Place(files, Button("Clear", delegate { inputs.Items.Clear(); }), null, 520, 56, 94);

			RoundedPanel type = Group(this, "Conversion", 8, 166, 624, 200);
			Place(type, toLdr, "HDR to LDR, tone-mapped with", 10, 24, 300);
			for (int i = 0; i < methods.Length; i++)
				Place(type, methodBoxes[i], LocalText.GetMethodName(methods[i]), 30 + i * 180, 50, 176);
			// Only the first and third boxes are restored from the saved settings; the middle one
			// starts unchecked.
			methodBoxes[0].Checked = RegistryAccess.SingleFileConvSettings.DoDetailsEnhancer;
			methodBoxes[2].Checked = RegistryAccess.SingleFileConvSettings.DoToneCompressor;
			Place(type, new Label(), "as", 30, 80, 24);
			Place(type, ldrFormat, null, 56, 76, 130);
			Place(type, new Label(), "JPEG quality", 196, 80, 90);
			Place(type, jpegQuality, null, 288, 76, 56);
			ldrFormat.Items.AddRange(new object[] { "JPEG", "TIFF 8 bits", "TIFF 16 bits" });
			// Saved indexes are clamped to the combo's range, 0..2 here and 0..1 for the HDR
			// formats.
			ldrFormat.SelectedIndex = Math.Max(0, Math.Min(2, RegistryAccess.SingleFileConvSettings.ToneMapOutputFormat));
			jpegQuality.Minimum = 1;
			jpegQuality.Maximum = 100;
			jpegQuality.Value = Math.Max(1, Math.Min(100, RegistryAccess.SingleFileConvSettings.JpegQuality));
			Place(type, toHdr, "LDR or RAW to HDR, as", 10, 112, 200);
			Place(type, hdrFormat, null, 214, 108, 150);
			hdrFormat.Items.AddRange(new object[] { "Radiance (.hdr)", "OpenEXR (.exr)" });
			hdrFormat.SelectedIndex = Math.Max(0, Math.Min(1, RegistryAccess.SingleFileConvSettings.ConvertRAWOutputFormat));
			Place(type, unwatermark, "Remove the watermark", 10, 144, 200);
			Place(type, licenceNote, string.Empty, 30, 170, 580);
			// The licence decides: an unregistered copy keeps its watermarks.
			unwatermark.Enabled = RegistrationController.CanRemoveWatermarks;
			if (!unwatermark.Enabled)
				licenceNote.Text = "Watermarks can only be removed by a registered copy (Help > Register).";
			toLdr.Checked = true;

			RoundedPanel output = Group(this, "Output folder", 8, 374, 624, 56);
			Place(output, outputFolder, RegistryAccess.SingleFileConvSettings.DestinationPath, 10, 24, 500);
			Place(output, Button("Browse...", delegate { ChooseFolder(); }), null, 520, 22, 94);

			Place(this, log, null, 8, 438, 624);
			log.Height = 110;
			Place(this, progress, null, 8, 554, 624);
			Place(this, convert, "Convert", 344, 586, 90);
			Place(this, stop, "Stop", 442, 586, 90);
			Place(this, close, "Close", 540, 586, 90);
			convert.Click += delegate { StartConversion(); };
			stop.Click += delegate
			{
				stopped = true;
				// Read once into a local because the worker thread assigns converter; the flag is
				// set first, so a converter published after this read still finds stopped set and
				// isn't started.
				Converter running = converter;
				if (running != null) running.StopBatch();
			};
			close.Click += delegate { Close(); };
			stop.Enabled = false;
		}

		private void AddFiles()
		{
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.Filter = MiscUtils.GetImagesFiterString();
				dialog.Multiselect = true;
				dialog.InitialDirectory = RegistryAccess.SingleFileConvSettings.SourcePath;
				if (dialog.ShowDialog(this) != DialogResult.OK) return;
				foreach (string f in dialog.FileNames)
					inputs.Items.Add(f);
				// After OK, FileNames holds at least one file; its folder becomes the next
				// starting folder.
				RegistryAccess.SingleFileConvSettings.SourcePath = Path.GetDirectoryName(dialog.FileNames[0]);
			}
		}

		private void ChooseFolder()
		{
			using (FolderBrowserDialog dialog = new FolderBrowserDialog())
			{
				dialog.SelectedPath = outputFolder.Text;
				if (dialog.ShowDialog(this) == DialogResult.OK)
					outputFolder.Text = dialog.SelectedPath;
			}
		}

		private void Log(string text)
		{
			foreach (string line in text.Split('\n'))
				log.Items.Add(line);
			log.TopIndex = Math.Max(0, log.Items.Count - 1);
		}

		private void StartConversion()
		{
			// Checks and stored settings happen only when there is something to convert.
			if (inputs.Items.Count == 0)
			{
				Log("No files to convert.");
				return;
			}
			EConvertType type = toLdr.Checked ? EConvertType.Hdr2Ldr : toHdr.Checked ? EConvertType.Ldr2Hdr : EConvertType.RemoveWatermark;
			List<EToneMappingMethod> checkedMethods = new List<EToneMappingMethod>();
			for (int i = 0; i < methods.Length; i++)
				if (methodBoxes[i].Checked)
					checkedMethods.Add(methods[i]);
			// Only HDR to LDR needs a method; the other types ignore the boxes.
			if (type == EConvertType.Hdr2Ldr && checkedMethods.Count == 0)
			{
				Log("Check a tone-mapping method.");
				return;
			}
			RegistryAccess.SingleFileConvSettings.DoDetailsEnhancer = methodBoxes[0].Checked;
			RegistryAccess.SingleFileConvSettings.DoToneCompressor = methodBoxes[2].Checked;
			RegistryAccess.SingleFileConvSettings.ToneMapOutputFormat = ldrFormat.SelectedIndex;
			RegistryAccess.SingleFileConvSettings.ConvertRAWOutputFormat = hdrFormat.SelectedIndex;
			RegistryAccess.SingleFileConvSettings.JpegQuality = (int)jpegQuality.Value;
			RegistryAccess.SingleFileConvSettings.DestinationPath = outputFolder.Text;

			// Large HDR files go through the large-file tone mapper, the others through one converter.
			List<string> files = new List<string>(), large = new List<string>();
			foreach (string f in inputs.Items)
			{
				bool isLarge = false;
				// Only HDR to LDR opens files to test their size; for the other types each file
				// goes to the converter.
				if (type == EConvertType.Hdr2Ldr)
					using (PhotoImage photo = new PhotoImage(f, false))
						isLarge = photo.IsLargeFile;
				(isLarge ? large : files).Add(f);
			}
			// Watermark removal also writes in the chosen LDR format. The values are read into
			// locals here so the worker reads no control itself.
			EImageFormatType format = type == EConvertType.Ldr2Hdr ? (hdrFormat.SelectedIndex == 1 ? EImageFormatType.Exr : EImageFormatType.Hdr) : ldrFormats[ldrFormat.SelectedIndex];
			string folder = outputFolder.Text;
			int quality = (int)jpegQuality.Value;

			log.Items.Clear();
			convert.Enabled = false;
			stop.Enabled = true;
			stopped = false;
			// The worker runs the normal files first, then each large file once per checked
			// method, checking stopped before each.
			Thread worker = new Thread(delegate()
			{
				try
				{
					if (files.Count > 0)
						RunConverter(type, files.ToArray(), checkedMethods, format, folder, quality);
					foreach (string f in large)
						foreach (EToneMappingMethod method in checkedMethods)
							if (!stopped)
								ToneMapLarge(f, method, format, folder);
					// The end message is logged here only when large files were tone-mapped and
					// the run wasn't stopped.
					if (large.Count > 0 && !stopped)
						BeginInvoke((MethodInvoker)delegate { Log(string.Format(LocalText.TextMsgBatchEnd, folder)); });
				}
				catch (Exception e)
				{
					// A failure ends the run with its message in the log; the remaining large
					// files are skipped.
					BeginInvoke((MethodInvoker)delegate { Log(e.Message); });
				}
				// Runs whether the run finished, failed or stopped: clears converter, restores the
				// buttons and notes a stop.
				BeginInvoke((MethodInvoker)delegate
				{
					converter = null;
					convert.Enabled = true;
					stop.Enabled = false;
					if (stopped)
						Log(LocalText.TextMsgBatchStop);
				});
			});
			// A background thread doesn't keep the process alive once the window and application
			// close.
			worker.IsBackground = true;
			worker.Start();
		}

		/// <summary>The files through a Converter, on this thread; its messages go to the log.</summary>
		private void RunConverter(EConvertType type, string[] files, List<EToneMappingMethod> checkedMethods, EImageFormatType format, string folder, int quality)
		{
			// A new converter per run, given all the files that aren't large at once.
			Converter running = new Converter();
			running.ConversionType = type;
			running.InputImages = files;
			running.OutputPath = folder;
			running.OutputImageFormat = format;
			running.JpegQuality = quality;
			running.DetailsEnhance = checkedMethods.Contains(EToneMappingMethod.DetailsEnhancer);
			running.ContrastOptimize = checkedMethods.Contains(EToneMappingMethod.ContrastOptimizer);
			running.ToneCompress = checkedMethods.Contains(EToneMappingMethod.ToneCompressor);
			running.DetailsEnhancerSettings = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, XmpSettings.ESettingsType.Sticky);
			running.ContrastOptimizerSettings = new ToneMappingSettings(EToneMappingMethod.ContrastOptimizer, XmpSettings.ESettingsType.Sticky);
			running.ToneCompressorSettings = new ToneMappingSettings(EToneMappingMethod.ToneCompressor, XmpSettings.ESettingsType.Sticky);
			running.BatchProgressing += delegate(string text, ELoggingType messageType)
			{
				// The converter's trace lines stay out of the log, except its failures.
				if (messageType != ELoggingType.Trace || text.Contains("failed"))
					BeginInvoke((MethodInvoker)delegate { Log(text); });
			};
			running.BatchProgressedGlobally += delegate(int value, int max)
			{
				BeginInvoke((MethodInvoker)delegate
				{
					progress.Maximum = Math.Max(1, max);
					progress.Value = Math.Max(0, Math.Min(progress.Maximum, value));
				});
			};
			// Published before the stopped check: as Stop sets the flag before reading converter,
			// either Stop finds this converter or this check finds the flag.
			converter = running;
			if (!stopped)
				running.StartBatchProcess();
		}

		/// <summary>A large HDR file tone-mapped with the method into the folder, named as the converter names its files.</summary>
		private void ToneMapLarge(string file, EToneMappingMethod method, EImageFormatType format, string folder)
		{
			// The output name gets _Enhancer, _Optimizer or _Compressor by method, so each
			// method's result of the same file has its own name.
			string suffix = method == EToneMappingMethod.DetailsEnhancer ? "_Enhancer" : method == EToneMappingMethod.ContrastOptimizer ? "_Optimizer" : "_Compressor";
			// Each format other than JPEG, both TIFFs here, takes the TIFF extension.
			string extension = format == EImageFormatType.Jpeg ? QuarevelConstants.JpegDefaultExtension : QuarevelConstants.TiffDefaultExtension;
			string name = Path.Combine(folder, FileUtils.GetFileWithoutExt(file) + suffix);
			string destination = name + "." + extension;
			// Counts up from 1 until the name is free, so no existing file is overwritten; e.g.
			// with X_Enhancer and X_Enhancer_1 taken, X_Enhancer_2 is used.
			for (int n = 1; File.Exists(destination); n++)
				destination = string.Format("{0}_{1}.{2}", name, n, extension);
			BeginInvoke((MethodInvoker)delegate { Log(string.Format(LocalText.TextMsgConvConv, Path.GetFileName(file), Path.GetFileName(destination))); });
			using (LargeFileToneMapper mapper = new LargeFileToneMapper(method, file, destination, format))
			{
				// The settings last stored for this method, as RunConverter gives the converter.
				mapper.ApplySettings(new ToneMappingSettings(method, XmpSettings.ESettingsType.Sticky));
				mapper.InputPhoto = new PhotoImage(file, false);
				mapper.ProgressMeter.NotifyProgress += delegate(string text, int value, int total)
				{
					BeginInvoke((MethodInvoker)delegate
					{
						progress.Maximum = Math.Max(1, total);
						progress.Value = Math.Max(0, Math.Min(progress.Maximum, value));
					});
				};
				// Runs on the worker thread; the mapper is disposed when it returns or throws.
				mapper.ExecuteProcess();
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Setting the flag also keeps the worker from starting its next large file.
			stopped = true;
			if (converter != null)
				converter.StopBatch();
			base.OnFormClosing(e);
		}
	}
}
