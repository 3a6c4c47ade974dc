using System;

namespace GarroLio
{
	/// <summary>Tone-mapping methods. Their numbers share one range with EBlendingType (the
	/// "method number" of a settings file): tone-mapping methods lie below 10, blending types from 10 on.
	/// Several names stand for one method.</summary>
	public enum EToneMappingMethod : int
	{
		EMNone = 0,
		Details = 1, DetailsEnhancer = 1, DetailEnhancer = 1, TONEMAPPING_ENHANCER = 1,
		Compressor = 2, ToneCompressor = 2, TONE_COMPRESSOR = 2, TONEMAPPING_COMPRESSOR = 2, Tone = 2,
		Contrast = 3, ContrastOptimizer = 3, TONEMAPPING_OPTIMIZER = 3, LocalAdaptation = 3,
		Painterly = 4,
		Highlights = 5,
		Unprocessed = 6,
		EMExposureFusion = 7,
		EMEqualizeHistogram = 8
	}

	/// <summary>Exposure-fusion types. 10 and above are methods of several files; 12 is the
	/// single-file exposure fusion. The settings-file names (ExposureFusion, Exposure, Average) are
	/// those of the three types that have settings files (Adjusted, Intensive, Realistic), whose
	/// defaults they share in InteropWrapper.GetDefaultXmpParams; the plain averaging is another type.</summary>
	public enum EBlendingType : int
	{
		Fusion = 10, Adjust = 10, Adjusted = 10, ExposureFusion = 10, EBT_COLORBLENDING_NORMAL = 10,
		Intensive = 11, EB_COLORBLENDING_INTENSIVE = 11, Exposure = 11,
		FusionAuto = 12, EB_COLORBLENDING_AUTO = 12,
		EBT_COLORBLENDING_AVERAGING = 13,
		TwoImages = 14, EBT_COLORBLENDING_2IMAGES = 14,
		Realistic = 15, FusionRealistic = 15, EB_DEFAULT = 15, Average = 15,
		Contrast = 16
	}

	/// <summary>Kind of document: 0 is a floating point HDR, above 0 an 8 or 16-bit image.</summary>
	public enum EHdrDocumentType : int
	{
		None = -1,
		Radiance = 0, Hdr = 0, HDR_IMAGE = 0,
		Pixel = 1,
		Cuvette = 2,
		Ldr16bits = 3,
		Hdr16Bits = 4
	}

	public enum EImageFormatType : int
	{
		Unknown = 0,
		Jpeg = 1, JPEG = 1,
		Tiff = 2, TIFF = 2, Tiff8 = 2,
		Tiff16 = 3,
		Tif32 = 4,
		Psd8 = 5, PSD = 5, Photoshop = 5,
		Psd32 = 6,
		Hdr = 7, HdrFormat = 7, Quarevel = 7,
		Exr = 8,
		Raw = 9,
		Bmp = 10,
		ePNG = 12
	}

	public enum EColorProfile : int { sRGB = 0, AdobeRgb = 1, AdobeRGB = 1 }

	public enum EWhiteBalance : int { AsShot = -1, Custom = -2 }

	public enum ENoiseReductionType : int
	{
		None = 0, NotSet = 0, DontDenoise = 0, ENR_DEFAULT = 0,
		StandardAuto = 1, ENR_ACTIVATED = 1,
		DenoiseSingleImage = 2,
		DenoiseAllImages = 3,
		DenoiseOnlyEvenImages = 4,
		ReduceChromaticNoiseSmart = 5,
		Uniform = 6,
		Heavy = 7,
		CyanMagenta = 8,
		Extreme = 9
	}

	public enum EAlignmentType : int { Translation = 0, Rotation = 1, RotationPerspective = 2, FullRotation = 3, SimplifiedRotation = 4 }

	public enum EDemosaicingQuality : int { Medium = 0, Fast = 1 }

	public enum ELoggingType : int { Normal = 0, Message = 1, Trace = 2, Log = 3, Progress = 4 }

	public enum EProcessDoneState : int { COMPLETED = 0, OnSuccess = 0, CANCELLED = 1, OnCancel = 1, EXCEPTION = 2 }

	public enum EToneMappingPreviewSizeType : int { Small = 0 }

	public enum EBatchSetNamingType : int { ConcatFileNames = 0 }

	public enum EBracketDefaultNamingType : int { CombinedName = 0, ConcatFilenames = 1 }

	public enum EDefaultNameSuffixType : int { Undefined = 0, RegularSuffix = 1, EDNST_SUFFIX = 1, PresetOrProcess = 2, Custom = 3 }

	public enum EBypassDialogOption : int { None = 0 }

	public enum EDragOption : int { Generate = 0 }

	public enum EPresetThumbOrientation : int { Vertical = 0 }

	public enum ESettingType : int { Real = 0 }

	public enum eNeedAlignment : int { Align = 0 }

	public enum eAlignmentPreset : int { Match = 0 }

	public enum eNeedGhostingReduction : int { NoReduction = 0 }

	public enum eGhostingQuickSelection : int { Any = 0 }

	public enum eGhostingReductionType : int { Strong = 0 }

	public enum eGhostingDetectionLevel : int { Medium = 0 }

	public enum eGhostingBaseExposure : int { Normal = 0 }

	public enum EBorderLocation : int { NONE = 0, TOP, BOTTOM, LEFT, RIGHT, TOP_LEFT, TOP_RIGHT, BOTTOM_LEFT, BOTTOM_RIGHT }

	public enum ECustomControlSize : int { Small = 0, SMALL = 0 }

	public enum ECustomControlType : int
	{
		Normal = 0, ePushButton, ePushButtonApply, ePushButtonDark, eUndo, eRedo, eZoomIn, eZoomOut, eWorkflow,
		eWorkflowNoHilight, eTutorial, eDisclosure = 11, eCloseButtonGlyph, eMinimizeButtonGlyph, eMaximizeButtonGlyph,
		CLOSE, Input, WithoutBorder, HistogramTR, _GroupBoxSettings, _GroupBoxSettingsSingle, _GroupBoxTutorial,
		_GroupBoxWorkflow, _SettingsEditBox, _TabBox, _TitleBar, _TitleBarClose, _TitleBarMaximize, _TitleBarMinimize
	}

	public enum ECurveType : int { Auto = 0, Linear = 1, FromImage = 2 }

	public enum EGhostingType : int { None = 0, DetectAndRemove = 1, RemoveDetected = 2 }

	public enum EGhostingDetection : int { }

	public enum EConvertType : int { Hdr2Ldr = 0, Ldr2Hdr = 1, RemoveWatermark = 2, SingleFile = 3 }

	public enum EPhotoImageType : int { Normal = 0, Hdr = 1 }

	public enum EExposureInfo : int { Ok = 0, Different = 1, ExifMissing = 2 }

	/// <summary>Indexes of the float[20] parameter block of the HDR merge.</summary>
	public enum EParamFloat : int { SurExp = 0, MaskSigmaRatio = 1 }

	public enum EInterpolationMethod : int { Linear = 0, Cubic = 1 }

	/// <summary>Compression of a layered document. Its numbers stay clear of the method numbers, beside which
	/// InteropWrapper.GetDefaultXmpParams switches on them.</summary>
	public enum ECompressionMethod : int { Standard = 20, SelectedLayer = 21 }

	/// <summary>EXIF orientation values, compared with the int PhotoImage.Flip.</summary>
	public static class EOrientation
	{
		public const int Rotate90CW = 6;
		public const int Rotate270CW = 5;
	}
}
