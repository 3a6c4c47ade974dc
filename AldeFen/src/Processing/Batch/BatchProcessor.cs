/*
 * Runs a batch of image sets through an external command-line executable, one child process per
 * set. Properties gather inputs and options. StartBatch runs StartBatchProcess on a pool thread,
 * which for each set builds an argument string from the options and the set's files, starts the
 * process and reads its standard output on a second thread. TreatCode turns numeric output lines
 * into localized progress messages and local progress steps, and TreatReturnCode turns the exit
 * code into an error text. The fields indexImage and currentSetNumber select the images, output
 * folder and naming every helper uses, and outputDirs records which output folders received a
 * result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

using Quarevel.Utils;
using GarroLio;
using AldeFen.Processing.Settings;
using System.Collections;

namespace AldeFen.Processing.Batch
{
    /// <summary>
    /// Implements IProcess through StartProcess(callBack) and StopProcessing near the end. An
    /// instance is configured through its properties, then started. StartBatchProcess resets its
    /// per-batch state (outputDirs, the XMP caches, global progress) at the start of each run.
    /// </summary>
    public class BatchProcessor : IProcess
    {
        /// <summary>
        /// Output file naming choice. The enum values are not the codes sent to the tool.
        /// BuildArguments maps FirstImage to 0, SetNumberStartLong to 1, SetNumberStartShort to 2,
        /// SetNumberEndLong to 3, SetNumberEndShort to 4, FirstImageDontConcatenate to 5 and
        /// FolderName to 9. Reordering the members therefore leaves the command line unchanged, but
        /// a new member needs its own case there.
        /// </summary>
        public enum ENamingType
        {
            FirstImage =                0,
            SetNumberStartLong =        1,
            SetNumberStartShort =       2,
            SetNumberEndLong =          3,
            SetNumberEndShort =         4,
            FolderName =                5,
            FirstImageDontConcatenate = 6
        }

        #region Private Attributes

        // Embeded progress recording.
        private const int       CodeProcessRaw = 1001;
        private const int       CodeNoiseReduction = 1005;
        private const int       CodeAlign = 1010;
        private const int       CodeGenerateHdr = 1103;

        private const int		CodeStripGenerateHdr = 1110;
        /// <summary>
        /// Codes from CodeStripProcess up to CodeStripProcess + 499 carry a strip number. TreatCode
        /// reads 1503, for example, as strip 3 and then handles it as CodeStripProcess.
        /// </summary>
        private const int       CodeStripProcess = 1500;

        /// <summary>
        /// The tone mapping and blending codes below come with a subcode. That subcode is the
        /// preset's index in presetNames and presetIsBuiltin, which TreatCode uses to name the
        /// preset being applied.
        /// </summary>
        private const int       CodeToneMapDE = 1201;
        private const int       CodeToneMapTC = 1202;
        private const int       CodeToneMapContrastOptimizer = 1203;

        private const int       CodeBlendingAverage = 1100;
        private const int       CodeBlendingAuto = 1101;
        private const int       CodeBlendingAdjust = 1102;
        private const int       CodeBlendingIntensive = 1104;
        private const int		CodeBlendingRealistic = 1105;

        /// <summary>
        /// When this code arrives, TreatCode marks the current output folder as populated in
        /// outputDirs.
        /// </summary>
        private const int       CodeAtLeastOneOutputOK = 5000;

        /// <summary>
        /// The child process of the current set. InitProcess creates it, StartProcess disposes it
        /// and sets it to null at the end, and StopBatch reads it from another thread to kill it.
        /// </summary>
        private Process         procQuarevelCL;

        /// <summary>
        /// Last strip number parsed from a strip code; it only fills the strip progress message.
        /// </summary>
        private int         stripNumber = 1;
        /// <summary>
        /// StopBatch sets this, and it is cleared when a batch or a set starts. The batch loop
        /// checks it before each set, and BatchDone reports it.
        /// </summary>
        private bool        cancelled;

        // Input arguments
        private string[]            inputImages = null;
        /// <summary>
        /// Display names of the presets in input order, with &amp;&amp; turned into &amp;.
        /// BuildArguments rebuilds this list, and presetIsBuiltin runs in parallel at the same
        /// indexes.
        /// </summary>
        private List<string>        presetNames = null;
        private List<bool>          presetIsBuiltin = null;
        private string              outputPath;
        private bool                outputRelativeToSource = false;
        private int                 jpegQuality = 100;

        // Calc arguments
        private int             indexImage;
        private bool            generateHdr = false;
        private int             ldrBits = 0;
        /// <summary>
        /// Sizes of the consecutive sets in inputImages. For example, {3, 2} makes images 0 to 2
        /// the first set and 3 to 4 the second. Its length is the number of sets processed.
        /// </summary>
        private int[]           numberOfImagesInSet;
        private bool            alignImages = true;
        private bool            noCrop = false;
        private bool            saveAlignedOutput = false; // Save output of aligned process ?
        private float           alignmentMaxShiftProportion = 0;
        private EAlignmentType  alignmentType = EAlignmentType.Translation;
        private bool            customLocation = false;
        private bool            deleteHdr = false;
        private EImageFormatType hdrSaveType = EImageFormatType.HdrFormat;
        private EImageFormatType ldrSaveType = EImageFormatType.Jpeg;
        private bool            findSettingsTCFromFile = false;
        private bool            findSettingsDEFromFile = false;
        /// <summary>
        /// Per tone mapping method, maps an input folder to the XMP file found there, including
        /// null when none was found. StartBatchProcess only creates each table when the matching
        /// find flag is on.
        /// </summary>
        private Hashtable       folderXMPTCFiles;
        private Hashtable       folderXMPDEFiles;
        /// <summary>
        /// XMP files that BuildArguments writes for presets that have settings but no file; they
        /// are deleted when the batch ends.
        /// </summary>
        private List<string>    temporaryXmpFiles = new List<string>();
        private ToneMappingSettings settingsTC = null;
        private ToneMappingSettings settingsDE = null;
        private HdrSettings     settingsHdr = null;
        private bool            saveCustomSettings = false;
        private ENamingType     namingType = ENamingType.FirstImage;
        private string          namingSuffix = null;
        /// <summary>
        /// maxGlobalProgress is the sum of ProgressWeightingForSet over all sets, or the set count
        /// when that sum exceeds Int32.MaxValue. maxLocalProgress counts the steps expected for one
        /// set and is recomputed by BuildArguments.
        /// </summary>
        private int             maxGlobalProgress;
        private int             maxLocalProgress;
        private int             progressGlobal;
        private int             progressLocal;
        private int             currentSetNumber;
        /// <summary>
        /// Maps each output folder used so far to whether it received at least one result.
        /// StartProcess adds entries as false, and TreatCode sets them to true.
        /// </summary>
        private Hashtable       outputDirs;
        /// <summary>
        /// When set, replaces the text of every text notification, including log and error lines.
        /// </summary>
        private string 	        msgOverride = null;
        private int             resizeLongEdge = 0;
        private int             resizeShortEdge = 0;
        private bool            resizeShortEdgeProportionally = false;
        private int             sharpenAmount = 0;
        private float           sharpenRadius = 0;
        private int             sharpenThreshold = 0;
        private int             contrastHighlights = 0;
        private int             contrastLights = 0;
        private int             contrastShadows = 0;
        private int             contrastDarks = 0;

        /// <summary>
        /// Exit code of the most recently finished set, after the sign correction made on Unix.
        /// </summary>
        private int             lastReturnCode;

        /// <summary>
        /// Presets applied to every set. BuildArguments iterates this list unless GenerateHdrOnly
        /// or SaveAlignedOutput is on, so in every other run it must be set.
        /// </summary>
        private List<CustomSettings> inputPresets;

        /// <summary>
        /// Sends a text message to BatchProgressing subscribers and to the progress meter, when
        /// each is set. The meter is always given 0 of 1 here; numeric progress goes through the
        /// other overload.
        /// </summary>
        protected void NotifyProgress(String progressText, ELoggingType messageType)
        {
            if (msgOverride != null) progressText = msgOverride;
			if (BatchProgressing != null) BatchProgressing(progressText, messageType);
            if (notifier != null) notifier.SetProgress(progressText, 0, 1);
        }
        /// <summary>
        /// Routes numeric progress: local values (steps within one set) go to
        /// BatchProgressedLocally, global values (weighted progress over all sets) to
        /// BatchProgressedGlobally.
        /// </summary>
        protected void NotifyProgress(bool local, int curVal, int maxVal)
        {
            if (local)
            {
                if (BatchProgressedLocally != null) BatchProgressedLocally(curVal, maxVal);
            }
            else
            {
                if (BatchProgressedGlobally != null) BatchProgressedGlobally(curVal, maxVal);
            }
        }
 
        /// <summary>
        /// Setting either property raises the matching event with the current maximum, so each "+=
        /// 1" in TreatCode both counts a step and notifies.
        /// </summary>
        private int ProgressGlobal
        {
            get { return progressGlobal; }
            set { progressGlobal = value; NotifyProgress(false, progressGlobal, maxGlobalProgress); }
        }
        private int ProgressLocal
        {
            get { return progressLocal; }
            set { progressLocal = value; NotifyProgress(true, progressLocal, maxLocalProgress); }
        }

        #endregion

        /// <summary>
        /// All settings come from properties and nothing is prepared here, so outputDirs and the
        /// XMP caches stay null until a batch starts.
        /// </summary>
        public BatchProcessor()
		{
		}
 
		#region Input arguments

        /// <summary>
        /// All images of all sets, concatenated in set order; NumberOfImagesInSet splits them into
        /// sets.
        /// </summary>
        public string[] InputImages
        {
            get { return inputImages; }
            set { inputImages = value; }
        }
        public List<CustomSettings> InputPresets
        {
            get { return inputPresets; }
            set { inputPresets = value; }
        }
 
        /// <summary>
        /// Always stored ending in a backslash: C:\out becomes C:\out\, while C:\out\ is kept as
        /// is. GetCurrentOutputPath and the -d argument rely on this.
        /// </summary>
        public string OutputPath
        {
            get { return outputPath; }
            set { outputPath = value + (value.LastIndexOf("\\") != value.Length - 1 ? "\\" : ""); }
        }

        /// <summary>
        /// When true, OutputPath is taken relative to the folder of each set's first image, so
        /// different sets can write to different folders.
        /// </summary>
        public bool OutputRelativeToSource
        {
            get { return outputRelativeToSource; }
            set { outputRelativeToSource = value; }
        }

        /// <summary>
        /// Output folders that received at least one result in the last batch;
        /// UnpopulatedOutputFolders lists those that did not. Both read outputDirs, which exists
        /// only after a batch has started.
        /// </summary>
        public string[] PopulatedOutputFolders
        {
            get { return GetFolderList(true); }
        }

        public string[] UnpopulatedOutputFolders
        {
            get { return GetFolderList(false); }
        }
 
        /// <summary>
        /// When true, BuildArguments skips the preset loop, so no preset arguments are built.
        /// </summary>
        public bool GenerateHdrOnly
        {
            get { return generateHdr; }
            set { generateHdr = value; }
        }

        public int[] NumberOfImagesInSet
        {
            get { return numberOfImagesInSet; }
            set { numberOfImagesInSet = value; }
        }

        public int JpegQuality
        {
            get { return jpegQuality; }
            set { jpegQuality = value; }
        }

        /// <summary>
        /// Adds the -a option and one local step per set, and adds alignment time to each set's
        /// progress weight.
        /// </summary>
        public bool AlignImages
        {
            get { return alignImages; }
            set { alignImages = value; }
        }

        public EAlignmentType AlignmentType
        {
            get { return alignmentType; }
            set { alignmentType = value; }
        }

        /// <summary>
        /// A proportion of the image size; 0 selects the batch default. BuildArguments multiplies
        /// it by 100, so 0.05 is passed as 5.
        /// </summary>
        public float AlignmentMaxShiftProportion
        {
            get { return alignmentMaxShiftProportion; }
            set { alignmentMaxShiftProportion = value; }
        }
        public bool NoCrop
        {
            get { return noCrop; }
            set { noCrop = value; }
        }

        /// <summary>
        /// Also skips the preset loop in BuildArguments and adds the letter s to the alignment
        /// option.
        /// </summary>
        public bool SaveAlignedOutput
        {
            get { return saveAlignedOutput; }
            set { saveAlignedOutput = value; }
        }

        public bool CustomLocation
        {
            get { return customLocation; }
            set { customLocation = value; }
        }

        /// <summary>
        /// Passes -h remove. Unless a preset needs it, it also drops the -3 save step and its local
        /// progress step.
        /// </summary>
        public bool DeleteHdr
        {
            get { return deleteHdr; }
            set { deleteHdr = value; }
        }

        public EImageFormatType HdrSaveType
        {
            get { return hdrSaveType; }
            set { hdrSaveType = value; }
        }

        public EImageFormatType LdrSaveType
        {
            get { return ldrSaveType; }
            set { ldrSaveType = value; }
        }

        /// <summary>
        /// When on, GetXMPSettingsFile searches the set's input folder for a loadable XMP file
        /// before falling back to DetailsEnhancerSettings; the tone compressor flag below works the
        /// same way.
        /// </summary>
        public bool FindDetailsEnhancerSettingsFromFile
        {
            get { return findSettingsDEFromFile; }
            set { findSettingsDEFromFile = value; }
        }

        public ToneMappingSettings DetailsEnhancerSettings
        {
            get { return settingsDE; }
            set { settingsDE = value; }
        }

        public bool FindToneCompressorSettingsFromFile
        {
            get { return findSettingsTCFromFile; }
            set { findSettingsTCFromFile = value; }
        }

        public ToneMappingSettings ToneCompressorSettings
        {
            get { return settingsTC; }
            set { settingsTC = value; }
        }

        /// <summary>
        /// Bit depth passed with -bi; it is only passed when above 0.
        /// </summary>
        public int LdrBits
        {
            get { return ldrBits; }
            set { ldrBits = value; }
        }

        public HdrSettings HdrGenerationSettings
        {
            get { return settingsHdr; }
            set { settingsHdr = value; }
        }

        public bool SaveCustomSettings
        {
            get { return saveCustomSettings; }
            set { saveCustomSettings = value; }
        }
        public ENamingType NamingType
        {
            get { return namingType; }
            set { namingType = value; }
        }

        public string NamingSuffix
        {
            get { return namingSuffix; }
            set { namingSuffix = value; }
        }

        public string OverrideMessage
        {
            get { return msgOverride; }
            set { msgOverride = value; }
        }

        public int ResizeLongEdge
	    {
		    get { return resizeLongEdge;}
		    set { resizeLongEdge = value;}
	    }

	    public int ResizeShortEdge
	    {
		    get { return resizeShortEdge;}
		    set { resizeShortEdge = value;}
	    }

	    public bool ResizeShortEdgeProportionally
	    {
		    get { return resizeShortEdgeProportionally;}
		    set { resizeShortEdgeProportionally = value;}
	    }

	    public int SharpenAmount
	    {
		    get { return sharpenAmount;}
		    set { sharpenAmount = value;}
	    }

	    public float SharpenRadius
	    {
		    get { return sharpenRadius;}
		    set { sharpenRadius = value; }
	    }

	    public int SharpenThreshold
	    {
		    get { return sharpenThreshold;}
		    set { sharpenThreshold = value;}
	    }

	    public int ContrastHighlights
	    {
		    get { return contrastHighlights;}
		    set { contrastHighlights = value;}
	    }

	    public int ContrastLights
	    {
		    get { return contrastLights;}
		    set { contrastLights = value;}
	    }

	    public int ContrastShadows
	    {
		    get { return contrastShadows;}
		    set { contrastShadows = value;}
	    }

	    public int ContrastDarks
	    {
		    get { return contrastDarks;}
		    set { contrastDarks = value;}
	    }

        /// <summary>
        /// Read after a batch to learn how the last set ended; negative values are errors.
        /// </summary>
        public int LastReturnCode
        {
            get { return lastReturnCode; }
        }

        #endregion

        #region Events

        /// <summary>
        /// These events are raised from the batch thread and the output reader thread, not from the
        /// thread that called StartBatch.
        /// </summary>
        public event QuarevelEvents.BatchProgressHandler  BatchProgressing;
        public event QuarevelEvents.BatchProgressNumberHandler BatchProgressedGlobally;
        public event QuarevelEvents.BatchProgressNumberHandler BatchProgressedLocally;

        /// <summary>
        /// Raised once per batch by BatchDone, with true when the batch was cancelled.
        /// </summary>
        public event QuarevelEvents.BatchFinishedHandler  BatchFinished;

        #endregion

        #region Methods

        /// <summary>
        /// Only checks that input images were set; set sizes, presets and the output path are not
        /// checked here.
        /// </summary>
        protected Boolean VerifyIntegrity()
        {
            Boolean             rt = true;
            rt = rt && inputImages != null;
            return rt;
        }

        /// <summary>
        /// Warns when strip-by-strip HDR generation and alignment are both enabled; both options
        /// are still passed.
        /// </summary>
        protected void PrintSettingsWarnings()
        {
            if (HdrGenerationSettings != null)
            {
                if (HdrGenerationSettings.StripByStrip && AlignImages)
                    NotifyProgress(LocalText.TextMsgBatchWarnStripAlign, ELoggingType.Normal);
            }
        }

        /// <summary>
        /// Builds the option part of the command line for the current set, reading currentSetNumber
        /// and indexImage for set numbering and folder naming. It also rebuilds presetNames and
        /// presetIsBuiltin and recomputes maxLocalProgress, which TreatCode's steps are measured
        /// against. It must therefore run before the process starts and its output is read.
        /// </summary>
        protected String BuildArguments()
        {
            uint nCode;
            // A value computed by the interop layer, written in hexadecimal after -Z; 255 would
            // appear as FF.
            nCode = (uint)InteropPM.CalcSumCode();
            // Counts the steps of one set: 1, plus one per preset, plus one each for the save
            // step, noise reduction and alignment when they apply. With two presets, the HDR kept,
            // no noise reduction and alignment on, it ends at 5.
            maxLocalProgress = 1; // Start count, but cannot be 0


            System.Text.StringBuilder  rt = new System.Text.StringBuilder();
            rt.Append("-z ");
            rt.AppendFormat("-Z {0:X} ", nCode);

            PrintSettingsWarnings();

            // The -3 save step is requested when the HDR is kept, or when any preset has a
            // processing method below 3.
            Boolean customFiles = !DeleteHdr;
            if (!GenerateHdrOnly && !SaveAlignedOutput)
            {
                presetNames = new List<string>();
                presetIsBuiltin = new List<bool>();
                foreach (CustomSettings cs in inputPresets)
                {
                    maxLocalProgress++; // Apply custom settings per image set

				    string pn = cs.Name;

				    // Builds the short name passed with -xn. Whitespace before a final number is
				    // removed, other whitespace runs become one underscore, && becomes & and
				    // quotes are dropped. "My Preset  2" becomes My_Preset2, while presetNames
				    // keeps "My Preset  2", changing only && to &.
				    string pattern = @"(\s+(\d+))$";
				    Regex r = new Regex(pattern);
				    pn = r.Replace(pn, "${2}");
				    pattern = @"(\s+)";
				    r = new Regex(pattern);
				    pn = r.Replace(pn, " ");
				    pn = pn.Replace(" ", "_");
				    pn = pn.Replace("&&", "&");
				    pn = pn.Replace("\"", "");
				    presetNames.Add(cs.Name.Replace("&&", "&"));
				    presetIsBuiltin.Add(cs.Type == CustomSettings.SettingsType.BuiltInPreset);


                    if (cs.ProcessingMethod < 3)
                        customFiles = true;


                    // A preset given by file name. Two localized names select the switches -0 and
                    // -1. Any other name is passed as a file with -x, plus a name with -xn only
                    // when there is more than one preset.
                    if (cs.FileName != null)
                    {
					    if (cs.FileName == LocalText.TextTxtAve)
						    rt.AppendFormat("{0} ", "-0");
					    else if (cs.FileName == LocalText.TextPresetThumbnailsFusionAuto)
						    rt.AppendFormat("{0} ", "-1");
					    else
					    {
						    rt.AppendFormat("-x \"{0}\" ", cs.FileName);
						    if (inputPresets.Count>1)
                                rt.AppendFormat("-xn \"{0}\" ", pn);
					    }
                    }
                    else
                    {
					    // A preset with settings but no file reuses the file its settings were
					    // last loaded from. Otherwise the settings are written to a new temporary
					    // file, which is recorded so StartBatchProcess can delete it at the end.
					    if (cs.Settings != null)
					    {
						    XmpSettings settingsXmp = cs.Settings as XmpSettings;
						    string tempFile = settingsXmp.LastFileNameLoaded;
						    if (tempFile == null)
						    {
							    tempFile = RegistryAccess.GetTemporaryFileName();
							    settingsXmp.SaveXmpParams(tempFile);
							    temporaryXmpFiles.Add(tempFile);
						    }
						    rt.AppendFormat("-x \"{0}\" ",  tempFile);
						    // Custom-type presets get no -xn name even when several presets are
						    // used.
						    if (inputPresets.Count>1 && cs.Type != CustomSettings.SettingsType.CustomSettings)
							    rt.AppendFormat("-xn \"{0}\" ", pn);
					    }
                    }
                }
            }

            // The thread count is read again from RegistryAccess for every set.
            rt.AppendFormat("-mp {0} ", RegistryAccess.NumberOfProcessorsToUse);

            if (customFiles)
            {
                maxLocalProgress++; // Save image part
                rt.AppendFormat("{0} ", "-3");
            }

            if (HdrGenerationSettings != null)
            {
                // ForceEvSpacing 1 passes -e and 2 passes -ef, both followed by DefaultEV with two
                // decimals, so 1.5 is written as 1.50. Any other value passes neither.
                if (HdrGenerationSettings.ForceEvSpacing == 1)
				    rt.AppendFormat("{0} {1:F2} ", "-e", HdrGenerationSettings.DefaultEV);
			    else if (HdrGenerationSettings.ForceEvSpacing == 2)
				    rt.AppendFormat("{0}f {1:F2} ", "-e", HdrGenerationSettings.DefaultEV);

	            if (HdrGenerationSettings.ReduceChromaticAberrations)
                    rt.AppendFormat("{0} ", "-ca");

                // Noise reduction adds a local step and passes the mode as -no0 (Uniform), -no1
                // (Heavy), -no2 (CyanMagenta) or -no9 (Extreme), followed by the strength with
                // -nr.
                if (HdrGenerationSettings.ReduceNoise != ENoiseReductionType.None)
	            {
                    int n = 0;
                    maxLocalProgress++;
                    switch (HdrGenerationSettings.ReduceNoise)
                    {
                        case ENoiseReductionType.Uniform:
                            n = 0;
                            break;
                        case ENoiseReductionType.Heavy:
                            n = 1;
                            break;
                        case ENoiseReductionType.CyanMagenta:
                            n = 2;
                            break;
                        case ENoiseReductionType.Extreme:
                            n = 9;
                            break;
                    }     
		            rt.AppendFormat("{0} ","-no" + n.ToString()); 
                    rt.AppendFormat("{0} {1} ", "-nr", HdrGenerationSettings.NoiseReductionStrength);
	            }

                if (HdrGenerationSettings.CurveType == ECurveType.Linear)
                    rt.AppendFormat("{0} 1 ", "-cu");

	            // Floating layer
	            if (HdrGenerationSettings.StripByStrip)
                    rt.AppendFormat("{0} ", "-mh");

                // Generated HDR colore space
	            if (HdrGenerationSettings.ColorTemperature > 0 || HdrGenerationSettings.ColorTemperature == -1)
                    rt.AppendFormat("{0} {1} ", "-wb", HdrGenerationSettings.ColorTemperature);
                // Colour space 1 is not passed; any other value goes with -co. Just above, white
                // balance is only passed for a positive temperature or for the value -1.
                if (HdrGenerationSettings.OutputColorSpace != 1)
                    rt.AppendFormat("{0} {1} ", "-co", HdrGenerationSettings.OutputColorSpace);
            }

            // Ghost removal is passed only when it is enabled with a strength above 0, together
            // with the base exposure setting.
            if (HdrGenerationSettings.DeghostingEnabled && HdrGenerationSettings.DeghostingStrength > 0)
	        {
		        rt.AppendFormat("{0} {1} ", "-g", HdrGenerationSettings.DeghostingStrength);
		        rt.AppendFormat("{0} {1} ", "-go", HdrGenerationSettings.DeghostingBaseExposure);
	        }

            // Align option
            if (AlignImages)
            {
                maxLocalProgress++;
                // The alignment type is passed as its enum value plus one, so value 0 gives -a1.
                // The letters n (no crop) and s (save aligned output) are attached directly, as in
                // -a1ns, before the space.
                rt.AppendFormat("{0}", "-a"+((int)AlignmentType+1).ToString()); 
                if (NoCrop && SaveAlignedOutput)
                    rt.Append("ns");
                else if (NoCrop)
                    rt.Append("n");
                else if (SaveAlignedOutput)
                    rt.Append("s");
                rt.Append(" ");
                // A maximum shift of zero falls back to the batch default. The proportion is sent
                // as a percentage, so 0.05 becomes 5.
                float maxShift = AlignmentMaxShiftProportion;
                if (maxShift == 0)
				    maxShift = QuarevelConstants.AlignmentDefaultMaxShiftProportionBatch;
			    maxShift *= 100;
                rt.AppendFormat("{0} {1} ", "-am", maxShift);
            }

		    rt.AppendFormat("{0} ", "-tr");

		    // The keyword is quoted, so any quote inside it is removed to keep the argument whole.
		    if (MiscUtils.StringIsSet(RegistryAccess.TagKeyword))
			    rt.AppendFormat("{0} \"{1}\" ", "-k", RegistryAccess.TagKeyword.Replace("\"", ""));
		
		    int demosaicingQuality = (int)RegistryAccess.DemosaicingQuality;
		    if (demosaicingQuality > 0)
			    rt.AppendFormat("{0} {1} ", "-r", demosaicingQuality);
		
		    // All four contrast values are passed as soon as any one of them is positive, so the
		    // others may be sent as zeros.
		    if (contrastDarks > 0 || contrastShadows > 0 || contrastHighlights > 0 || contrastLights > 0)
		    {
                rt.AppendFormat(" {0} {1}", "-ch", contrastHighlights);
                rt.AppendFormat(" {0} {1}", "-cl", contrastLights);
                rt.AppendFormat(" {0} {1}", "-cs", contrastShadows);
                rt.AppendFormat(" {0} {1} ", "-cd", contrastDarks);
		    }
		
		    // Radius and threshold are only passed when the amount is positive.
		    if (sharpenAmount > 0)
		    {
                rt.AppendFormat(" {0} {1}", "-sa", sharpenAmount);
                rt.AppendFormat(" {0} {1}", "-sr", sharpenRadius);
                rt.AppendFormat(" {0} {1} ", "-st", sharpenThreshold);
		    }
		    rt.Append(" ");
		
		    // Resize needs both edges set; the last number is 1 when the short edge is scaled
		    // proportionally, otherwise 0.
		    if (resizeShortEdge > 0 && resizeLongEdge > 0)
                rt.AppendFormat("{0} {1} {2} {3} ", "-rs", resizeLongEdge, resizeShortEdge, resizeShortEdgeProportionally? 1 : 0);
		
		    bool appendFolderName = false;
		    bool appendSetNumber = false;
		    bool concatenateSuffix = false;
		
		    // A non-empty suffix switches the naming option from -n to -ns and adds the suffix,
		    // quoted and with quotes removed, after the naming code.
		    if (namingSuffix != null && namingSuffix.Length > 0)
		    {
                rt.Append("-ns");
			    concatenateSuffix = true;
		    }
		    else
			    rt.Append("-n");
		
		    rt.Append(" ");
		    // Set-number modes also pass -q with the one-based set number, so the third set gives
		    // -q 3. The folder mode passes the folder of the set's first image with -o.
		    switch(NamingType)
		    {
			    case ENamingType.FirstImage:
                    rt.Append("0");
				    break;
			    case ENamingType.FirstImageDontConcatenate:
                    rt.Append("5");
				    break;
			    case ENamingType.SetNumberStartShort:
                    rt.Append("2");
				    appendSetNumber = true;
				    break;
			    case ENamingType.SetNumberStartLong:
                    rt.Append("1");
				    appendSetNumber = true;
				    break;
			    case ENamingType.SetNumberEndShort:
                    rt.Append("4");
				    appendSetNumber = true;
				    break;
			    case ENamingType.SetNumberEndLong:
                    rt.Append("3");
				    appendSetNumber = true;
				    break;
			    case ENamingType.FolderName:
                    rt.Append("9");
				    appendFolderName = true;
				    break;
		    }
		
		    rt.Append(" ");
		    if (concatenateSuffix)
                rt.AppendFormat("\"{0}\" ", namingSuffix.Replace("\"", ""));
		
		    if (appendSetNumber)	
                rt.AppendFormat("{0} {1} ", "-q", currentSetNumber + 1);
		
		    if (appendFolderName)
            {
                rt.AppendFormat("{0} \"{1}\" ", "-o", FileUtils.GetImmediateFolderName(inputImages[indexImage]));
            }
                
		
		    if (LdrBits > 0)
			    rt.AppendFormat("{0} {1} ",  "-bi", LdrBits);
			
		    // -h can appear twice: once for the EXR format and once for removal, when both apply.
		    if (HdrSaveType == EImageFormatType.Exr)
			    rt.AppendFormat("{0} {1} ", "-h", "exr");
		
		    if (DeleteHdr)
			    rt.AppendFormat("{0} {1} ", "-h", "remove");
		
		    // JPEG quality is only passed when it differs from 100. -s always names the format:
		    // tif for TIFF and jpg for every other type.
		    if (LdrSaveType == EImageFormatType.Jpeg)
		    {
			    if (JpegQuality != 100)
				    rt.AppendFormat("{0} {1} ",  "-j", JpegQuality);
		    }
		
		    rt.AppendFormat("{0} {1} ", "-s", LdrSaveType == EImageFormatType.Tiff? "tif" : "jpg");
		
		    // A custom temporary directory is passed without its trailing backslash. Under the
		    // usual Windows argument parsing, a backslash right before the closing quote would
		    // escape it.
		    string tmpDir = RegistryAccess.TemporaryDirectory;
		    if (tmpDir != Path.GetTempPath())
		    {
			    if (tmpDir.EndsWith("\\"))
				    tmpDir = tmpDir.Substring(0, tmpDir.Length-1);
			    rt.AppendFormat("{0} \"{1}\" ","-sd", tmpDir);
		    }
		
		    // OutputPath already ends with a backslash, and one more is written before the closing
		    // quote. C:\out\ is written as "C:\out\\", which the same parsing rule reads back as
		    // C:\out\.
		    rt.AppendFormat("{0} \"{1}\\\" ", "-d", GetCurrentOutputPath());

            return rt.ToString();
        }

        /// <summary>
        /// Quotes the current set's file names, starting at indexImage. Indexes past the end of
        /// inputImages are skipped, so a set size larger than the remaining images passes only the
        /// images that exist. With sizes {3, 2}, the second set passes images 3 and 4.
        /// </summary>
        protected String GetCurrentFiles()
        {
            System.Text.StringBuilder   rt = new System.Text.StringBuilder();
            for (int i = indexImage; i < indexImage + numberOfImagesInSet[currentSetNumber]; i++)
            {
                if (i < inputImages.Length)
                    rt.AppendFormat("\"{0}\" ", inputImages[i]);
            }
            return rt.ToString();
        }

        /// <summary>
        /// True only when every image of the current set ends in .tiff or .TIFF; names ending in
        /// .tif or .Tiff count as not TIFF. TreatReturnCode uses it to choose its out-of-memory
        /// message.
        /// </summary>
        protected Boolean CurrentFilesAreTIFF
        {
            get
            {
                Boolean result = true;
                for (int i = indexImage; i < indexImage + numberOfImagesInSet[currentSetNumber]; i++)
                {
                    if ( ! (inputImages[i].EndsWith(".tiff") ||  inputImages[i].EndsWith(".TIFF"))) 
                    {
                        result = false;
                        break;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Folder of the current set's first image; GetXMPSettingsFile uses it as the cache key.
        /// </summary>
        protected string GetCurrentInputPath()
        {
            return FileUtils.GetFilePath(inputImages[indexImage]);
        }
 
        /// <summary>
        /// For relative output, OutputPath is appended to the first image's folder, with a
        /// separator added when missing: D:\shots and HDR\ give D:\shots\HDR\. The result also keys
        /// outputDirs, so every caller must get it the same way.
        /// </summary>
        protected String GetCurrentOutputPath()
        {
            String result;
            if (outputRelativeToSource)
            {
                string inputPath = FileUtils.GetFilePath(inputImages[indexImage]);
                if (! inputPath.EndsWith("\\"))
                    inputPath += "\\";
                result = inputPath + OutputPath;
            }
            else
            {
                result = OutputPath;
            }
            return result;
        }

        /// <summary>
        /// Returns the first .xmp file, in the order Directory.GetFiles lists them, that loads as
        /// settings for the given method. Files that throw while loading are skipped, and null
        /// means none loaded.
        /// </summary>
        protected String SearchForXMPFile(string folder, EToneMappingMethod method)
        {
            System.Collections.ArrayList    rtArray = new System.Collections.ArrayList();
            String[]                        arrayFiles = Directory.GetFiles(folder, "*.xmp");

            ToneMappingSettings settings = new ToneMappingSettings(method);
            foreach(string xmpFile in arrayFiles)
            {
                try
                {
                    settings.LoadXmpParams(xmpFile);
                    return xmpFile;
                }
                catch(Exception)
                {
                }
            }
            return null;
        }

        /**
         * We search for a xmp file in the current folder (given by GetCurrentInputPath()).
         * The method for the xmp file is the same as the parameter method.
         * We first look at a cached hashtable for the folder. If an entry is not listed,
         * we search the folder for a loadable xmp file. If not found, we default to the output path.
         */
        protected String GetXMPSettingsFile(EToneMappingMethod method, Boolean log)
        {
            String                      rt = null;
            Hashtable                   folderXMPFiles;
            ToneMappingSettings         settings;
            bool                        findSettingsFromFile;

            if (method == EToneMappingMethod.DetailsEnhancer)
            {
                findSettingsFromFile = FindDetailsEnhancerSettingsFromFile;
                settings = settingsDE;
                folderXMPFiles = folderXMPDEFiles;
            }
            else if (method == EToneMappingMethod.ToneCompressor)
            {
                findSettingsFromFile = FindToneCompressorSettingsFromFile;
                settings = settingsTC;
                folderXMPFiles = folderXMPTCFiles;
            }
            else
            {
                // Only the details enhancer and the tone compressor have settings and caches here.
                throw new ArgumentException("Invalid tone mapping method " + method + " passed to GetXMPSettingsFile");
            }

            // The cache also stores null results, so a folder with no usable file is searched only
            // once per batch. The cache table must exist, which StartBatchProcess ensures when the
            // find flag is on.
            if (findSettingsFromFile)
            {
                if (folderXMPFiles.ContainsKey(GetCurrentInputPath()))
                {
                    rt = (String) folderXMPFiles[GetCurrentInputPath()];
                }
                else
                {
                    rt = SearchForXMPFile(GetCurrentInputPath(), method);
                    folderXMPFiles[GetCurrentInputPath()] = rt;
                }

                if (rt != null)
                    NotifyProgress(String.Format(LocalText.TextBatchUsingXMPFile, rt, LocalText.GetMethodName(method)), ELoggingType.Normal);
                else
                    NotifyProgress(String.Format(LocalText.TextBatchNoXMPFileFound, LocalText.GetMethodName(method)), ELoggingType.Normal);
            }

            // The configured settings for the method are saved in the output folder under the
            // short method name with the default XMP extension, and that path is returned.
            if (rt == null)
            {//Nothing was founded in the folder, we return the settings to the output one
                rt = String.Format("{0}{1}.{2}", GetCurrentOutputPath(),
						                         LocalText.GetMethodNameShort(method),
						                         QuarevelConstants.XmpDefaultExtension);
                settings.SaveXmpParams(rt);
            }

            return rt;
        }

        /// <summary>
        /// Lists the outputDirs keys whose flag equals withOutput, in hashtable order, not sorted.
        /// </summary>
        protected string[] GetFolderList(Boolean withOutput)
	    {
            ArrayList           arrayOutputDirs = new ArrayList();

            System.Collections.IEnumerator  keys = outputDirs.Keys.GetEnumerator();
            while (keys.MoveNext())
            {
                if ((Boolean)outputDirs[keys.Current] == withOutput)
                    arrayOutputDirs.Add(keys.Current);
            }
            return (String[]) arrayOutputDirs.ToArray(typeof(String));
        }

        /// <summary>
        /// Relative amount of work for one image set, used for the global progress.
        /// Depends on the number of images, alignment, ghost removal,
        /// noise reduction and chromatic aberration reduction.
        /// </summary>
	    /// <param name="numInSet">The current number of images in set</param>
	    /// <returns>The relative amount of time for this operation.</returns>
        protected int ProgressWeightingForSet(int numInSet)
        {
            int rt = QuarevelConstants.ImageLoadTime * numInSet;

		    if (AlignImages)
                rt += QuarevelConstants.ImageAlignTime;
		
            if (HdrGenerationSettings.DeghostingEnabled && HdrGenerationSettings.DeghostingStrength > 0)
                rt += QuarevelConstants.ImageDeghostTime;
            
		    // Denoising cost by mode: CyanMagenta counts every image. Heavy counts half the
		    // images, rounded with Math.Round's default banker's rounding, so 3 images give 2 and
		    // 5 give 2. Uniform counts half rounded down, so 3 give 1. Extreme counts once per
		    // set.
		    switch (HdrGenerationSettings.ReduceNoise)
		    {
			    case ENoiseReductionType.CyanMagenta:
				    rt += QuarevelConstants.ImageDenoiseTime * numInSet;
				    break;
			    case ENoiseReductionType.Heavy:
				    rt += QuarevelConstants.ImageDenoiseTime * (int) Math.Round(numInSet / 2.0);
				    break;
			    case ENoiseReductionType.Uniform:
				    rt += QuarevelConstants.ImageDenoiseTime * (numInSet / 2);
				    break;
			    case ENoiseReductionType.Extreme:
				    rt += QuarevelConstants.ImageDenoiseTime;
				    break;
            }
            if (HdrGenerationSettings.ReduceChromaticAberrations)
			    rt += QuarevelConstants.ImageRemoveCATime;
            return rt;
        }

        /// <summary>
        /// Prepares the child process but does not start it. The executable and working directory
        /// come from the main application path, and the arguments are the options from
        /// BuildArguments followed by the set's files. Standard output is redirected for
        /// ReadOutput, which requires UseShellExecute to be false.
        /// </summary>
        protected void InitProcess()
        {
            procQuarevelCL = new Process();

            procQuarevelCL.StartInfo.FileName = String.Format("{0}QuarevelCL.exe", RegistryAccess.MainApplicationPath);
            procQuarevelCL.StartInfo.WorkingDirectory = RegistryAccess.MainApplicationPath;
            procQuarevelCL.StartInfo.Arguments = String.Format("{0} {1} ", BuildArguments(), GetCurrentFiles());
            NotifyProgress("Command: QuarevelCL " + procQuarevelCL.StartInfo.Arguments, ELoggingType.Log);
            Console.WriteLine("Command: " + procQuarevelCL.StartInfo.Arguments); 
            procQuarevelCL.StartInfo.UseShellExecute = false;
            procQuarevelCL.StartInfo.CreateNoWindow = true;
            procQuarevelCL.StartInfo.RedirectStandardOutput = true;
        }

        /// <summary>
        /// Fills a message template with {0} as the size of the current set and {1} as the file
        /// name of its first image. Both indexes are clamped to the last valid entry, so it still
        /// works after the loop counters have run past the end.
        /// </summary>
        private String FormatNumberFileName(String text)
        {
            int indexTmp = indexImage;
            if (indexTmp >= inputImages.Length)
                indexTmp = inputImages.Length - 1;

            int setTmp = currentSetNumber;
            if (setTmp >= numberOfImagesInSet.Length)
                setTmp = numberOfImagesInSet.Length - 1;

            return String.Format(text, numberOfImagesInSet[setTmp], FileUtils.GetFileOnly(inputImages[indexTmp]));
        }

        private String FormatStripProcess(String text)
        {
            return String.Format(text, stripNumber);
        }

        /// <summary>
        /// Handles one numeric output line. Progress codes advance local progress by one and
        /// announce a step. Tone mapping and blending codes announce the preset whose index is the
        /// subcode. CodeAtLeastOneOutputOK marks the output folder as populated. Unknown codes are
        /// ignored.
        /// </summary>
        protected void TreatCode(Int32 code, Int32 subcode)
        {
            String s = null;
            Int32 index = 0;

            if (code >= CodeStripProcess && code < (CodeStripProcess + 500))
            {
                stripNumber = code - CodeStripProcess;
                code = CodeStripProcess;
            }


            // index only flags a preset code; its particular value is not used further in this
            // method.
            switch (code)
            {
                case CodeProcessRaw:
                    s = LocalText.TextTxtRaw; //"Processing RAW";
                    ProgressLocal += 1;
                    break;
                case CodeAlign:
                    s = LocalText.TextMsgBatchAlign;// "Aligning images";
                    ProgressLocal += 1;
                    break;
			    case CodeNoiseReduction:
                    s = LocalText.TextMsgBatchReducingNoise; //"Reducing noise";
                    ProgressLocal += 1;
                    break;
			    case CodeStripGenerateHdr:
                    s = LocalText.TextMsgBatchStripHdri; // "Generate floating HDR";
                    ProgressLocal += 1;
                    break;
                // The strip message does not advance local progress.
                case CodeStripProcess:
                    s = LocalText.TextMsgBatchStripProcess;// "Process Strip for strip/Selective Ghost correction";
                    break;
                case CodeGenerateHdr:
                    s = LocalText.TextMsgBatchHdri; // "Generate HDR";
                    ProgressLocal += 1;
                    break;
                case CodeToneMapDE:
                    index = 1;
                    ProgressLocal += 1;
                    break;
                case CodeToneMapTC:
                    index = 2;
                    ProgressLocal += 1;
                    break;
                case CodeToneMapContrastOptimizer:
                    index = 3;
                    ProgressLocal += 1;
                    break;
                case CodeBlendingAverage:
                    index = 14;
                    ProgressLocal += 1;
                    break;
                case CodeBlendingAdjust:
                    index = 10;
                    ProgressLocal += 1;
                    break;
				case CodeBlendingRealistic:
					index = 15;
					ProgressLocal += 1;
					break;
                case CodeBlendingAuto:
                    index = 12;
                    ProgressLocal += 1;
                    break;
				case CodeBlendingIntensive:
					index = 11;
					ProgressLocal += 1;
					break;
                // s stays null, so this code sends no message.
                case CodeAtLeastOneOutputOK:
                    s = null;
                    outputDirs[GetCurrentOutputPath()] = true;
                    break;
            }
            // Preset messages read the lists built by the current BuildArguments call. An
            // exception from a subcode outside those lists reaches ReadOutput, which logs it and
            // stops reading.
            if (s!=null || index != 0)
            {
                string msg = null;
                if (index!=0)
                {
                    s = presetIsBuiltin[subcode] ?
                        LocalText.TextMsgBatchProcessingWithPreset : LocalText.TextMsgBatchProcessingWith;
                    msg = String.Format(s, presetNames[subcode]);
                }
                else
                {
                    if (code == CodeStripProcess)
                        msg = FormatStripProcess(s);
                    else
                        msg = FormatNumberFileName(s);
                }
                NotifyProgress(msg, ELoggingType.Normal);
            }
        }

        /// <summary>
        /// Logs the exit, stores the code in LastReturnCode and, for negative codes only, sends a
        /// localized explanation. A negative code without a case still sends the error line, with
        /// an empty explanation.
        /// </summary>
        private void TreatReturnCode(Int32 code)
        {
            NotifyProgress(String.Format("---Quitting process #{0} exit code is: {1}. Process really terminated: {2}",
                  currentSetNumber, procQuarevelCL.ExitCode, procQuarevelCL.HasExited), ELoggingType.Log);

            lastReturnCode = code;

            if (code >= 0)
                return;
            
            String s = null;
            switch(code)
            {
				// This group of codes chooses between three texts: one when strip mode is already
				// on, one when the inputs are all TIFF, and one for any other input.
				case -4:
				case -40:
				case -41:
				case -42:
				case -43:
					if (HdrGenerationSettings.StripByStrip)
						s = LocalText.TextMsgOutOfMemoryBatch;
					else if (CurrentFilesAreTIFF)
						s = LocalText.TextMsgOutOfMemoryBatchUseStrip;
					else
						s = LocalText.TextMsgOutOfMemoryBatchConvertUseStrip;
				    break;
                case -105:
                    s = LocalText.TextMsgBatchStripJpeg;
                    break;
                case -107:
                    s = LocalText.TextMsgBatchStripAlignErr;
                    break;
                case -201:
                    s = LocalText.TextMsgBatchErrsize;
                    break;
                case -301:
                    s = LocalText.TextMsgBatchErrcomp;
                    break;
                case -302:
                    s = LocalText.TextMsgBatchErrzip;
                    break;
                case -202:
                    s = LocalText.TextMsgBatchChan;
                    break;
                case -203:
                    s = LocalText.TextMsgBatchDepth;
                    break;
                case -111:
                    s = LocalText.TextMsgBatchErrev;
                    break;
                case -110:
                    s = LocalText.TextMsgBatchErrinfo;
                    break;
                case -113:
                    s = LocalText.TextMsgBatchErrload;
                    break;
                case -104:
                    s = LocalText.TextMsgBatchRaw2;
                    break;
                case -1300:
                    s = LocalText.TextUnsupportedDNGBatch;
                    break;
                case -112:
                    s = LocalText.TextMsgBatchErrload;
                    break;
            }

            NotifyProgress(String.Format("{0} {1}\n{2}", LocalText.TextMsgBatchErrCode, code, s), ELoggingType.Normal);
        }

        /// <summary>
        /// Runs on a pool thread during StartProcess. A line whose first space-separated token is
        /// an integer goes to TreatCode. The second token becomes the subcode only when there are
        /// exactly two tokens: "1201 2" gives subcode 2, "1201 2 x" gives 0. Other lines are
        /// logged. An exception, including one from TreatCode, ends reading and is logged.
        /// </summary>
        protected void ReadOutput(StreamReader reader)
        {
            try
            {
                String  str = reader.ReadLine();

                while (str != null && reader != null)
                {
                    Int32 code = 0;
                    Int32 subcode = 0;
                    string[] strings = str.Split(' ');

                    if (Int32.TryParse(strings[0], out code))
                    {
                        if (strings.Length == 2)
                            Int32.TryParse(strings[1], out subcode);
                        TreatCode(code, subcode);
                    }
                    else
                    {
                        NotifyProgress(String.Format("Output QuarevelCL: {0}", str), ELoggingType.Log);
                    }

                    str = reader.ReadLine();
                }

            }
            catch (Exception ex)
            {
                NotifyProgress("*** Error in read output: " + ex.Message, ELoggingType.Log);
            }
        }

        /// <summary>
        /// Can be called from any thread. It marks the batch cancelled so no further set starts,
        /// and kills the running process. Errors from Kill, such as when the process has just
        /// exited, are ignored.
        /// </summary>
        public void StopBatch()
        {
            cancelled = true;
            try
            {
                if (procQuarevelCL != null && !procQuarevelCL.HasExited)
                    procQuarevelCL.Kill();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Runs one set synchronously: builds and starts the process, registers its output folder,
        /// resets local progress, then reads output on a pool thread while waiting for the process
        /// to exit.
        /// </summary>
        protected void StartProcess()
        {
            string outputPath = GetCurrentOutputPath();
            Console.WriteLine("Output path: " + GetCurrentOutputPath());

            cancelled = false;

			InitProcess();
            // A folder is registered only when new, so a folder an earlier set marked as populated
            // stays true.
            if (!outputDirs.ContainsKey(outputPath))
                outputDirs[GetCurrentOutputPath()] = false;

            ProgressLocal = 0;
            try
            {
                procQuarevelCL.Start();
                Console.WriteLine("Started QuarevelCL");
                // Exposes the running process through MiscUtils while it runs; the finally block
                // clears it.
                MiscUtils.Process2Monitor = procQuarevelCL;
                ReadOutputDelegate readOutputDelegate = new ReadOutputDelegate( this.ReadOutput);
                IAsyncResult iar = readOutputDelegate.BeginInvoke(procQuarevelCL.StandardOutput, null, null);
                // Blocks the batch thread until the tool exits, while the reader goes on in
                // parallel.
                procQuarevelCL.WaitForExit();
                // The exit code is handled before the reader may have finished. Messages from the
                // last output lines can therefore appear after the error text.
                // A Unix exit status holds 0 to 255 only: there the tool exits with its code's
                // magnitude, negated back here.
                TreatReturnCode(Environment.OSVersion.Platform == PlatformID.Unix ? -procQuarevelCL.ExitCode : procQuarevelCL.ExitCode);

                // Waits for the reader to reach the end of the output before the process is
                // disposed.
                iar.AsyncWaitHandle.WaitOne();
            }
            catch (System.Exception ex)
            {
                // Failures to start or wait are only logged; the batch loop goes on with the next
                // set.
                NotifyProgress("** Error occured during batch: " + ex.Message, ELoggingType.Log);
                Console.WriteLine("Got exception starting batch: " + ex + "\r\n" + ex.StackTrace);
            }
            finally
            {
                NotifyProgress(String.Format("\t\tMem used: {0}", MiscUtils.maxProcessMemory), ELoggingType.Log);

                MiscUtils.Process2Monitor = null;

                // dispose the output so that the process can exit
                procQuarevelCL.Dispose();
                // The generation is read before the reference is cleared, and a collection of that
                // generation is then forced.
                int gen = GC.GetGeneration(procQuarevelCL);
                procQuarevelCL = null;
                GC.Collect(gen);
            }
        }

        /// <summary>
        /// The batch body, which StartBatch runs on a pool thread. It totals the progress weight,
        /// resets the per-batch tables, and runs StartProcess for each set until all are done or
        /// the batch is cancelled, advancing indexImage and global progress. It then picks a
        /// summary message. Temporary XMP files are deleted whatever happens.
        /// </summary>
        protected void StartBatchProcess()
        {            
            long    progressGlobal = 0;

			foreach (int v in numberOfImagesInSet)
				progressGlobal += ProgressWeightingForSet(v);

		    // Weights are summed in a long. If the total does not fit in an int, global progress
		    // counts sets instead, one step each, so 4 sets give a maximum of 4.
		    bool normalizeProgress = (progressGlobal > Int32.MaxValue);
		    if (normalizeProgress)
            {
			    progressGlobal = NumberOfImagesInSet.Length;
		    }

            // New tables for every batch, so folder results and XMP lookups never carry over from
            // an earlier run.
            outputDirs = new Hashtable();
            if (FindDetailsEnhancerSettingsFromFile)
                folderXMPDEFiles = new Hashtable();
            if (FindToneCompressorSettingsFromFile)
                folderXMPTCFiles = new Hashtable();


            string message = string.Empty;
            cancelled = false;
            try
            {
                int nbSet = numberOfImagesInSet.Length;
                maxGlobalProgress = (int) progressGlobal;
                indexImage = 0;
                ProgressGlobal = 0;

                // currentSetNumber and indexImage are fields, so every helper StartProcess calls
                // sees the current set. Cancelling stops the loop before the next set; the kill in
                // StopBatch ends the set that is running.
                for (currentSetNumber = 0; currentSetNumber < nbSet && ! cancelled; currentSetNumber++)
                {
                    NotifyProgress(FormatNumberFileName(LocalText.TextMsgBatchLoading), ELoggingType.Normal);
				    StartProcess();
				    // Moves to the next set's first image only after the process has finished.
				    indexImage += numberOfImagesInSet[currentSetNumber];

                    ProgressGlobal = ProgressGlobal + (normalizeProgress? 1 : ProgressWeightingForSet(
                        numberOfImagesInSet[currentSetNumber]));
                }

                // Chooses the summary: a stop message when cancelled, a no-output message when no
                // folder was populated, otherwise the end message with the output path. Custom
                // settings are only saved in that last case.
                if (cancelled)
                    message = LocalText.TextMsgBatchStop;
                else if (PopulatedOutputFolders.Length == 0)
                {
                    message = LocalText.TextMsgBatchEndNoOutput;
                }
                else
                {
				    string displayedOutputPath;
                    // For relative output only the relative path is shown, since sets may write to
                    // different folders; otherwise the path is shown formatted as a URL.
                    if (OutputRelativeToSource)
				    {
					    displayedOutputPath = outputPath;
				    }
				    else
				    {
					    displayedOutputPath = MiscUtils.UrlToFormattedUrl(MiscUtils.PathToUrl(outputPath));
				    }

					message = String.Format(LocalText.TextMsgBatchEnd, displayedOutputPath);
					SaveCustomXmpSettings();
                }
            }
            catch (SystemException)
            {
                if (currentSetNumber > 0)
                    message = String.Format(LocalText.TextMsgBatchEnd, outputPath);
                message = LocalText.TextMsgBatchEnderror;
            }
            finally
            {
                // Runs even after an error: deletes the temporary preset files from BuildArguments
                // and empties the list for the next batch.
                FileUtils.CleanTempFiles(temporaryXmpFiles.ToArray());
                temporaryXmpFiles.Clear();
            }

            NotifyProgress(message, ELoggingType.Normal);


        }

        /// <summary>
        /// When SaveCustomSettings is on, writes each custom-type preset as an XMP file named after
        /// its method, with a two-digit running count per method. Two method-1 presets give
        /// Enhancer01.xmp and Enhancer02.xmp. A method number without a case gets no prefix, as in
        /// 01.xmp.
        /// </summary>
        private void SaveCustomXmpSettings()
	    {
            if (SaveCustomSettings)
            {
                Hashtable   hashCustomCounter = new Hashtable();

                foreach (CustomSettings cs in inputPresets)
                {
                    if (cs.Type != CustomSettings.SettingsType.CustomSettings)
                        continue;

				    XmpSettings settings = cs.Settings;
                    
                    int methodNumber = settings.MethodNumber;
                    if (!hashCustomCounter.Contains(methodNumber))
                        hashCustomCounter.Add(methodNumber, 1);
                    else
                        hashCustomCounter[methodNumber] = (int) hashCustomCounter[methodNumber] + 1;

                    string fmt = "";
				    switch (methodNumber)
				    {
					    case 1:
						    fmt = "Enhancer";
						    break;
					    case 2:
						    fmt = "Compressor";
						    break;
					    case 3:
						    fmt = "Optimizer";
						    break;
					    case 10:
						    fmt = "Natural";
						    break;
					    case 11:
						    fmt = "Intensive";
						    break;
					    case 15:
						    fmt = "Interior";
						    break;
				    }
                    
                    // Files are written directly into each output folder, which already ends with a
                    // backslash.
                    string[] targetFolders = OutputRelativeToSource ? PopulatedOutputFolders : new string[] { outputPath };
                    // Relative output writes one copy into every populated folder; otherwise only
                    // the single output path is used.
                    foreach (string folder in targetFolders)
                        InteropPM.WriteXmp(String.Format("{0}\\{1}{2:D2}.xmp", folder, fmt, (int)hashCustomCounter[methodNumber]), 
                            methodNumber, settings.GetParams());
                }
            }
	    }

        /// <summary>
        /// Returns at once. StartBatchProcess runs on a pool thread through the delegate's
        /// BeginInvoke, and BatchDone is called when it ends.
        /// </summary>
        public void StartBatch()
        {
            SpawnDelegate   delegateStart = new SpawnDelegate(StartBatchProcess);

            delegateStart.BeginInvoke(new AsyncCallback(BatchDone), null);
        }

        /// <summary>
        /// Called on the pool thread after the batch ends. It raises BatchFinished with the
        /// cancelled flag and reports cancel or success to the IProcess callback. A batch that
        /// ended with an error still reports success unless it was cancelled.
        /// </summary>
        protected void BatchDone(IAsyncResult res)
        {
            if (BatchFinished != null)
                BatchFinished(cancelled);
            if (notifierCallBack != null)
                notifierCallBack(this, cancelled ? EProcessDoneState.OnCancel : EProcessDoneState.OnSuccess);
        }
        
        #endregion

        #region Threading stuff

	    /// <summary>
	    /// These delegates are used only for their asynchronous BeginInvoke, to run the batch and
	    /// the output reader on pool threads.
	    /// </summary>
	    delegate void SpawnDelegate();
        delegate void ReadOutputDelegate(StreamReader reader);

        #endregion

        #region QuarevelProcessor Members

        /// <summary>
        /// The callback given to StartProcess(callBack); BatchDone calls it when it is set.
        /// </summary>
        private ProcessingDoneHandler notifierCallBack;

        /// <summary>
        /// IProcess entry point. It stores the callback before starting, so BatchDone can find it
        /// when the batch ends.
        /// </summary>
        public void StartProcess(ProcessingDoneHandler callBack)
        {
            this.notifierCallBack = callBack;
            StartBatch();
        }

        /// <summary>
        /// IProcess stop request; the same as calling StopBatch.
        /// </summary>
        public void StopProcessing()
        {
            StopBatch();
        }

        /// <summary>
        /// Progress meter that NotifyProgress gives text messages to; it may stay null.
        /// </summary>
        private ProgressNotifier notifier;

        public ProgressNotifier ProgressMeter
        {
            get
            {
                return notifier;
            }
            set
            {
                notifier = value;
            }
        }

        #endregion
    }
}
