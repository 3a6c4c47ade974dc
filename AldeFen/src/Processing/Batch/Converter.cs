/*
 * Runs a batch conversion over the InputImages list, one image at a time, and reports progress and
 * results through events. StartBatch calls StartBatchProcess on a background thread through a
 * delegate. That method advances indexImage, and StartProcess sends each image by conversionType
 * to tone mapping (ProcessHdrToLdr), HDR generation (ProcessLdrToHdr) or watermark removal
 * (ProcessWatermark). indexImage is the shared cursor: InputFileName, OutputFileName and
 * GetOutputFileName all read it, so they are only meaningful inside the loop. Output names combine
 * OutputPath, the input's base name, a per-step tag and Suffix, and existing files get a numbered
 * name instead. BatchDone raises BatchFinished once the worker ends, whether it succeeded or
 * failed.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

using AldeFen.Processing.Settings;
using GarroLio;
using static GarroLio.QuarevelEvents;
using Quarevel.Utils;

namespace AldeFen.Processing.Batch
{
	//=========================================================================

	public class Converter
	{
		#region Members

		/// <summary>
		/// Handle of the external tone-mapping process prepared by InitProcess; StopBatch kills it
		/// if it is still running.
		/// </summary>
		private Process pmp = null;
		/// <summary>
		/// Set by StopBatch or by a failed batch in BatchDone; the batch loop checks it before each
		/// image, and BatchFinished reports it.
		/// </summary>
		private bool cancelled;

		/// <summary>
		/// Full paths of the images to convert; indexImage selects the current one.
		/// </summary>
		private string[] inputImages = null;
		private string outputPath = null;
		/// <summary>
		/// Optional caller-supplied output names, indexed like inputImages; when set,
		/// GetOutputFileName returns them as they are and skips the overwrite check.
		/// </summary>
		private string[] outputImages = null;

		private EConvertType conversionType;

		/// <summary>
		/// Cursor into inputImages for the running batch, advanced by the loop in
		/// StartBatchProcess.
		/// </summary>
		private int indexImage;

		/// <summary>
		/// When false, the "_Enhancer", "_Optimizer" or "_Compressor" tag is left out of
		/// tone-mapped output names.
		/// </summary>
		private bool includeSuffix = true;

		// The file name suffix of the contrast optimizer's output.
		private const string toneMappingMethodOptimizer = "_Optimizer";

		private EImageFormatType imageFormat;

		private int valLum = 7;

		private int valSmoothing = 0;

		private int valMC = 0;

		private float valSmooth2 = 0.0f;

		private int valCS = 48;

		private float valWP = 50.0f;

		private float valBP = 0.0f;

		private float valGamma = 1.0f;

		private int valStrength = 70;

		private bool isPano = false;

		private int jpegQuality = 100;

		/// <summary>
		/// Zero means no scratch disk; any other value asks for one, but the tone mapper only uses
		/// it for large HDR input in the details method.
		/// </summary>
		private int scratchDisk = 0;

		private string watPath = "";

		private bool removeWatermark;
		private bool generateHdr;
		private bool detailsEnhance;
		private bool toneCompress;
		private bool contrastOptimizer;

		private int valHL = 0;

		private int valShS = 0;

		private int valShC = 0;

		private int valSatHL = 0;

		private int valSatSH = 0;

		private int valColorTemp = 0;

		private int valBrightness = 0;

		private int valCompression = 0;

		private int valContrast = 0;

		private bool addSuffix = true;

		/// <summary>
		/// The tone-mapper settings for each method; the one matching an enabled method must be set
		/// before the batch runs, because BuildArguments and ProcessHdrToLdr read them without a
		/// null check.
		/// </summary>
		private ToneMappingSettings settingsTC;
		private ToneMappingSettings settingsDE;
		private ToneMappingSettings settingsContrastOptimizer;

		/// <summary>
		/// Set this to suppress the final message for a batch that ends normally; a stopped batch
		/// still reports.
		/// </summary>
		private bool omitDoneMessage;

		/// <summary>
		/// Denominators for the global and local progress events; the global one is the image count
		/// times the per-file weighting.
		/// </summary>
		private int maxGlobalProgress = 0;
		private int maxLocalProgress = 0;

		private int progressGlobal = 0;
		private int progressLocal = 0;

		/// <summary>
		/// Receives decoding progress for raw files in ProcessLdrToHdr; the constructor forwards
		/// its text to the log.
		/// </summary>
		private ProgressNotifier rawFilesProgressNotifier = new ProgressNotifier();

		#endregion Members

		#region Properties

		public EConvertType ConversionType
		{
			get { return conversionType; }
			set { conversionType = value; }
		}

		public bool IncludeSuffix
		{
			get { return this.includeSuffix; }
			set { this.includeSuffix = value; }
		}

		private string suffix;		//  suffix to files

		public string Suffix
		{
			get { return this.suffix; }
			set { this.suffix = value; }
		}
		private int sharpnessPreset;		//  sharpness preset 		[0, 1, 2, 3]

		public int SharpnessPreset
		{
			get { return this.sharpnessPreset; }
			set { this.sharpnessPreset = value; }
		}
		private int contrastPreset;		//  contrast preset 		[0, 1, 2, 3, 4]

		public int ContrastPreset
		{
			get { return this.contrastPreset; }
			set { this.contrastPreset = value; }
		}
		private bool resize;		//  resize 				[0, 1]

		public bool Resize
		{
			get { return this.resize; }
			set { this.resize = value; }
		}
		private System.Drawing.Size resizeTo;		//  resize to 			width, height

		public System.Drawing.Size ResizeTo
		{
			get { return this.resizeTo; }
			set { this.resizeTo = value; }
		}

		private ProgressNotifier progressMeter;
		public ProgressNotifier ProgressMeter
		{
			get { return this.progressMeter; }
			set { this.progressMeter = value; }
		}

		/// <summary>
		/// Setting this raises BatchProgressedGlobally with the new value against
		/// maxGlobalProgress, so increments must go through the property.
		/// </summary>
		private int ProgressGlobal
		{
			get { return this.progressGlobal; }
			set
			{
				this.progressGlobal = value;
				NotifyProgress(false, this.progressGlobal, this.maxGlobalProgress);
			}
		}

		/// <summary>
		/// Setting this raises BatchProgressedLocally against maxLocalProgress.
		/// </summary>
		private int ProgressLocal
		{
			get { return this.progressLocal; }
			set
			{
				this.progressLocal = value;
				NotifyProgress(
					true,
					this.progressLocal,
					this.maxLocalProgress);
			}
		}

		public ToneMappingSettings DetailsEnhancerSettings
		{
			get { return this.settingsDE; }
			set { this.settingsDE = value; }
		}

		public ToneMappingSettings ContrastOptimizerSettings
		{
			get { return settingsContrastOptimizer; }
			set { settingsContrastOptimizer = value; }
		}

		public ToneMappingSettings ToneCompressorSettings
		{
			get { return this.settingsTC; }
			set { this.settingsTC = value; }
		}

		/// <summary>
		/// Derived from OutputImageFormat: 16 only for Tiff16. Setting 16 selects Tiff16, and
		/// setting 8 only demotes Tiff16 to Tiff8, so a JPEG or HDR format survives LdrBits = 8;
		/// any other value is ignored.
		/// </summary>
		public int LdrBits
		{
			get {
				return (this.OutputImageFormat == EImageFormatType.Tiff16)
					? 16
					: 8;
			}
			set {
				if (value == 16)
					OutputImageFormat = EImageFormatType.Tiff16;
				else if (value == 8 && OutputImageFormat == EImageFormatType.Tiff16)
					OutputImageFormat = EImageFormatType.Tiff8;
			}
		}

		public int ScratchDisk
		{
			get { return this.scratchDisk; }
			set { this.scratchDisk = value; }
		}

		/// <summary>
		/// The getter reads IsPano360 from the details-enhancer settings, so settingsDE must be
		/// assigned before IsPano is read, for example by BuildArguments.
		/// </summary>
		public bool IsPano
		{
			get { return this.settingsDE.IsPano360; }
			set { this.isPano = value; }
		}

		public int JpegQuality
		{
			get { return this.jpegQuality; }
			set { this.jpegQuality = value; }
		}

		public string[] InputImages
		{
			get { return this.inputImages; }
			set { this.inputImages = value; }
		}

		public string[] OutputImages
		{
			get { return outputImages; }
			set { outputImages = value; }
		}

		/// <summary>
		/// Ensures a trailing backslash, e.g. "C:\out" becomes "C:\out\" while "C:\out\" is kept; a
		/// null value throws in the setter.
		/// </summary>
		public string OutputPath
		{
			get { return this.outputPath; }
			set { this.outputPath = value + (value.LastIndexOf("\\") != value.Length - 1 ? "\\" : "") ; }
		}

		public bool GenerateHdr
		{
			get { return this.generateHdr; }
			set { this.generateHdr = value; }
		}

		public bool DetailsEnhance
		{
			get { return this.detailsEnhance; }
			set { this.detailsEnhance = value; }
		}

		public bool ContrastOptimize
		{
			get { return this.contrastOptimizer; }
			set { this.contrastOptimizer = value; }
		}

		public bool ToneCompress
		{
			get { return this.toneCompress; }
			set { this.toneCompress = value; }
		}

		public bool RemoveWatermark
		{
			get { return this.removeWatermark; }
			set { this.removeWatermark = value; }
		}

		public bool OmitDoneMessage
		{
			get { return this.omitDoneMessage; }
			set { this.omitDoneMessage = value; }
		}

		#endregion Properties

		#region Events

		public event BatchProgressHandler BatchProgressing;

		/// <summary>
		/// Every message is written to the trace log first and then raised through BatchProgressing
		/// if anyone is subscribed.
		/// </summary>
		protected void NotifyProgress(string progressText, ELoggingType messageType)
		{
			MiscUtils.TraceMsg("About to call external process: {0}", progressText);

			if(BatchProgressing != null)
				BatchProgressing(progressText, messageType);
		}

		/// <summary>
		/// Fired when the Batch is progressing globally (ie number of images done on total)
		/// </summary>
		public event BatchProgressNumberHandler BatchProgressedGlobally;

		/// <summary>
		/// Fired when the Batch is progressing locally (ie current image progress on 100%)
		/// </summary>
		public event BatchProgressNumberHandler BatchProgressedLocally;

		/// <summary>
		/// Sends the value to the local or global number event; with no subscriber the update is
		/// dropped.
		/// </summary>
		protected void NotifyProgress(bool local, int curVal, int maxVal)
		{
			if (local)
			{
				if (BatchProgressedLocally != null)
					BatchProgressedLocally(curVal, maxVal);
			}
			else
			{
				if (BatchProgressedGlobally != null)
					BatchProgressedGlobally(curVal, maxVal);
			}
		}

		public event BatchFinishedHandler BatchFinished;

		/// <summary>
		/// Raises BatchFinished with the current cancelled flag.
		/// </summary>
		private void FirstBactchFinished()
		{
			if (this.BatchFinished != null)
				BatchFinished(this.cancelled);
		}

		#endregion Events

		#region Methods

		public EImageFormatType OutputImageFormat
		{
			get { return imageFormat; }
			set { imageFormat = value; }
		}

		/// <summary>
		/// Tells us the output file extension depending on which output format is chosen.
		/// </summary>
		/// <value>The string containing the file extension (no dot).</value>
		public string OutputFileExt
		{
			// Maps the output format to its default extension; both TIFF depths and any unlisted
			// format use the TIFF extension.
			get
			{
				switch (OutputImageFormat)
				{
					case EImageFormatType.Hdr:
						return QuarevelConstants.HdrDefaultExtension;

					case EImageFormatType.Exr:
						return QuarevelConstants.ExrDefaultExtension;

					case EImageFormatType.Jpeg:
						return QuarevelConstants.JpegDefaultExtension;

					case EImageFormatType.Tiff8:
						return QuarevelConstants.TiffDefaultExtension;

					case EImageFormatType.Tiff16:
						return QuarevelConstants.TiffDefaultExtension;

					default:
						return QuarevelConstants.TiffDefaultExtension;
				}
			}
		}

		/// <summary>
		/// Tells us what the input file is.
		/// Returns the currently selected input file name, basically.
		/// </summary>
		private string InputFileName
		{
			get { return this.InputImages[this.indexImage]; }
		}

		/// <summary>
		/// Input file is large if its dimensions say it is more than 50 Mpix,
		/// or if IsLargeFileToneMapper is set to true.
		/// </summary>
		private bool isLargeFileToneMapper = false;
		public bool IsLargeFileToneMapper
		{
			get { return isLargeFileToneMapper; }
			set { isLargeFileToneMapper = value; }
		}
		/// <summary>
		/// Re-read on every access: it probes the file and, except for Tiff16 input, reads the
		/// dimensions from the header without loading the pixels, so each use costs a file read and
		/// logs one line.
		/// </summary>
		private bool InputFileIsLarge
		{
			get
			{
				EImageFormatType t = PhotoImage.GetProbableFileFormat(this.InputFileName);
				if (t != EImageFormatType.Tiff16)
				{
					// get the exif data without loading the file
					ImageInfo info = QuarevelLib.GetImageFileInfo(InputFileName, t);
					if (info != null)
					{
						// Megapixels, e.g. 8000 x 6000 gives 48.0, which is then compared with the
						// library's large-image threshold.
						double numpix = (double)info.Width * ((double)info.Height)/1000000.0;
						this.NotifyProgress("## Image megapixels: " + numpix.ToString(), ELoggingType.Trace);
						if (numpix > QuarevelConstants.ToneMapHDRLargeImageMPix)
							return true;
					}
				}
				// Reached when the image is under the threshold, is Tiff16, or has no readable
				// header; the manual IsLargeFileToneMapper flag then decides.
				return IsLargeFileToneMapper;
			}
		}

		/// <summary>
		/// Watermark removal adds "_unwatermarked"; types other than Hdr2Ldr add nothing.
		/// </summary>
		private string OutputFileSuffix
		{
			get
			{
				switch (ConversionType)
				{
					case EConvertType.Hdr2Ldr:
						return "_{0}";
					case EConvertType.RemoveWatermark:
						return "_unwatermarked";
					default:
						return string.Empty;
				}
			}
		}

		/// <summary>
		/// Returns the name of the file being currently generated.
		/// </summary>
		private string OutputFileName
		{
			// Format order is path, base name, type suffix, user Suffix, extension, e.g.
			// "C:\out\photo_unwatermarked_x.<ext>" for input photo.jpg with Suffix "_x". Each read
			// recomputes the name and checks the disk, so two reads can differ if a file appears
			// in between.
			get
			{
				string s = FileUtils.GetFileWithoutExt(this.InputFileName);
				string fileName;
				// The field is read directly, so OutputPath must be set before any name is built;
				// the setter normally guarantees the trailing backslash.
				if (outputPath.EndsWith("\\"))
					fileName = string.Format("{0}{1}{3}{4}.{2}",
						this.OutputPath,
						s,
						this.OutputFileExt,
						this.addSuffix ? this.OutputFileSuffix : string.Empty,
					  this.Suffix );
				else
					fileName = string.Format("{0}\\{1}{3}{4}.{2}",
						this.OutputPath,
						s,
						this.OutputFileExt,
						this.addSuffix ? this.OutputFileSuffix : string.Empty,
						this.Suffix );
				// Swaps in a numbered name if the file already exists; see PreventFileOverwriting.
				fileName = PreventFileOverwriting(fileName);
				return fileName;
			}
		}

		/// <summary>
		/// Returns the name of the file being currently generated.
		/// </summary>
		/// <param name="method">The tone mapping method (details, tone compress or contrast).</param>
		private string GetOutputFileName(EToneMappingMethod method)
		{
			// The tag is "_Enhancer" for Details, "_Optimizer" for ContrastOptimizer and
			// "_Compressor" for any other method, placed between the base name and Suffix.
			if (OutputImages == null)
			{
				const string toneMappingMethodDetails = "_Enhancer";
				const string toneMappingMethodCompressor = "_Compressor";
				string s = FileUtils.GetFileWithoutExt(this.InputFileName);
				string fileName;
				if (outputPath.EndsWith("\\"))
					fileName = string.Format(
						"{0}{1}{3}{4}.{2}",
						this.OutputPath,
						s,
						this.OutputFileExt,
						method == EToneMappingMethod.Details ? toneMappingMethodDetails : method == EToneMappingMethod.ContrastOptimizer ? toneMappingMethodOptimizer : toneMappingMethodCompressor,
						this.Suffix);
				else
					fileName = string.Format(
						"{0}\\{1}{3}{4}.{2}",
						this.OutputPath,
						s,
						this.OutputFileExt,
						method == EToneMappingMethod.Details ? toneMappingMethodDetails : method == EToneMappingMethod.ContrastOptimizer ? toneMappingMethodOptimizer : toneMappingMethodCompressor,
						this.Suffix);
				fileName = PreventFileOverwriting(fileName);
				return fileName;
			}
			else
			{
				// Caller-chosen names win and are not checked against existing files.
				return OutputImages[indexImage];
			}
		}

		/// <summary>
		/// Check if it will overwrite an existing file.
		/// If so, return a name with a number indicator.
		/// </summary>
		private string PreventFileOverwriting(string fileName)
		{
      // Numbers are added to the original name each time, not chained: if "C:\out\a_Enhancer.tif"
      // exists it tries "C:\out\a_Enhancer_1.tif", then "_2", and so on until a free name is
      // found.
      bool fExist = System.IO.File.Exists(fileName);
			string newFileName = fileName;
      int n = 1;
      while (fExist)
      {
				// Substring up to pos-1 drops the dot before the extension, which the format
				// string then adds back.
				int pos = fileName.LastIndexOf(this.OutputFileExt);
        newFileName = string.Format("{0}_{1}.{2}",
					fileName.Substring(0, pos-1),
          n,
          this.OutputFileExt);
				fExist = System.IO.File.Exists(newFileName);
        n += 1;
      }

			return newFileName;
		}

		/// <summary>
		/// Returns the name of the file being currently generated.
		/// </summary>
		/// <param name="method">The tone mapping method (details, tone compress or contrast).</param>
		private string GetOutputFileName(EToneMappingMethod method, bool includeSuffix)
		{
			// Same naming as the overload above, except that includeSuffix false leaves out the
			// method tag, giving e.g. "C:\out\photo_x.<ext>".
			if (OutputImages == null)
			{
				string s = FileUtils.GetFileWithoutExt(this.InputFileName);
				string fileName;
				if (outputPath.EndsWith("\\"))
				{
					if (method == EToneMappingMethod.Details)
						fileName = string.Format(
							"{0}{1}{3}{4}.{2}",
						  this.OutputPath,
						  s,
						  this.OutputFileExt,
							includeSuffix ? "_Enhancer" : "",
						  this.Suffix);
					else
						fileName = string.Format(
							"{0}{1}{3}{4}.{2}",
						  this.OutputPath,
						  s,
						  this.OutputFileExt,
							includeSuffix ? (method == EToneMappingMethod.ContrastOptimizer ? toneMappingMethodOptimizer : "_Compressor") : "",
						  this.Suffix);
				}
				else
				{
					if (method == EToneMappingMethod.Details)
						fileName = string.Format(
							"{0}\\{1}{3}{4}.{2}",
							this.OutputPath,
							s,
							this.OutputFileExt,
							includeSuffix ? "_Enhancer" : "",
							this.Suffix);
					else
						fileName = string.Format(
							"{0}\\{1}{3}{4}.{2}",
							this.OutputPath,
							s,
							this.OutputFileExt,
							includeSuffix ? (method == EToneMappingMethod.ContrastOptimizer ? toneMappingMethodOptimizer : "_Compressor") : "",
							this.Suffix);
				}
				fileName = PreventFileOverwriting(fileName);
				return fileName;
			}
			else
			{
				return OutputImages[indexImage];
			}
		}

		/// <summary>
		/// Tells us what the xmp file being currently generated is.
		/// </summary>
		private string GetXmpFileName(EToneMappingMethod method)
		{
			// The xmp file goes in the output file's folder and is named after the method's short
			// name, so runs into the same folder reuse one settings file per method.
			string s = FileUtils.GetFilePath(GetOutputFileName(method));
			string f = string.Format(
				"{0}\\{1}.{2}",
				s,
				LocalText.GetMethodNameShort(method),
				QuarevelConstants.XmpDefaultExtension);
			return f;
		}

		/// <summary>
		/// The current progress weighting for the step currently being processed.
		/// </summary>
		protected int ProgressWeightingForFile
		{
			// Weight of one image in the global progress. For Hdr2Ldr it is the sum of the enabled
			// step costs, e.g. details plus compressor with CA correction gives
			// DetailsEnhancerTime + ToneCompressorTime + ImageRemoveCATime; with nothing enabled
			// it is 0. Other conversions use a single cost.
			get
			{
				int weight = 0;
				switch (conversionType)
				{
					case EConvertType.Hdr2Ldr:
						if (DetailsEnhance) weight += QuarevelConstants.DetailsEnhancerTime;
						if (ContrastOptimize) weight += QuarevelConstants.ContrastOptimizerTime;
						if (ToneCompress) weight += QuarevelConstants.ToneCompressorTime;
						if (RegistryAccess.RawCorrectCA) weight += QuarevelConstants.ImageRemoveCATime;
						if (RegistryAccess.RawReduceNoise != ENoiseReductionType.NotSet) weight += QuarevelConstants.ImageDenoiseTime;
						break;
					case EConvertType.Ldr2Hdr:
						weight += QuarevelConstants.ImageGenerateHDRTime;
						break;
					case EConvertType.RemoveWatermark:
						weight += QuarevelConstants.ImageRemoveWatermarkTime;
						break;
					// SingleFile and any other type count as 1 per image.
					default:
						weight = 1;
						break;
				}
				return weight;
			}
		}

		/// <summary>
		/// Build the argument string that will be passed to the external process.
		/// </summary>
		protected string BuildArguments(EToneMappingMethod method)
		{
			// Local progress is reset to a scale of 1 for each external run.
			this.maxLocalProgress = 1;
			// The scratch value starts as the user setting and only the details method overrides
			// it below.
			int scratch = this.scratchDisk;
			int locMethod = 0;
			string xmpFileName = GetXmpFileName(method);
			// Each branch writes the method's settings to the xmp file as a side effect, so the
			// file exists before the command line is used.
			if (method == EToneMappingMethod.Details)
			{
				locMethod = 1;
				this.settingsDE.SaveXmpParams(xmpFileName);
				// Details on non-HDR input never uses the scratch disk; large HDR input forces
				// value 1, and other HDR input keeps the user setting.
				if (PhotoImage.GetProbableFileFormat(InputFileName) != EImageFormatType.Hdr)
					scratch = 0;
				else if (InputFileIsLarge) scratch = 1;
			}
			else if (method == EToneMappingMethod.ContrastOptimizer)
			{
				// Details passes 1 and the compressor 2, while the optimizer passes its enum
				// value; an unrecognised method returns null and writes no xmp file.
				locMethod = (int) EToneMappingMethod.ContrastOptimizer;
				this.settingsContrastOptimizer.SaveXmpParams(xmpFileName);
			}
			else if (method == EToneMappingMethod.Compressor)
			{
				locMethod = 2;
				this.settingsTC.SaveXmpParams(
					xmpFileName);
			}
			else return null;

			// The path to pm.dat is only passed when the registration check does not return 1;
			// otherwise the argument is an empty quoted string.
			string strPmDat = string.Empty;
			bool pm4 = InteropPM.pm_check_v4(RegistryAccess.RegistrationKey) == 1;
			if (!pm4)
			{
				string dir = RegistryAccess.MainApplicationPath;
				if (dir.EndsWith("\\"))
					strPmDat = string.Format("{0}pm.dat", dir);
				else
					strPmDat = string.Format("{0}\\pm.dat", dir);
			}

			// Argument order: input, output, xmp, bit depth, JPEG quality, pano flag, method,
			// scratch, pm.dat path, processor count; the paths are quoted so spaces survive.
			string strCommandLine = string.Format(
				"\"{0}\" \"{1}\" \"{2}\" {3} {4} {5} {6} {7} \"{8}\" {9}",
				this.InputFileName,
				GetOutputFileName(method),
				xmpFileName,
				this.LdrBits,
				this.JpegQuality,
				this.IsPano ? 1 : 0,
				locMethod,
				scratch,
				strPmDat,
				RegistryAccess.NumberOfProcessorsToUse);
			return strCommandLine.ToString();
		}

		/// <summary>
		/// Prepare the first process to start.
		/// </summary>
		protected void InitProcess(EToneMappingMethod method)
		{
			// Prepares the process without starting it. The executable path is concatenated
			// directly, so MainApplicationPath is expected to end with a separator.
			pmp = new Process();
			pmp.StartInfo.FileName = string.Format("{0}quarevel_tonemap.exe", RegistryAccess.MainApplicationPath);
			pmp.StartInfo.Arguments = BuildArguments(method);
			this.NotifyProgress("Starting command: quarevel_tonemap " + pmp.StartInfo.Arguments, ELoggingType.Trace);

			pmp.StartInfo.UseShellExecute = false;
			pmp.StartInfo.CreateNoWindow = true;

			// Redirecting output requires UseShellExecute false; the stream is meant for
			// ReadOutput to parse progress markers.
			pmp.StartInfo.RedirectStandardOutput = true;
		}

		/// <summary>
		/// Read the program's standard output and report the matching progress.
		/// </summary>
		protected void ReadOutput(StreamReader reader)
		{
			try
			{
				// Reads until end of stream; lines other than the three markers are ignored.
				for (string sLine = reader.ReadLine(); sLine != null && reader != null; sLine = reader.ReadLine())
				{
					if (sLine == "TMDE01" || sLine == "TMDE02" || sLine == "TMDE03")
					{
						// The markers map to fixed local progress of 35, 65 and 98 out of 100.
						int barVal = (sLine == "TMDE01") ? 35 : (sLine == "TMDE02") ? 65 : 98;
						NotifyProgress(true, barVal, 100);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Delegate type with ReadOutput's signature, for reading the stream asynchronously.
		/// </summary>
		private delegate void ReadOutputDelegate(StreamReader reader);

		public void StopBatch()
		{
			// The batch loop sees this before the next image, so the image in progress is not
			// interrupted by the flag itself.
			cancelled = true;

			// Only an external process that is still running is killed; HasExited would throw for
			// a Process object that was never started.
			if (pmp != null && !pmp.HasExited)
			{
				pmp.Kill();
			}
		}

		private string SkipToneCompressorMessage(PhotoImage tmImage)
		{
			return string.Format("Skipping Tone Compressor for {0}-bit image {1}", tmImage.BitsPerSample, tmImage.ShortFileName);
		}

		/// <summary>
		/// Do the conversion for a specific tone mapping method.
		/// </summary>
		/// <param name="inputPhoto">The input image to be processed.</param>
		protected void ProcessHdrToLdr(PhotoImage inputPhoto, EToneMappingMethod method)
		{
			// Runs one tone-mapping method on an image that is already loaded and writes its
			// result; it is called once for each enabled method with the same input photo.
			string s = inputPhoto.ShortFileName;
			bool ok = false;
			if (method == EToneMappingMethod.Details)
				NotifyProgress(string.Format(LocalText.TextMsgConvTm1, s), ELoggingType.Message);
			else if (method == EToneMappingMethod.Compressor)
				NotifyProgress(string.Format(LocalText.TextMsgConvTm2, s), ELoggingType.Message);
			else if (method == EToneMappingMethod.ContrastOptimizer)
				NotifyProgress(string.Format(LocalText.TextMsgConvTmContrastOptimizer, s), ELoggingType.Message);

			using (ToneMapper tonemapper = new ToneMapper(method))
			{
				// Settings are chosen per method; any method other than Details or
				// ContrastOptimizer uses the tone-compressor settings.
				tonemapper.ApplySettings(method == EToneMappingMethod.Details ? settingsDE : method == EToneMappingMethod.ContrastOptimizer ? settingsContrastOptimizer : settingsTC);
				tonemapper.InputPhoto = inputPhoto;
				tonemapper.IsIntegre = false;
				tonemapper.IsPreview = false;
				tonemapper.ProgressMeter = this.ProgressMeter;
				// The scratch disk is used only when all four hold: the user asked for it, the
				// file counts as large, the input is HDR, and the method is Details.
				tonemapper.UseScratchDisk =
					this.scratchDisk != 0
					&& this.InputFileIsLarge
					&& PhotoImage.GetProbableFileFormat(this.InputFileName) == EImageFormatType.Hdr
					&& tonemapper.Method == EToneMappingMethod.Details;
				NotifyProgress(string.Format("EffectivelyUseScratchDisk={0}, askedScratch={1}, isLarge={2}, fileType={3}, method={4}",
						tonemapper.UseScratchDisk, this.scratchDisk, this.InputFileIsLarge, PhotoImage.GetProbableFileFormat(this.InputFileName), tonemapper.Method), ELoggingType.Trace);
				try
				{
					// Runs in-process through ToneMapper, not through the external executable
					// prepared by InitProcess.
					ok = tonemapper.ExecuteProcess();
					if (ok)
					{
						// ok is reset so that an exception during resize, post-processing or save
						// leaves it false and leads to the ConverterException below.
						ok = false;
						PhotoImage img = tonemapper.OutputPhoto;
						img.SourceImageFileForMetaData = inputPhoto.SourceImageFileForMetaData;
						img.ProcessingMethod = (int)tonemapper.Method;
						// The overwrite check runs here, so the name is fixed before the file is
						// saved.
						img.FileName = this.GetOutputFileName(method, includeSuffix);
						img.ImageFormat = this.OutputImageFormat;

						#region Resize
						// Resizing only shrinks: both targets must be positive, at least one must
						// be smaller, and any larger target is clamped to the current size. Aspect
						// ratio is not kept, e.g. 4000x3000 with target 2000x5000 becomes
						// 2000x3000.
						if (Resize)
						{
							int newWidth = this.ResizeTo.Width;
							int newHeight = this.ResizeTo.Height;
							if( newWidth > 0 && newHeight > 0 )
							{
								if( newWidth < img.Width || newHeight < img.Height )
								{
									if ( newWidth > img.Width )
										newWidth = img.Width;

									if ( newHeight > img.Height )
										newHeight = img.Height;

									// ----------------------------------------------------
									// ----------------------------------------------------
									// Calculate the new row stride

									int newRowStride = QuarevelLib.CalcRowStride( newWidth, img.SamplesPerPixel );

									// ----------------------------------------------------
									// ----------------------------------------------------
									// Calculate the new image size

									int newBufferSize = newRowStride /* no of chars */ * newHeight;
									// Converts the per-sample count to bytes: e.g. a stride of
									// 3000 and 1000 rows at 16 bits per sample gives 3000*1000*2 =
									// 6,000,000 bytes.
									newBufferSize = newBufferSize * ( img.BitsPerSample >> 3 );	// convert char to byte

									// The new buffer is only swapped in below when pm_downsample
									// returns a positive value; otherwise the image keeps its old
									// buffer and size.
									PBuffer newImageBuffer = MemoryManager.AllocOptimal( newBufferSize, false );

									// ----------------------------------------------------
									// ----------------------------------------------------
									// downsample

									int retVal = InteropPM.pm_downsample(
										img.Width,
										img.Height,
										img.RowStride,
										newWidth,
										newHeight,
										newRowStride,
										img.SamplesPerPixel,
										img.BitsPerSample,
										img.ImageBuffer,
										0,
										newImageBuffer,
										0 );

									if( retVal > 0 )
									{
										img.ImageBuffer = newImageBuffer;
										img.Width = newWidth;
										img.Height = newHeight;
									}
								}
							}
						}
						#endregion Resize

						#region Downsample Presets
						// Post-processing runs only if a preset is non-zero; a preset outside the
						// handled cases leaves its factors or sharpen values at zero.
						if( ( this.SharpnessPreset != 0 ) || ( this.ContrastPreset != 0 ) )
						{
							#region Contrast
							// -----------------------------------------
							// -----------------------------------------
							// Contrast adjust levels
							// -----------------------------------------
							// -----------------------------------------
							// [0]: contrast reduction.
							// [1]: darkest allowable histogram position
							// [2]: brightest allowable histogram position
							// [3]: gamma brightening.
							// -----------------------------------------

							float[] contrastFactors =    {   0,    0,   0,   0	};

							// Higher levels raise every factor, e.g. level 3 gives reduction .50,
							// dark and bright limits .25 and gamma .75.
							switch( this.ContrastPreset )
							{
								case 1:		// Level 1
								{
									contrastFactors[0] = .15f;
									contrastFactors[1] =   0;
									contrastFactors[2] =   0;
									contrastFactors[3] = .25f;
									break;
								}

								case 2:		// Level 2
								{
									contrastFactors[0] = .25f;
									contrastFactors[1] =   0;
									contrastFactors[2] =   0;
									contrastFactors[3] = .50f;
									break;
								}

								case 3:		// Level 3
								{
									contrastFactors[0] = .50f;
									contrastFactors[1] = .25f;
									contrastFactors[2] = .25f;
									contrastFactors[3] = .75f;
									break;
								}

								case 4:		// Level 4
								{
									contrastFactors[0] =  .75f;
									contrastFactors[1] =  .50f;
									contrastFactors[2] =  .50f;
									contrastFactors[3] = 1.00f;
									break;
								}
							}
							#endregion

							#region Sharpness
					  	// -----------------------------------------
					  	// -----------------------------------------
					  	// Sharpen Params
					  	// -----------------------------------------
					  	// -----------------------------------------

					  	int sharpnessStrength = 0;
							int sharpnessThreshold = 0;
							float sharpnessRadius = 0;

							// Level 1 is strength 50, radius 1 and threshold 5; level 3 is
							// strength 150, radius 3 and threshold 2.
							switch( this.SharpnessPreset )
							{
							  case 1:		// Level 1
								{
									sharpnessStrength = 50;
									sharpnessRadius = 1;
									sharpnessThreshold = 5;
									break;
								}
								case 2:		// Level 2
								{
									sharpnessStrength = 100;
									sharpnessRadius = 2;
									sharpnessThreshold = 5;
									break;
								}
								case 3:		// Level 3
								{
									sharpnessStrength = 150;
									sharpnessRadius = 3;
									sharpnessThreshold = 2;
									break;
								}
							}
							#endregion

							#region Build Contrast LUT
							// -----------------------------------------
							// -----------------------------------------
							// Build the Contrast LUT
							// -----------------------------------------
							// -----------------------------------------

							ushort[] lutContrast = ContrastLut( contrastFactors );
							#endregion

							// -----------------------------------------
							// -----------------------------------------
							// Run the image through the Post Processor
							// to apply the contrast LUT and the sharpening
							// -----------------------------------------
							// -----------------------------------------
							using (PostProcessor postProcessor = new PostProcessor())
							{
								// Defaults are restored first so only the sharpen values and the
								// contrast LUT differ from the post-processor's standard settings.
								postProcessor.CurrentSettings.SetDefault();
								postProcessor.CurrentSettings.SharpenAmount = sharpnessStrength;
								postProcessor.CurrentSettings.SharpenRadius = sharpnessRadius;
								postProcessor.CurrentSettings.SharpenThreshold = sharpnessThreshold;
								postProcessor.CurrentSettings.Lut16 = lutContrast;

								// Unregistered copies get the watermark applied again by the
								// post-processor.
								postProcessor.RedoWatermark = RegistrationController.UnregisteredVersion();
								postProcessor.InputPhoto = img;
								postProcessor.IsPreview = false;

								// Both disposals are off so img, which the post-processor works
								// on, stays alive for the save below.
								postProcessor.DisposeInput = false;
								postProcessor.DisposeOutput = false;

								postProcessor.ExecuteProcess();
							}
						}
						#endregion
	
						#region Save using correct data type

						// Non-Tiff16 outputs are converted to 8 bits first; Tiff16 keeps its data
						// and its image format is set to Tiff8, the same handling as in the
						// unprocessed path below.
						if( this.OutputImageFormat != EImageFormatType.Tiff16 )
							img.From16To8();
						else
							img.ImageFormat = EImageFormatType.Tiff8;

						// JPEG is saved with the configured quality; every other format goes
						// through the generic save.
						if( img.ImageFormat == EImageFormatType.Jpeg )
							img.SaveAsJpeg(this.JpegQuality);
						else
							img.Save();

						#endregion

						// The tone mapper keeps the input, which is reused by the next method, and
						// releases its output when it is disposed.
						tonemapper.DisposeInput = false;
						tonemapper.DisposeOutput = true;

						ok = true;
					}
				}
				catch(Exception e)
				{
					// Errors are only traced here; the ConverterException after the using block is
					// what stops the batch.
					NotifyProgress("## Tone Mapping failed: " + e.Message, ELoggingType.Trace);
				}
			}

			this.NotifyProgress(string.Format("---Quitting process #{0} exit code success is: {1}. Process really terminated: {2}", this.indexImage, ok, "N/A"),
				ELoggingType.Trace);
			// Thrown after the tone mapper is disposed, so its resources are released first;
			// StartProcess logs it and passes it on.
			if(!ok)
				throw new GarroLio.Exceptions.ConverterException(-1);
		}

		/// <summary>The engine's contrast curve of the contrast factors as a 16-bit lookup table.</summary>
		public static ushort[] ContrastLut( float[] contrastFactors )
		{
			// The native call fills 65536 ints, one per 16-bit input level.
			int[] lut = new int[ 0x10000 ];
			InteropPM.get_contrast_lut( contrastFactors, lut );

			ushort[] lutContrast = new ushort[ 0x10000 ];
			for( int i = 0; i < 0x10000; i++ )
			{
				// The cast runs in C#'s default unchecked context, so values outside 0..65535
				// would wrap, not clamp.
				lutContrast[ i ] = (ushort)lut[ i ];
			}
			return lutContrast;
		}

		/// <summary>
		/// Do conversion preprocessing like denoising, reduce chromatic aberrations.
		/// </summary>
		protected PhotoImage PreProcessHdrToLdr()
		{
			PhotoImage res = null;
			try
			{
				// Loads and optionally cleans the input for tone mapping; on any error it disposes
				// what it made, logs it, and returns null.
				res = new PhotoImage(this.InputFileName, false);
				string msg = (res.RealFormat == EImageFormatType.Raw) ? string.Format(LocalText.TextTxtLoad3, res.ShortFileName) : LocalText.TextTxtLoad2;
				// For JPEG, 8-bit TIFF and raw input the file itself becomes the metadata source
				// that is copied to later outputs.
				if (res.RealFormat == EImageFormatType.Jpeg
					|| res.RealFormat == EImageFormatType.Tiff8
					|| res.RealFormat == EImageFormatType.Raw)
					res.SourceImageFileForMetaData = res.FileName;
				this.NotifyProgress(string.Format("> {0}", msg), ELoggingType.Message);
				res.LoadBuffer();

				// CA and noise reduction are skipped for raw files and in large-file mode.
				if (this.IsLargeFileToneMapper == false && !(res.IsRaw))
				{
					if (RegistryAccess.RawCorrectCA)
					{
						NotifyProgress(string.Format(LocalText.TextReducingCAOnImage,
							res.ShortFileName),
							ELoggingType.Message);
						res.ReduceCA();
					}
					if (RegistryAccess.RawReduceNoise != ENoiseReductionType.NotSet)
					{
						NotifyProgress(string.Format(LocalText.TextReducingNoiseOnImage,
							res.ShortFileName),
							ELoggingType.Message);
						res.ReduceNoise(RegistryAccess.RawReduceNoiseStrenth);
					}
				}
			}
			catch (Exception e)
			{
				this.NotifyProgress(string.Format("## Tone Mapping failed: {0}", e), ELoggingType.Trace);
				// A partly loaded image is disposed so that the null return owns nothing.
				if (res != null)
				{
					res.Dispose();
					res = null;
				}
			}
			return res;
		}

		/// <summary>
		/// Do the conversion.
		/// Will call the method for each tone mapping algorithm.
		/// </summary>
		private void ProcessHdrToLdr()
		{
			// A null result, meaning loading failed, makes the image a silent skip: no exception,
			// and the batch moves on.
			PhotoImage src = this.PreProcessHdrToLdr();
			if (src != null)
			{
				// The enabled methods run in a fixed order, Details, ContrastOptimizer,
				// Compressor, each writing its own file from the same source.
				if (this.DetailsEnhance)
					this.ProcessHdrToLdr(src, EToneMappingMethod.Details);
				if (this.ContrastOptimize)
					this.ProcessHdrToLdr(src, EToneMappingMethod.ContrastOptimizer);
				if (this.ToneCompress)
					this.ProcessHdrToLdr(src, EToneMappingMethod.Compressor);

				// With no tone mapping selected but CA or noise reduction on, the cleaned image
				// itself is saved.
				if (!this.DetailsEnhance && !this.ContrastOptimize && !this.ToneCompress
					&& (RegistryAccess.RawCorrectCA || RegistryAccess.RawReduceNoise != ENoiseReductionType.NotSet))
				{
					PhotoImage img = src;
					img.ProcessingMethod = (int)EToneMappingMethod.Unprocessed;
					// A 16-bit raw image is reduced to 8 bits only when the target is 8-bit TIFF
					// or JPEG.
					if (img.ImageFormat == EImageFormatType.Raw && img.BitsPerSample == 16
						&& (this.OutputImageFormat == EImageFormatType.Tiff8
						|| this.OutputImageFormat == EImageFormatType.Jpeg))
						img.From16To8();
					// Raw input takes the chosen output format; any other input keeps its own
					// format.
					img.ImageFormat = (src.ImageFormat == EImageFormatType.Raw) ? this.OutputImageFormat : src.ImageFormat;
					// OutputImageFormat is swapped for the save so that OutputFileExt in the file
					// name matches, then restored.
					EImageFormatType backupFormat = this.OutputImageFormat;
					this.OutputImageFormat = img.ImageFormat;
					if (this.OutputImageFormat == EImageFormatType.Tiff16)
						img.ImageFormat = EImageFormatType.Tiff8;
					img.FileName = GetOutputFileName(EToneMappingMethod.Unprocessed, includeSuffix);
					img.Save();
					this.OutputImageFormat = backupFormat;
				}

				// The full collection after disposal is there to release the large image buffers
				// between images.
				src.Dispose();
				int n = GC.GetGeneration(src);
				src = null;
				GC.Collect(n);
				GC.WaitForPendingFinalizers();
				GC.Collect();
			}
		}

		/// <summary>
		/// Start the conversion of a single image
		/// </summary>
		protected void StartProcess()
		{
			try
			{
				// SingleFile follows the same tone-mapping path as Hdr2Ldr; an unlisted type does
				// nothing.
				switch (this.conversionType)
				{
					case EConvertType.SingleFile:
					case EConvertType.Hdr2Ldr:
						this.ProcessHdrToLdr();
						break;
					case EConvertType.Ldr2Hdr:
						this.ProcessLdrToHdr();
						break;
					case EConvertType.RemoveWatermark:
						this.ProcessWatermark();
						break;
				}
			}
			catch (Exception e)
			{
				this.NotifyProgress(
					string.Format("## Conversion failed : {0}\n{1}", e.Message, e.StackTrace),
					ELoggingType.Trace);
				// Rethrowing keeps the original stack, so StartBatchProcess and BatchDone see the
				// real failure.
				throw;	// propagate to caller
			}
		}

		/// <summary>
		/// Start the conversion of each image in the filenames list.
		/// </summary>
		public void StartBatchProcess()
		{
			string s = string.Empty;
			// Reset so that a batch stopped earlier does not stop a new one.
			this.cancelled = false;
			try
			{
				int c = this.InputImages.Length;
				this.ProgressGlobal = 0;
				// E.g. 5 images weighted 3 each gives a global maximum of 15; a null InputImages
				// throws here and is reported by the catch below.
				this.maxGlobalProgress = c * this.ProgressWeightingForFile;

				// Cancellation is checked before each image, so a stop lets the current image
				// finish.
				for (this.indexImage = 0; this.indexImage < c && !cancelled; indexImage++)
				{
					// For non tone-mapping types the message shows the planned output name,
					// computed with its own overwrite check.
					if (ConversionType != EConvertType.Hdr2Ldr)
						this.NotifyProgress(string.Format(LocalText.TextMsgConvConv,
							FileUtils.GetFileOnly(this.InputFileName),
							FileUtils.GetFileOnly(this.OutputFileName)),
							ELoggingType.Message);

					// Global progress moves by the file's weight after each completed image,
					// reaching the maximum after the last one.
					this.StartProcess();

					// now that the file is done, the progess is done
					this.ProgressGlobal += this.ProgressWeightingForFile;
				}
				// The final message is the done text with a link to the output folder, the stopped
				// text, or nothing when omitDoneMessage is set on a normal finish.
				if (!this.cancelled && this.omitDoneMessage)
				{
					s = string.Empty;
				}
				else
				{
					string url = MiscUtils.UrlToFormattedUrl(MiscUtils.PathToUrl(this.outputPath));
					s = (!this.cancelled)
							? string.Format(LocalText.TextMsgBatchEnd, url)
							: LocalText.TextMsgBatchStop;
				}
			}
			catch (SystemException)
			{
				// Only SystemException shows the error message before rethrowing; other exceptions
				// propagate without it.
				s = LocalText.TextMsgBatchEnderror;
				this.NotifyProgress(s, ELoggingType.Message);
				throw;
			}
			if (s != string.Empty)
				this.NotifyProgress(s, ELoggingType.Message);
		}

		/// <summary>
		/// Starts the batch process without blocking the UI.
		/// </summary>
		public void StartBatch()
		{
			// Runs StartBatchProcess on a thread-pool thread; all progress events then come from
			// that thread, so UI handlers must marshal to the UI thread themselves.
			SpawnDelegate d = new SpawnDelegate(this.StartBatchProcess);
			d.BeginInvoke(new AsyncCallback(BatchDone), d);
		}

		protected void BatchDone(IAsyncResult res)
		{
			// BatchFinished is raised even if the batch threw. A failed batch is reported with
			// cancelled set to true.
			try
			{
				((SpawnDelegate)res.AsyncState).EndInvoke(res);
			}
			catch (Exception e)
			{
				// EndInvoke rethrows whatever StartBatchProcess threw, so failures are logged here
				// instead of being lost on the worker thread.
				this.NotifyProgress(string.Format("## Batch failed : {0}", e.Message), ELoggingType.Trace);
				this.cancelled = true;
			}
			if (BatchFinished != null)
				BatchFinished(cancelled);
		}

		private delegate void SpawnDelegate();

		private void ProcessWatermark()
		{
			// Output format follows the input format, so the extension used in OutputFileName
			// matches the source.
			PhotoImage pi = new PhotoImage(InputFileName);
			try
			{
			OutputImageFormat = pi.ImageFormat;
			pi.FileName = this.OutputFileName;
      int width = pi.Width;
      int height = pi.Height;
      int samplesPerPixel = pi.SamplesPerPixel;
      // The native call changes the pixel buffer in place and is given the pm.dat path in the
      // application folder.
      string dir = RegistryAccess.MainApplicationPath;
			if (dir.EndsWith("\\"))
				InteropPM.RemoveWatermark(width, height, pi.RowStride, samplesPerPixel, pi.BitsPerSample, string.Format("{0}pm.dat", dir), pi.ImageBuffer);
			else
				InteropPM.RemoveWatermark(width, height, pi.RowStride, samplesPerPixel, pi.BitsPerSample, string.Format("{0}\\pm.dat", dir), pi.ImageBuffer);
			pi.FileName = OutputFileName;
			// Only JPEG and 8-bit TIFF have a save case here; for other formats the switch writes
			// no file.
			switch (OutputImageFormat)
			{
				case EImageFormatType.Jpeg:
					pi.SaveAsJpeg(this.JpegQuality);
					break;
				case EImageFormatType.Tiff8:
					pi.SaveAsTiff();
					break;
			}
			}
			finally
			{
				// The image is disposed whether or not removal and saving succeed.
				pi.Dispose();
			}
		}

		/// <summary>
		/// Do the conversion.
		/// </summary>
		private void ProcessLdrToHdr()
		{
			PhotoImage pi = new PhotoImage(this.InputFileName, false);

			// Raw input and 16-bit TIFF input are decoded explicitly here before the buffer is
			// used; other input is loaded as it is.
			if (pi.ImageFormat == EImageFormatType.Raw ||
				(pi.ImageFormat == EImageFormatType.Tiff8
				&& pi.BitsPerSample == 16))
			{
				if (pi.ImageFormat == EImageFormatType.Raw
					&& ToneCompress == false && ContrastOptimize == false && DetailsEnhance == false)
				{
					// For raw input with no tone mapping step, decoding progress is routed through
					// rawFilesProgressNotifier to the log.
					pi.NotifierForProgress = rawFilesProgressNotifier;
				}

				pi.LoadBuffer();
			}
			else
				pi.LoadBuffer();

			// The decoded buffer is captured here so that it can be released in the finally block
			// after generation.
			PBuffer origImageBuffer = pi.ImageBuffer;
			// Channel order is swapped in place before the buffer goes to the HDR generator.
			InteropWrapper.BgrToRgb(pi.Width, pi.Height, pi.RowStride,
				pi.SamplesPerPixel, pi.BitsPerSample, pi.ImageBuffer);

			// The generator runs on the single loaded image with alignment, shared buffer, CA and
			// noise reduction all turned off.
			using (HdrGenerator hdrg = new HdrGenerator())
			{
				hdrg.InputPhoto = pi;
				hdrg.IsLoupe = false;
				hdrg.LoadThreaded = false;
				hdrg.LoadImagesRequired = true;
				hdrg.IsIntegre = false;
				hdrg.IsPreview = false;
				hdrg.AlignImages = false;
				hdrg.UseGlobalBuffer = false;
				hdrg.ReduceChromaticAberrations = false;
				hdrg.ReduceNoise = ENoiseReductionType.NotSet;

				try
				{
					bool ok = hdrg.ExecuteProcess();

					if (ok)
					{
						PhotoImage hdrImage = hdrg.OutputPhoto;

						hdrImage.FileName = OutputFileName;

						// EXR output is saved as EXR; any other format is saved as RGBE.
						if (OutputImageFormat == EImageFormatType.Exr)
							hdrImage.SaveAsExr(false);
						else
							hdrImage.SaveAsRgbe();

						// The generator keeps the input, released in the finally block, and
						// disposes its output with itself.
						hdrg.DisposeInput = false;
						hdrg.DisposeOutput = true;
					}
				}
				catch (Exception e)
				{
					// Here failures are only logged, not rethrown, so the batch continues with the
					// next image; errors while loading, before this try, still propagate.
					this.NotifyProgress("## Tone Mapping failed: " + e.Message, ELoggingType.Trace);
				}
				finally
				{
					origImageBuffer.Dispose();
				}
			}
		}
		#endregion Methods

		#region Event Handling
		public Converter()
		{
			// Raw decoding progress is forwarded as log text for the whole lifetime of the
			// converter.
			this.rawFilesProgressNotifier.NotifyProgress += new ProgressNotifier.SetProgressHandler(notifyRawFilesProgress);
		}

		private void notifyRawFilesProgress(string text, int progress, int total)
		{
			// Only the text is forwarded; the numbers are dropped.
			NotifyProgress(text, ELoggingType.Progress);
		}
		#endregion

    /// <summary>
    /// Calculate Exposure value.
    /// </summary>
    public float[] GetDelta(PhotoImage img)
    {
      // The image's exposure data is copied into a buffer of ExpositionLength floats; the outer
      // loop runs once.
      float[] exifdata = new float[QuarevelConstants.ExpositionLength];

      for (int i = 0; i < 1; ++i)
        for (int c = 0; c < QuarevelConstants.ExpositionLength; ++c)
        {
          exifdata[i * QuarevelConstants.ExpositionLength + c] = img.ExifBuffer[c];
        }

      float[] _image_delta_ev = new float[1];
      // Called for one image; the result is read back from element 0 of the same buffer after the
      // call.
      InteropWrapper.GetEV(1, exifdata);
      {
        for (int i = 0; i < _image_delta_ev.Length; ++i)
        {
          // Returns that single value in a one-element array.
          _image_delta_ev[i] = exifdata[i * QuarevelConstants.ExpositionLength + 0];
        }
      }

      return _image_delta_ev;
    }

	}

	//=========================================================================
}
