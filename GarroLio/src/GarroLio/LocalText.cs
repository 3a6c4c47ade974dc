/*
 * A static class that hands out the program's fixed English texts, so every call returns the same
 * literal whatever the current culture. Its only logic is in a few methods: one builds the
 * application name with the running assembly's version, and the others turn method numbers into
 * display names or short names. Tone-mapping and blending numbers share one range, so the int
 * overload of GetMethodName covers both enums and the typed overloads forward to it. Most other
 * members are plain labels or tooltips. Many are composite format strings whose {0} and {1}
 * placeholders the caller fills with String.Format, which throws FormatException when a
 * placeholder has no argument.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace GarroLio
{
	/// <summary>
	/// The program's user-facing texts: labels, tooltips, progress and error messages, preset and
	/// method names.
	/// </summary>
	public static class LocalText
	{
		/// <summary>
		/// Only used as the first word of the version string built below, not by the other texts,
		/// which name no application.
		/// </summary>
		private const string ApplicationName = "Quarevel";

		/// <summary>
		/// The application name followed by the full version of the entry assembly (the executing
		/// assembly when there is no entry assembly), optionally with the platform bits.
		/// </summary>
		public static string GetApplicationNameWithFullVersion(bool withPlatformBits)
		{
			// GetEntryAssembly returns null when the process was not started from a managed
			// executable, for example under some hosts or test runners, so the executing assembly
			// stands in and the version is always available.
			Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			Version version = assembly.GetName().Version;
			string text = String.Format("{0} {1}", ApplicationName, version);
			if (withPlatformBits)
			{
				text = String.Format("{0} ({1}-bit)", text, IntPtr.Size * 8);
			}
			return text;
		}

		/// <summary>
		/// Tone-mapping methods are below 10 and blending types from 10 on.
		/// </summary>
		public static string GetMethodName(int methodNumber)
		{
			// Each number appears once, since enum aliases such as Details and DetailsEnhancer
			// share a value and C# refuses duplicate case labels. Numbers below 10 are
			// tone-mapping methods and 10 to 16 blending types; 12 gives "Exposure Fusion Auto",
			// while 9, 17 or a negative error code give "Unknown Method". Note that 7 reads
			// "Exposure Fusion Tone Mapping" and 10 "Exposure Fusion", two distinct entries.
			switch (methodNumber)
			{
				case (int)EToneMappingMethod.EMNone:
					return "None";
				case (int)EToneMappingMethod.DetailsEnhancer:
					return "Details Enhancer";
				case (int)EToneMappingMethod.ToneCompressor:
					return "Tone Compressor";
				case (int)EToneMappingMethod.ContrastOptimizer:
					return "Contrast Optimizer";
				case (int)EToneMappingMethod.Painterly:
					return "Painterly";
				case (int)EToneMappingMethod.Highlights:
					return "Highlights";
				case (int)EToneMappingMethod.Unprocessed:
					return "Unprocessed";
				case (int)EToneMappingMethod.EMExposureFusion:
					return "Exposure Fusion Tone Mapping";
				case (int)EToneMappingMethod.EMEqualizeHistogram:
					return "Histogram Equalization";
				case (int)EBlendingType.Fusion:
					return "Exposure Fusion";
				case (int)EBlendingType.Intensive:
					return "Exposure Fusion Intensive";
				case (int)EBlendingType.FusionAuto:
					return "Exposure Fusion Auto";
				case (int)EBlendingType.EBT_COLORBLENDING_AVERAGING:
					return "Average";
				case (int)EBlendingType.TwoImages:
					return "Two Images";
				case (int)EBlendingType.Realistic:
					return "Fusion Realistic";
				case (int)EBlendingType.Contrast:
					return "Contrast";
				default:
					return "Unknown Method";
			}
		}

		/// <summary>
		/// Casts and forwards, so the tone-mapping names are kept in the int switch only and both
		/// overloads always agree.
		/// </summary>
		public static string GetMethodName(EToneMappingMethod method)
		{
			return GetMethodName((int)method);
		}

		/// <summary>
		/// Same forwarding for blending types; any value of either enum reaches the same switch.
		/// </summary>
		public static string GetMethodName(EBlendingType blendingType)
		{
			return GetMethodName((int)blendingType);
		}

		/// <summary>
		/// Short names are used in file names, so they hold no spaces and are not translated.
		/// </summary>
		public static string GetMethodNameShort(EToneMappingMethod method)
		{
			// Covers only tone-mapping values. A blending number cast to this enum, such as 10,
			// falls to the default and gives "Method10" rather than "ExposureFusion"; use the
			// EBlendingType overload for those.
			switch (method)
			{
				case EToneMappingMethod.EMNone:
					return "None";
				case EToneMappingMethod.DetailsEnhancer:
					return "DetailsEnhancer";
				case EToneMappingMethod.ToneCompressor:
					return "ToneCompressor";
				case EToneMappingMethod.ContrastOptimizer:
					return "ContrastOptimizer";
				case EToneMappingMethod.Painterly:
					return "Painterly";
				case EToneMappingMethod.Highlights:
					return "Highlights";
				case EToneMappingMethod.Unprocessed:
					return "Unprocessed";
				case EToneMappingMethod.EMExposureFusion:
					return "ExposureFusionToneMapping";
				case EToneMappingMethod.EMEqualizeHistogram:
					return "EqualizeHistogram";
				default:
					// The invariant culture keeps the number free of the user's locale, so the
					// result stays a stable file-name part; an error code -1 gives "Method-1".
					return "Method" + ((int)method).ToString(CultureInfo.InvariantCulture);
			}
		}

		public static string GetMethodNameShort(EBlendingType blendingType)
		{
			// Blending short names do not all match the long ones: Contrast (16) gives
			// "FusionContrast" here but "Contrast" from GetMethodName, and Intensive gives
			// "FusionIntensive". Every named blending value has a case, so the default only meets
			// unnamed numbers, such as 3, which gives "Method3".
			switch (blendingType)
			{
				case EBlendingType.Fusion:
					return "ExposureFusion";
				case EBlendingType.Intensive:
					return "FusionIntensive";
				case EBlendingType.FusionAuto:
					return "FusionAuto";
				case EBlendingType.EBT_COLORBLENDING_AVERAGING:
					return "Average";
				case EBlendingType.TwoImages:
					return "TwoImages";
				case EBlendingType.Realistic:
					return "FusionRealistic";
				case EBlendingType.Contrast:
					return "FusionContrast";
				default:
					return "Method" + ((int)blendingType).ToString(CultureInfo.InvariantCulture);
			}
		}

		public static string BlendingImage1
		{
			get { return "First Image"; }
		}

		public static string BlendingImage2
		{
			get { return "Second Image"; }
		}

		public static string MsgPsdNotRgb
		{
			get { return "Only Photoshop (PSD) files in RGB color mode can be opened. Convert the file to RGB mode and try again."; }
		}

		/// <summary>
		/// The first entry of the preset category filters, shown instead of one category name.
		/// </summary>
		public static string TextAllPresets
		{
			get { return "All Presets"; }
		}

		/// <summary>
		/// Takes one argument, placed before "settings file".
		/// </summary>
		public static string TextBatchNoXMPFileFound
		{
			get { return "No {0} settings file was found in the input folder. The current settings are used."; }
		}

		public static string TextBatchPreviousSessionItem
		{
			get { return "Previous Session"; }
		}

		public static string TextBatchSelectOnePresetItem
		{
			get { return "Select a Preset..."; }
		}

		/// <summary>
		/// Takes two arguments: {0} is placed as the settings file and {1} after "for".
		/// </summary>
		public static string TextBatchUsingXMPFile
		{
			get { return "Using the settings file {0} for {1}."; }
		}

		/// <summary>
		/// Takes one argument, placed after "with".
		/// </summary>
		public static string TextBlendingProcessingStatus
		{
			get { return "Blending images with {0}..."; }
		}

		/// <summary>
		/// Preset names joined with ':' into one string. The names hold spaces and '#', so
		/// splitting must use ':' only; this one gives five names, and each one, such as "Soft #4",
		/// equals a TextPresetThumbnails text below.
		/// </summary>
		public static string TextBuiltinPresetNamesAdjust
		{
			get { return "Adjusted:Surreal #2:Natural Monochrome:Painterly #5:Soft #4"; }
		}

		/// <summary>
		/// Splitting on ':' gives five names, the last being "Black and White #3".
		/// </summary>
		public static string TextBuiltinPresetNamesContrastOptimizer
		{
			get { return "Soft:Vibrant:Enhanced #2:Interior #3:Black and White #3"; }
		}

		/// <summary>
		/// Splitting on ':' gives eight names, from "Natural" to "Black and White".
		/// </summary>
		public static string TextBuiltinPresetNamesDetailsEnhancer
		{
			get { return "Natural:Painterly:Enhanced:Surreal:Grunge:Creative:Smooth:Black and White"; }
		}

		/// <summary>
		/// Splitting on ':' gives two names, "Deep" and "Photographic Monochrome".
		/// </summary>
		public static string TextBuiltinPresetNamesToneCompressor
		{
			get { return "Deep:Photographic Monochrome"; }
		}

		public static string TextBuiltinPresetsArchitecture
		{
			get { return "Architecture"; }
		}

		public static string TextBuiltinPresetsArtistic
		{
			get { return "Artistic"; }
		}

		public static string TextBuiltinPresetsBlackAndWhite
		{
			get { return "Black and White"; }
		}

		public static string TextBuiltinPresetsContrastOptimizer
		{
			get { return "Contrast Optimizer"; }
		}

		public static string TextBuiltinPresetsDetailsEnhancer
		{
			get { return "Details Enhancer"; }
		}

		public static string TextBuiltinPresetsExposureFusion
		{
			get { return "Exposure Fusion"; }
		}

		public static string TextBuiltinPresetsFavorite
		{
			get { return "Favorites"; }
		}

		public static string TextBuiltinPresetsRealistic
		{
			get { return "Realistic"; }
		}

		public static string TextBuiltinPresetsShortList
		{
			get { return "Short List"; }
		}

		public static string TextBuiltinPresetsToneCompressor
		{
			get { return "Tone Compressor"; }
		}

		/// <summary>
		/// First of five level texts, running through Low, Medium and High to TextCmbTmVeryHigh, in
		/// rising order.
		/// </summary>
		public static string TextCmbTmVeryLow
		{
			get { return "Very Low"; }
		}

		public static string TextCmbTmLow
		{
			get { return "Low"; }
		}

		public static string TextCmbTmMediuum
		{
			get { return "Medium"; }
		}

		public static string TextCmbTmHigh
		{
			get { return "High"; }
		}

		public static string TextCmbTmVeryHigh
		{
			get { return "Very High"; }
		}

		public static string TextEFC_SliderColorSaturation
		{
			get { return "Color Saturation"; }
		}

		public static string TextEFC_SliderSharpness
		{
			get { return "Sharpness"; }
		}

		public static string TextEFC_SliderStrength
		{
			get { return "Strength"; }
		}

		public static string TextExceptionEOMDeghost
		{
			get { return "There is not enough memory to remove ghosts. Try again with fewer or smaller images, or without ghost removal."; }
		}

		public static string TextExceptionEOMReduceCA
		{
			get { return "There is not enough memory to reduce chromatic aberrations. Try again with fewer or smaller images, or without chromatic aberration reduction."; }
		}

		public static string TextExceptionEOMReduceNoise
		{
			get { return "There is not enough memory to reduce noise. Try again with fewer or smaller images, or without noise reduction."; }
		}

		/// <summary>
		/// Takes one argument, the error detail, placed after the colon.
		/// </summary>
		public static string TextExceptionErrorNotification
		{
			get { return "An error occurred during processing: {0}"; }
		}

		public static string TextHdrProcessingDetectGhosts
		{
			get { return "Detecting ghosts..."; }
		}

		public static string TextHelpToneCompressorSaturation
		{
			get { return "Controls the color saturation of the image. Higher values give more intense colors."; }
		}

		public static string TextHlpTmMs
		{
			get { return "Micro-smoothing: smooths out fine details to reduce noise and give a cleaner look."; }
		}

		public static string TextHlpTmSat
		{
			get { return "Controls the color saturation. Higher values give more intense colors, lower values move toward monochrome."; }
		}

		public static string TextHlpTmSmooth
		{
			get { return "Light smoothing: controls how much the lighting is smoothed. Higher values give a more natural look, lower values a stronger, more surreal effect."; }
		}

		public static string TextMsgAccessToRegistryDenied
		{
			get { return "Access to the registry was denied, so the settings cannot be saved. The application will now close."; }
		}

		/// <summary>
		/// Takes two arguments: {0} the number of images and {1} the first of them.
		/// TextMsgBatchHdri, TextMsgBatchLoading, TextMsgBatchReducingNoise, TextMsgBatchStripHdri
		/// and TextTxtRaw follow the same pattern.
		/// </summary>
		public static string TextMsgBatchAlign
		{
			get { return "Aligning {0} images starting with {1}..."; }
		}

		/// <summary>
		/// Same wording as TextMsgErrChannels; they are separate literals, so editing one leaves
		/// the other unchanged.
		/// </summary>
		public static string TextMsgBatchChan
		{
			get { return "The images do not all have the same number of color channels."; }
		}

		/// <summary>
		/// Same wording as TextMsgErrDepth; they are separate literals, so editing one leaves the
		/// other unchanged.
		/// </summary>
		public static string TextMsgBatchDepth
		{
			get { return "The images do not all have the same bit depth."; }
		}

		public static string TextMsgBatchEnd
		{
			// Takes one argument, the folder placed after "in", with no closing period after it.
			get { return "Batch processing completed. The output files are in {0}"; }
		}

		public static string TextMsgBatchEndNoOutput
		{
			get { return "Batch processing completed, but no output file was created."; }
		}

		public static string TextMsgBatchEnderror
		{
			get { return "Batch processing stopped because of an error."; }
		}

		public static string TextMsgBatchErrCode
		{
			// Ends with a colon and no trailing space, so whatever is joined after it needs its
			// own separator.
			get { return "Error code:"; }
		}

		public static string TextMsgBatchErrcomp
		{
			get { return "The compression of these TIFF files is not supported."; }
		}

		public static string TextMsgBatchErrev
		{
			get { return "The exposure values of the images could not be determined."; }
		}

		public static string TextMsgBatchErrinfo
		{
			get { return "The image information could not be read."; }
		}

		public static string TextMsgBatchErrload
		{
			get { return "An image of this set could not be loaded."; }
		}

		public static string TextMsgBatchErrsize
		{
			get { return "The images do not all have the same size."; }
		}

		public static string TextMsgBatchErrzip
		{
			get { return "ZIP-compressed TIFF files are not supported."; }
		}

		public static string TextMsgBatchHdri
		{
			get { return "Generating the HDR image from {0} images starting with {1}..."; }
		}

		public static string TextMsgBatchLoading
		{
			get { return "Loading {0} images starting with {1}..."; }
		}

		public static string TextMsgBatchProcessingWith
		{
			// Takes one argument, the preset name; TextMsgBatchProcessingWithPreset has the same
			// placeholder.
			get { return "Processing with preset {0}..."; }
		}

		public static string TextMsgBatchProcessingWithPreset
		{
			get { return "Processing with built-in preset {0}..."; }
		}

		public static string TextMsgBatchRaw2
		{
			get { return "A RAW file of this set could not be read."; }
		}

		public static string TextMsgBatchReducingNoise
		{
			get { return "Reducing noise on {0} images starting with {1}..."; }
		}

		public static string TextMsgBatchStop
		{
			get { return "Batch processing was stopped."; }
		}

		public static string TextMsgBatchStripAlignErr
		{
			get { return "The images cannot be aligned when they are processed strip by strip."; }
		}

		public static string TextMsgBatchStripHdri
		{
			get { return "Generating the floating point HDR image from {0} images starting with {1}..."; }
		}

		public static string TextMsgBatchStripJpeg
		{
			get { return "JPEG images cannot be processed strip by strip."; }
		}

		public static string TextMsgBatchStripProcess
		{
			// Takes one argument, the strip placed after "strip".
			get { return "Processing strip {0}..."; }
		}

		public static string TextMsgBatchWarnStripAlign
		{
			get { return "Warning: strip-by-strip processing is combined with image alignment. The alignment may be less accurate in this mode."; }
		}

		public static string TextMsgConvConv
		{
			// Takes two arguments: {0} is placed as the source and {1} as the target.
			get { return "Converting {0} to {1}..."; }
		}

		public static string TextMsgConvTm1
		{
			// Takes one argument; the method name is part of the literal, and so it is in the next
			// two texts as well.
			get { return "Tone mapping {0} with Details Enhancer..."; }
		}

		public static string TextMsgConvTm2
		{
			get { return "Tone mapping {0} with Tone Compressor..."; }
		}

		public static string TextMsgConvTmContrastOptimizer
		{
			get { return "Tone mapping {0} with Contrast Optimizer..."; }
		}

		public static string TextMsgDeletePreset
		{
			// Takes one argument, the preset name; TextMsgErrDeletePreset uses the same
			// placeholder.
			get { return "Do you really want to delete the preset {0}?"; }
		}

		public static string TextMsgErrBadFileType
		{
			get { return "The file type is unknown or not supported."; }
		}

		public static string TextMsgErrChannels
		{
			get { return "The images do not all have the same number of color channels."; }
		}

		public static string TextMsgErrDeletePreset
		{
			get { return "The preset {0} could not be deleted."; }
		}

		public static string TextMsgErrDeletePresetFolderDoesntExist
		{
			get { return "The presets folder does not exist, so there is no preset to delete."; }
		}

		public static string TextMsgErrDepth
		{
			get { return "The images do not all have the same bit depth."; }
		}

		public static string TextMsgErrDim
		{
			get { return "The images do not all have the same dimensions."; }
		}

		public static string TextMsgErrFormat
		{
			get { return "The images are not all in the same file format."; }
		}

		public static string TextMsgErrOpen
		{
			// Takes one argument, the file name; TextMsgErrSave and TextMsgErrTifComp1 take theirs
			// the same way.
			get { return "Cannot open the file {0}."; }
		}

		public static string TextMsgErrProcessNoImages
		{
			get { return "There are no images to process."; }
		}

		public static string TextMsgErrSave
		{
			get { return "Cannot save the file {0}."; }
		}

		public static string TextMsgErrTifComp1
		{
			get { return "Cannot open the TIFF file {0} because its compression is not supported."; }
		}

		public static string TextMsgErrTifComp2
		{
			get { return "ZIP-compressed TIFF files are not supported. Save the file without compression or with LZW compression and try again."; }
		}

		public static string TextMsgErrorFusionPreset
		{
			get { return "This is an exposure fusion preset. It cannot be used here."; }
		}

		public static string TextMsgNotEnoughMemory
		{
			get { return "There is not enough memory to complete the operation."; }
		}

		public static string TextMsgOutOfMemCombine
		{
			get { return "There is not enough memory to process this image. Close other applications and try again."; }
		}

		public static string TextMsgOutOfMemory
		{
			get { return "There is not enough memory to process these images."; }
		}

		/// <summary>
		/// Takes one argument, placed before "files".
		/// </summary>
		public static string TextMsgOutOfMemory16bitDepth
		{
			get { return "The {0} files are 16-bit images. Saving them as 8-bit files first uses half the memory."; }
		}

		public static string TextMsgOutOfMemoryBatch
		{
			get { return "There is not enough memory to process this set, even strip by strip. Try again with fewer or smaller images."; }
		}

		public static string TextMsgOutOfMemoryBatchConvertUseStrip
		{
			get { return "There is not enough memory to process this set. Convert the images to TIFF files and enable strip-by-strip processing to use less memory."; }
		}

		public static string TextMsgOutOfMemoryBatchUseStrip
		{
			get { return "There is not enough memory to process this set. Enable strip-by-strip processing to use less memory."; }
		}

		public static string TextMsgOutOfMemoryDeghosting
		{
			get { return "There is not enough memory to remove ghosts. Try again with fewer images or without ghost removal."; }
		}

		public static string TextMsgOutOfMemoryRawPhotos
		{
			get { return "RAW photos need a lot of memory. Converting them to TIFF or JPEG files first uses less memory."; }
		}

		public static string TextMsgOutOfMemoryTooManyPhotos
		{
			// Takes one argument, the number of photos, at the start of the sentence.
			get { return "{0} photos are being combined. Using fewer photos needs less memory."; }
		}

		/// <summary>
		/// The "(Default)" texts name the default of a method. Their stems do not always match
		/// GetMethodName: this one does, as does "Exposure Fusion (Default)" for blending type 10.
		/// </summary>
		public static string TextPresetThumbnailsEnhancerDefault
		{
			get { return "Details Enhancer (Default)"; }
		}

		public static string TextPresetThumbnailsContrastOptimizerDefault
		{
			get { return "Contrast Optimizer (Default)"; }
		}

		public static string TextPresetThumbnailsCompressorDefault
		{
			get { return "Tone Compressor (Default)"; }
		}

		public static string TextPresetThumbnailsFusionDefault
		{
			get { return "Exposure Fusion (Default)"; }
		}

		public static string TextPresetThumbnailsEnhancerPainterly
		{
			get { return "Painterly"; }
		}

		public static string TextPresetThumbnailsEnhancerPainterly2
		{
			get { return "Painterly #2"; }
		}

		public static string TextPresetThumbnailsEnhancerPainterly3
		{
			get { return "Painterly #3"; }
		}

		public static string TextPresetThumbnailsEnhancerPainterly4
		{
			get { return "Painterly #4"; }
		}

		public static string TextPresetThumbnailsEnhancerPainterly5
		{
			get { return "Painterly #5"; }
		}

		public static string TextPresetThumbnailsOptimizerVibrant
		{
			get { return "Vibrant"; }
		}

		public static string TextPresetThumbnailsEnhancerEnhanced
		{
			get { return "Enhanced"; }
		}

		public static string TextPresetThumbnailsOptimizerEnhanced2
		{
			get { return "Enhanced #2"; }
		}

		/// <summary>
		/// GetMethodName of Realistic (15) with a "(Default)" suffix.
		/// </summary>
		public static string TextPresetThumbnailsRealisticDefault
		{
			get { return "Fusion Realistic (Default)"; }
		}

		public static string TextPresetThumbnailsRealisticInterior2
		{
			get { return "Interior #2"; }
		}

		public static string TextPresetThumbnailsRealisticInterior3
		{
			get { return "Interior #3"; }
		}

		public static string TextPresetThumbnailsCompressorDeep
		{
			get { return "Deep"; }
		}

		public static string TextPresetThumbnailsEnhancerSurreal
		{
			get { return "Surreal"; }
		}

		public static string TextPresetThumbnailsEnhancerSurreal2
		{
			get { return "Surreal #2"; }
		}

		public static string TextPresetThumbnailsEnhancerGrunge
		{
			get { return "Grunge"; }
		}

		public static string TextPresetThumbnailsEnhancerGrunge2
		{
			get { return "Grunge #2"; }
		}

		public static string TextPresetThumbnailsEnhancerCreative
		{
			get { return "Creative"; }
		}

		public static string TextPresetThumbnailsEnhancerCreative2
		{
			get { return "Creative #2"; }
		}

		public static string TextPresetThumbnailsEnhancerCreative3
		{
			get { return "Creative #3"; }
		}

		public static string TextPresetThumbnailsEnhancerSoft
		{
			get { return "Soft"; }
		}

		public static string TextPresetThumbnailsEnhancerSoft2
		{
			get { return "Soft #2"; }
		}

		public static string TextPresetThumbnailsEnhancerSoft3
		{
			get { return "Soft #3"; }
		}

		public static string TextPresetThumbnailsEnhancerSoft4
		{
			get { return "Soft #4"; }
		}

		public static string TextPresetThumbnailsEnhancerSmooth
		{
			get { return "Smooth"; }
		}

		public static string TextPresetThumbnailsEnhancerSmooth2
		{
			get { return "Smooth #2"; }
		}

		public static string TextPresetThumbnailsEnhancerSmooth3
		{
			get { return "Smooth #3"; }
		}

		public static string TextPresetThumbnailsEnhancerBlackAndWhite
		{
			get { return "Black and White"; }
		}

		public static string TextPresetThumbnailsEnhancerBlackAndWhite2
		{
			get { return "Black and White #2"; }
		}

		public static string TextPresetThumbnailsOptimizerBlackAndWhite3
		{
			get { return "Black and White #3"; }
		}

		public static string TextPresetThumbnailsCompressorMonochromePhotographic
		{
			get { return "Photographic Monochrome"; }
		}

		public static string TextPresetThumbnailsEnhancerMonochromeArtistic
		{
			get { return "Artistic Monochrome"; }
		}

		public static string TextPresetThumbnailsFusionMonochromeNatural
		{
			get { return "Natural Monochrome"; }
		}

		/// <summary>
		/// Differs from GetMethodName of FusionAuto, which reads "Exposure Fusion Auto".
		/// </summary>
		public static string TextPresetThumbnailsFusionAuto
		{
			get { return "Fusion Auto"; }
		}

		public static string TextPresetThumbnailsTabMyPresets
		{
			get { return "My Presets"; }
		}

		public static string TextRealisticDepth
		{
			get { return "Controls the depth of the effect: how strongly the exposures are blended."; }
		}

		public static string TextRealisticHL
		{
			get { return "Adjusts the brightness of the highlights."; }
		}

		public static string TextRealisticSH
		{
			get { return "Adjusts the brightness of the shadows."; }
		}

		public static string TextReducingCAOnImage
		{
			get { return "Reducing chromatic aberrations on {0}..."; }
		}

		public static string TextReducingNoiseOnImage
		{
			get { return "Reducing noise on {0}..."; }
		}

		public static string TextSectionAdvancedTextShow
		{
			get { return "Show Advanced Settings"; }
		}

		public static string TextSectionAdvancedTextHide
		{
			get { return "Hide Advanced Settings"; }
		}

		public static string TextSectionMoreTextShow
		{
			get { return "Show More Settings"; }
		}

		public static string TextSectionMoreTextHide
		{
			get { return "Hide More Settings"; }
		}

		/// <summary>
		/// Takes one argument, placed after "with", like TextBlendingProcessingStatus.
		/// </summary>
		public static string TextToneMappingProcessingStatus
		{
			get { return "Tone mapping with {0}..."; }
		}

		public static string TextToolTipAdjustBlackClip
		{
			get { return "Sets the black clipping point: the share of the darkest pixels that become pure black."; }
		}

		public static string TextToolTipAdjustSaturation
		{
			get { return "Controls the color saturation. Higher values give more intense colors."; }
		}

		public static string TextToolTipAdjustSharpness
		{
			get { return "Controls the sharpness of the details."; }
		}

		public static string TextToolTipAdjustWhiteClip
		{
			get { return "Sets the white clipping point: the share of the brightest pixels that become pure white."; }
		}

		public static string TextToolTipLightEffectsLabel
		{
			get { return "Light smoothing: controls how much the lighting is smoothed across the image."; }
		}

		/// <summary>
		/// Describes both states of a check box: checked means the preset buttons, cleared means
		/// the slider.
		/// </summary>
		public static string TextToolTipLightEffectsMode
		{
			get { return "When checked, the light smoothing is chosen with the preset buttons. When cleared, it is set with a slider."; }
		}

		public static string TextToolTipRealisticMidtone
		{
			get { return "Adjusts the brightness of the midtones."; }
		}

		public static string TextTooltipContrastOptimizerLightingEffect
		{
			get { return "Controls the strength of the lighting effect."; }
		}

		public static string TextTooltipContrastOptimizerMidtone
		{
			get { return "Adjusts the contrast of the midtones."; }
		}

		public static string TextTooltipContrastOptimizerStrength
		{
			get { return "Controls the overall strength of the contrast enhancement."; }
		}

		public static string TextTooltipContrastOptimizerToneCompression
		{
			get { return "Controls how much the tonal range is compressed. Higher values bring out more details in the shadows and highlights."; }
		}

		public static string TextTooltipToneCompressorSldBrightness
		{
			get { return "Adjusts the overall brightness of the image."; }
		}

		public static string TextTooltipToneCompressorSldContrastAdaptation
		{
			get { return "Adjusts how strongly the contrast adapts to the local brightness of the image."; }
		}

		public static string TextTooltipToneCompressorSldTonalRange
		{
			get { return "Controls the compression of the tonal range. Higher values bring out more details in the shadows and highlights."; }
		}

		public static string TextTxtAlign
		{
			get { return "Aligning images..."; }
		}

		public static string TextTxtAve
		{
			// Same text as GetMethodName gives for blending type 13.
			get { return "Average"; }
		}

		public static string TextTxtCombiHdr
		{
			get { return "Combining images into an HDR image..."; }
		}

		public static string TextTxtGenerateExposures
		{
			get { return "Generating exposures..."; }
		}

		public static string TextTxtLoad2
		{
			get { return "Loading images..."; }
		}

		public static string TextTxtLoad3
		{
			// Takes one argument, the RAW file name.
			get { return "Loading the RAW file {0}..."; }
		}

		public static string TextTxtRaw
		{
			get { return "Processing {0} RAW images starting with {1}..."; }
		}

		public static string TextTxtReduceCA
		{
			get { return "Reducing chromatic aberrations..."; }
		}

		public static string TextTxtReduceNoise
		{
			get { return "Reducing noise..."; }
		}

		public static string TextUnCheckedLightingLabel
		{
			get { return "Lighting Adjustments"; }
		}

		public static string TextUnsupportedDNG
		{
			get { return "This DNG file uses a format that is not supported."; }
		}

		public static string TextUnsupportedDNGBatch
		{
			get { return "A DNG file of this set uses a format that is not supported."; }
		}

		public static string TextXmpLoadError
		{
			// The escapes give two line feeds (LF only, no carriage return), so the detail passed
			// as {0} follows after a blank line.
			get { return "The settings could not be loaded.\n\n{0}"; }
		}

		public static string TextXmpNoFileError
		{
			// Takes two arguments: {0} is placed as the file and {1} after "for". The next three
			// texts keep the same order of arguments.
			get { return "The settings file {0} for {1} does not exist."; }
		}

		public static string TextXmpInvalidFileError
		{
			get { return "The file {0} is not a valid {1} settings file."; }
		}

		public static string TextXmpWrongMethodError
		{
			get { return "The file {0} does not hold settings for {1}."; }
		}

		public static string TextXmpUnknownError
		{
			get { return "An unknown error occurred while reading the file {0} for {1}."; }
		}

		public static string TooltipBlackPoint
		{
			get { return "Sets the black point: how dark the darkest tones of the image become."; }
		}

		public static string TooltipBlendingStrength
		{
			get { return "Controls the strength of the blending."; }
		}

		public static string TooltipChkPano
		{
			// Tooltip of the panorama check box: the left and right edges are treated as one
			// continuous area.
			get { return "Check this for 360 degree panoramas, so that the left and right edges of the image are processed as one seamless area."; }
		}

		public static string TooltipColorSaturation
		{
			get { return "Controls the color saturation. Higher values give more intense colors."; }
		}

		public static string TooltipGamma
		{
			get { return "Adjusts the gamma, which sets the overall brightness of the midtones."; }
		}

		public static string TooltipIntensiveRadius
		{
			get { return "Sets the radius used to blend the exposures. Larger values give smoother transitions."; }
		}

		public static string TooltipSldColorTemp
		{
			get { return "Adjusts the color temperature. Lower values give cooler, bluer tones and higher values warmer, more yellow tones."; }
		}

		public static string TooltipSldHL
		{
			get { return "Highlights smoothness: smooths the tones of the highlights."; }
		}

		public static string TooltipSldLumin
		{
			get { return "Luminosity: brightens the dark areas of the image."; }
		}

		public static string TooltipSldMC
		{
			get { return "Micro-contrast: accentuates the fine details of the image."; }
		}

		public static string TooltipSldSatHL
		{
			get { return "Adjusts the color saturation of the highlights."; }
		}

		public static string TooltipSldSatSH
		{
			get { return "Adjusts the color saturation of the shadows."; }
		}

		public static string TooltipSldShC
		{
			get { return "Shadows clipping: sets how much of the darkest shadows is clipped to black."; }
		}

		public static string TooltipSldShS
		{
			get { return "Shadows smoothness: smooths the tones of the shadows."; }
		}

		public static string TooltipSldStrength
		{
			get { return "Controls the strength of the contrast enhancement."; }
		}

		public static string TooltipWhitePoint
		{
			get { return "Sets the white point: how bright the brightest tones of the image become."; }
		}
	}
}
