namespace GarroLio
{
    using System;
	using System.Drawing;
    using System.Windows.Forms;

    using GarroLio.Exceptions;

	public class QuarevelConstants
	{
        #region params
        public class SaveFilterElement {
            string ext;
            string descr;
            public string Extension { get { return ext; } set { ext = value; } }
            public string Description { get { return descr; } set { descr = value; } }

            public SaveFilterElement( string ext, string desc ) {
                this.ext   = ext;
                this.descr = desc;
            }
        }

		public const int XmpParamsLength   = 20;
        public const int LumParamMax       = 7;
        public const int Exif0Length       = 23;
        public const int ModelLength       = 64;
        public const int TimeLength        = 20;
        public const int ExifLength        = 60;
        public const int RawInfo0Length    = 35;
        public const int Gps0Length        = 20;
        public const int GpsLength         = 24;
        public const int ImageInfoLength   = 72;
        public const int IptcTagHeaderLength = 5;
        public const int BlendingParamsLength = 19;
        public const int LensBufferLength     = 64;
        public const int IndexExifThumbOffset = 16;
        public const int IndexExifThumbLength = 17;
        public const int ExpositionLength = 7;
        public const double ToneMapHDRLargeImageMPix = 50;

        public const int ImageLoadTime            = 20;
        public const int ImageAlignTime           = 100;
        public const int ImageRemoveCATime        = 100;
        public const int ImageDenoiseTime         = 100;
        public const int ImageDeghostTime         = 100;
        public const int ImageGenerateHDRTime     = 100;
        public const int DenoiseMergedImageTime   = 100;
        public const int DetailsEnhancerTime      = 100;
        public const int ContrastOptimizerTime    = 60;
        public const int ToneCompressorTime       = 50;
        public const int BlendAverageTime         = 20;
        public const int BlendBlendHSAdjustTime   = 100;
        public const int BlendHSRealisticTime     = 400;
        public const int BlendHSAutoTime          = 100;
        public const int BlendBlendHSIntensiveTime= 150;
        public const int RawConvertTime           = 70;
        public const int ImageRemoveWatermarkTime = 10;

        public readonly static string []JpegExtensions = new string[]{"jpg", "jpe", "jpeg"};
        public readonly static string []TiffExtensions = new string[]{"tif", "tiff"};
        public readonly static string []PsdExtensions  = new string[]{ "psd", "psb" };
        public readonly static string []HdrExtensions  = new string[]{ "hdr" };
        public readonly static string []ExrExtensions  = new string[]{ "exr" };
        public readonly static string []RawExtensions  = new string[]{ "crw", "cr2", "nef", "nrw", "raf", "orf", "pef", "srf", "sr2", "arw", "raw", "rw2", "rwl", "mrw", "dcr", "kdc", "x3f", "dng", "fff", "3fr", "mos", "srw"};
        public readonly static string[] RawCanonExtensions     = new string[]{"crw", "cr2"};
        public readonly static string[] RawNikonExtensions     = new string[]{"nef", "nrw"};
        public readonly static string[] RawFujiExtensions      = new string[]{"raf"};
        public readonly static string[] RawOlympusExtensions   = new string[]{"orf"};
        public readonly static string[] RawSonyExtensions      = new string[]{"srf", "sr2", "arw"};
        public readonly static string[] RawPentaxExtensions    = new string[]{"pef"};
        public readonly static string[] RawMinoltaExtensions   = new string[]{"mrw"};
        public readonly static string[] RawKodakExtensions     = new string[]{"dcr", "kdc"};
        public readonly static string[] RawSigmaExtensions     = new string[]{"x3f"};
        public readonly static string[] RawPanasonicExtensions = new string[] { "raw", "rw2", "rwl" };
        public readonly static string[] RawDigitalNegativeExtensions = new string[] { "dng" };
        public readonly static string[] RawHasselbladExtensions      = new string[] { "fff", "3fr" };
        public readonly static string[] RawLeafExtensions = new string[] { "mos" };
        public readonly static string[] RawSamsungExtensions = new string[] { "srw" };

        public readonly static string[][] AllImagesExtensionsByType = { JpegExtensions, TiffExtensions, PsdExtensions, HdrExtensions, ExrExtensions, 
                                                                        RawExtensions,
                                                                        RawCanonExtensions,
                                                                        RawNikonExtensions,
                                                                        RawFujiExtensions,
                                                                        RawOlympusExtensions,
                                                                        RawSonyExtensions,
                                                                        RawPentaxExtensions,
                                                                        RawMinoltaExtensions,
                                                                        RawKodakExtensions,
                                                                        RawSigmaExtensions,
                                                                        RawPanasonicExtensions,
                                                                        RawDigitalNegativeExtensions,
                                                                        RawHasselbladExtensions,
                                                                        RawLeafExtensions,
                                                                        RawSamsungExtensions
        };

#pragma warning disable 0169
        public readonly static string []AllImagesExtensions = { JpegExtensions[0], JpegExtensions[1], JpegExtensions[2], 
                                                                TiffExtensions[0], TiffExtensions[1],
                                                                PsdExtensions[0], PsdExtensions[1],
                                                                RawCanonExtensions[0], RawCanonExtensions[1],
                                                                RawNikonExtensions[0], 
                                                                RawFujiExtensions[0], 
                                                                RawOlympusExtensions[0], 
                                                                RawPentaxExtensions[0], 
                                                                RawSonyExtensions[0], RawSonyExtensions[1],
                                                                RawSonyExtensions[2], 
                                                                RawPanasonicExtensions[0], RawPanasonicExtensions[1],
                                                                RawMinoltaExtensions[0], 
                                                                RawKodakExtensions[0],  RawKodakExtensions[1],
                                                                RawDigitalNegativeExtensions[0],
                                                                RawCanonExtensions[0], RawCanonExtensions[1],
                                                                RawNikonExtensions[0], 
                                                                RawFujiExtensions[0], 
                                                                RawOlympusExtensions[0], 
                                                                RawSonyExtensions[0], RawSonyExtensions[1],
                                                                RawSonyExtensions[2], 
                                                                RawPentaxExtensions[0], 
                                                                RawMinoltaExtensions[0], 
                                                                RawKodakExtensions[0], RawKodakExtensions[1],
                                                                RawSigmaExtensions[0], 
                                                                RawDigitalNegativeExtensions[0],
                                                                RawHasselbladExtensions[0], RawHasselbladExtensions[1],
                                                                RawNikonExtensions[1],
                                                                RawPanasonicExtensions[2],
                                                                RawLeafExtensions[0],
                                                                RawSamsungExtensions[0]
        };
#pragma warning restore 0169

        public readonly static string []XmpExtensions = new string[]{"xmp"};

        public static string JpegDefaultExtension { get { return JpegExtensions[0]; }}
        public static string TiffDefaultExtension { get { return TiffExtensions[0]; }}
        public static string PsdDefaultExtension  { get { return PsdExtensions[0]; }}
        public static string HdrDefaultExtension  { get { return HdrExtensions[0]; }}
        public static string ExrDefaultExtension  { get { return ExrExtensions[0]; }}
        public static string RawDefaultExtension  { get { return RawExtensions[0]; }}
        public static string XmpDefaultExtension  { get { return XmpExtensions[0]; }}

        public static string XmpSearchFilter  { get { return "*." + XmpDefaultExtension; }}

        public const string TextJpegExtensionLabel = "JPEG";
        public const string TextTiffExtensionLabel = "TIFF";
        public const string TextPsdExtensionLabel = "PSD";
        public const string TextRawExtensionLabel = "RAW";
        public const string FileFilterSaveHdr = ".hdr <Radiance RGBE> |*.hdr|" + 
                                                ".exr <OpenEXR - ZIP Compression>|*.exr|" + 
                                                ".exr <OpenEXR - PIZ Compression>|*.exr|" + 
                                                ".tif <Floating Point TIFF>|*.tif";
        public const string FileFilterSave16bit = ".tif <TIFF 16-bit>|*.tif|" +
                                                  ".tif <TIFF 8-bit>|*.tif|" +
                                                  ".jpg <JPEG>|*.jpg";
        public const string FileFilterSave8bit = ".jpg <JPEG>|*.jpg|" +
                                                 ".tif <TIFF>|*.tif";

        public static SaveFilterElement[] ParseSaveFilter( string strFiler ) {
            string []parts = strFiler.Split( "|".ToCharArray() );
            if ( parts.Length % 2 != 0 ) throw new QuarevelException( "Unmatching filter string: {0}", strFiler );
            SaveFilterElement []filter = new SaveFilterElement[parts.Length / 2 + 1];

            for ( int i = 0; i < parts.Length; i += 2 ) {
                string sDesc = parts[i].Split( "<".ToCharArray() )[1].Split( ">".ToCharArray() )[0];
                string sExt  = parts[i+1].Split( ".".ToCharArray() )[1];
                filter[i/2+1] = new SaveFilterElement( sExt, sDesc );
            }
            return filter;
        }

        public static SaveFilterElement[] GetSaveFilter( int bpsIn ) {
            if ( bpsIn == 8  ) return ParseSaveFilter( FileFilterSave8bit );
            if ( bpsIn == 16 ) return ParseSaveFilter( FileFilterSave16bit );
            if ( bpsIn == 32 ) return ParseSaveFilter( FileFilterSaveHdr );
            return null;
        }

        public const string ImportMethodBaseName = "ImportFrom";

		public const int DefaultPreviewSize    = 120;
		public const int EnlargedPreviewSize   = 192;

		public const int DefaultPreviewWidth   = 120;
		public const int DefaultPreviewHeight  = 90;
		public const int DefaultMainLeft       = 15;
		public const int DefaultMainTop        = 15;
		public const int DefaultMainWidth      = 1000;
		public const int DefaultMainHeight     = 720;
		public const int MaxPossiblePreviewSize  = 3000;
		public const int MinPossiblePreviewSize  = 500;

        public const int MinStickyWindowVisibleX     = 50;
        public const int MinStickyWindowVisibleY     = 50;

        public readonly static Color ColorForeLight        = Color.FromArgb( 230, 230, 230 );
        public readonly static Color ColorBackDark         = Color.FromArgb( 96, 96, 96 );
        public readonly static Color ColorForeDark         = Color.FromArgb( 27, 27, 27 );
        public readonly static Color ColorForeDarkDisabled = Color.FromArgb( 128, 128, 128 );
        public readonly static Color ColorBackLight        = Color.FromArgb( 190, 190, 190 );

        public readonly static string[] ToolBarIconTexts = 
                                 new string[] { "Zoom In", "Zoom Out" };
        public readonly static string[] ToolBarIconNames = 
		                         new string[] { "ButtonZoomIn",
                                                "ButtonZoomOut","ButtonZoomFull","ButtonZoomDefault" };
        public readonly static string[] ToolBarIconFiles = 
                                 new string[] {"viewmag+.png", "viewmag-.png"};
        public const int ToolBarIconW  = 22;
        public const int ToolBarIconH  = 22;
        #if DEBUG
        public const string ToolBarIconPath = @"D:\Temp\icons\bw\{0}x{1}\actions\";
        #else
        public const string ToolBarIconPath  = @"..\icons\{0}x{1}\actions\";
        #endif
        public const float Hor2VerRatio      = ( float ) DefaultPreviewHeight / DefaultPreviewWidth;
        public const float PreviewZoomIncrement = 1.2F;

        public const string ImportTempFolderPrefix = "temp_lrexport2quarevel_";
        public const int ImportTempFolderLength    = 35;

        public const int MaximumNumberOfBracketsInBatch = 17;


        public const float AlignmentDefaultMaxShiftProportionGUI   = 0.12F;
        public const float AlignmentDefaultMaxShiftProportionBatch = 0.12F;
        
        public const int MaxClientSideOptimAllocBytes = 100 * 1024;

        #region params constants
        public const string PropertyAlign                    = "Align";
        public const string PropertyAlignmentType            = "AlignmentType";
        public const string PropertyAlignmentMaxShiftProportion= "AlignmentMaxShiftProportion";
        public const string PropertyAlignmentCrop            = "AlignmentCrop";
        public const string PropertyAllowDifferentSize       = "AllowDifferentSize";

        public const string ToneMapperStep1                  = "TMDE01";
        public const string ToneMapperStep2                  = "TMDE02";
        public const string ToneMapperStep3                  = "TMDE03";
        public const string PropertyVersion                  = "Version";
        public const string PropertyMethod                   = "Method";
        public const string PropertyDocumentType             = "DocumentType";
        public const string PropertyColorSaturation          = "ColorSaturation";
        public const string PropertyWhitePoint               = "WhitePoint";
        public const string PropertyBlackPoint               = "BlackPoint";
        public const string PropertyColorTemperature         = "ColorTemperature";
        public const string PropertyLuminosity               = "Luminosity";
        public const string PropertyStrength                 = "Strength";
        public const string PropertyLightSmoothing           = "LightSmoothing";
        public const string PropertyMicroContrast            = "Microcontrast";
        public const string PropertyMicroSmoothing           = "Microsmoothing";
        public const string PropertyGamma                    = "Gamma";
        public const string PropertySaturationHighlights     = "SaturationHighlights";
        public const string PropertySaturationShadows        = "SaturationShadows";
        public const string PropertyHighlightsSmoothing      = "HighlightsSmoothing";
        public const string PropertyShadowsSmoothing         = "ShadowsSmoothing";
        public const string PropertyShadowsClipping          = "ShadowsClipping";
        public const string PropertyIsPano360                = "IsPano360";
        public const string PropertySmoothing                = "Smoothing";
        public const string PropertyIsSmoothingLight         = "IsSmoothingLight";
        public const string PropertyBrightness               = "Brightness";
        public const string PropertyCompression              = "Compression";
        public const string PropertyContrast                 = "Contrast";
        public const string PropertyLightingEffect           = "LightingEffect";
        public const string PropertyCurveType                = "CurveType";
        public const string PropertyGhosting                 = "Ghosting";
        public const string PropertyGhostingDetection        = "GhostingStrength";
        public const string PropertyDeghostingEnabled        = "DeghostingEnabled";
        public const string PropertyDeghostingStrength       = "DeghostingStrength";
        public const string PropertyDeghostingBaseExposure   = "DeghostingBaseExposure";
        public const string PropertyGhostingBasePhotoIndex   = "GhostingBasePhotoIndex";
        public const string PropertyOutputColorSpace         = "OutputColorSpace";
        public const string PropertyOutputColorTemperature   = "ColorTemperature";
        public const string PropertyWhiteBalance             = "WhiteBalance";
        public const string PropertyPrimaryColors            = "PrimaryColors";
        public const string PropertyStripByStrip             = "StripByStrip";
        public const string PropertyDefaultEV                = "DefaultEV";
        public const string PropertyForceEvSpacing           = "ForceEvSpacing";
        public const string PropertyReduceCA                 = "ReduceCA";
        public const string PropertySaveAlignedOutput        = "PropertySaveAlignedOutput";
        public const string PropertyReduceNoise              = "ReduceNoise";
        public const string PropertyNoiseReductionStrength   = "NoiseReductionStrength";

        public const string PropertyBlendingType             = "BlendingType";
        public const string PropertyAdjustAccentuation       = "AdjustAccentuation";
        public const string PropertyAdjustBlendingPoint      = "AdjustBlendingPoint";
        public const string PropertyAdjustShadows            = "AdjustShadows";
        public const string PropertyAdjustSaturation         = "AdjustSaturation";
        public const string PropertyAdjustWhite              = "AdjustWhite";
        public const string PropertyAdjustBlack              = "AdjustBlack";
        public const string PropertyAdjustMidtone            = "AdjustMidtone";
        public const string PropertyAdjustSharpness          = "AdjustSharpness";

        public const string PropertyBlendingImage1               = "BlendingImage1";
        public const string PropertyBlendingImage2               = "BlendingImage2";
        public const string PropertyBlendingIntensiveStrength    = "BlendingIntensiveStrength";
        public const string PropertyBlendingIntensiveRadius      = "BlendingIntensiveRadius";
        public const string PropertyBlendingIntensiveColorSaturation= "BlendingIntensiveSaturation";
        public const string PropertyTwoImagesIndexImage1         = "TwoImagesIndexImage1";
        public const string PropertyTwoImagesIndexImage2         = "TwoImagesIndexImage2";

        public const string PropertyRealisticStrength        = "RealisticStrength";
        public const string PropertyRealisticBlendingPoint   = "RealisticBlendingPoint";
        public const string PropertyRealisticShadows         = "RealisticShadows";
        public const string PropertyRealisticHighlights      = "RealisticHighlights";
        public const string PropertyRealisticSaturation      = "RealisticSaturation";
        public const string PropertyRealisticMidtone         = "RealisticMidtone";
        public const string PropertyRealisticSharpness       = "RealisticSharpness";
        public const string PropertyRealisticRadiusFactor    = "RealisticRadiusFactor";
        public const string PropertyRealisticInfluence       = "RealisticInfluence";
        public const string PropertyRealisticIsPano360       = "RealisticIsPano360";

        #endregion
        #region command line constants
        public const string CommandLineAverage               = "-0";
        public const string CommandLineHSAuto                = "-1";
        public const string CommandLineHSAdjust              = "-2";
        public const string CommandLineIsPano360             = "-p";
        public const string CommandLineIntensive             = "-4";
        public const string CommandLineHSRealistic           = "-5";

        public const string CommandLineHdrBuild              = "-3";
        public const string CommandLineHdrSavingOption       = "-h";
        public const string CommandLineHdrSavingNone         = "remove";
        public const string CommandLineHdrSavingExr          = "exr";
        public const string CommandLineEVSpacing             = "-e";
        public const string CommandLineReduceCA              = "-ca";
        public const string CommandLineReduceNoise           = "-no";
        public const string CommandLineHdrGhosting           = "-g";
        public const string CommandLineHdrGhostingBaseExposure = "-go";
        public const string CommandLineHdrGhostingNormal     = "n";
        public const string CommandLineHdrGhostingHigh       = "h";
        public const string CommandLineNoiseReductionStrength= "-nr";

        public const string CommandLineHdrTonalCurve         = "-cu";
        public const string CommandLineHdrTonalCurveIcc      = "0";
        public const string CommandLineHdrTonalCurveRecover  = "1";
        public const string CommandLineHdrRawTemperature     = "-wb";
        public const string CommandLineHdrOutputColor        = "-co";
        public const string CommandLineHdrOutputColorSrgb       = "0";
        public const string CommandLineHdrOutputColorAdobeRgb   = "1";
        public const string CommandLineHdrOutputColorProPhotoRGB= "2";
        public const string CommandLineHdrStripByStrip       = "-mh";
        public const string CommandLineScatchDisk            = "-md";
        public const string CommandLineScratchDiskPath       = "-sd";

        public const string CommandLineAlign                 = "-a";
        public const string CommandLineAlignNoCrop           = "-an";
        public const string CommandLineAlignSave             = "-as";
        public const string CommandLineAlignMaxShift         = "-am";

        public const string CommandLineTMDetailsEnhancer     = "-t1";
        public const string CommandLineTMToneCompressor      = "-t2";
        public const string CommandLineTMSettingsFileDE      = "-x1";
        public const string CommandLineTMSettingsFileTC      = "-x2";
        public const string CommandLineTMBitDepth            = "-bi";
        public const string CommandLineTM360             = "-p";
        public const string CommandLineDestPath          = "-d";
        public const string CommandLineNaming            = "-n";
        public const string CommandLineNamingStart       = "0";
        public const string CommandLineNamingSetStartLong= "1";
        public const string CommandLineNamingSetStartShort = "2";
        public const string CommandLineNamingSetEndLong = "3";
        public const string CommandLineNamingSetEndShort = "4";
        public const string CommandLineNamingStartDontConcatenate    = "5";
        public const string CommandLineNamingCustom      = "9";
        public const string CommandLineSetNumber         = "-q";
        public const string CommandLineNamingResult      = "-ns";
        public const string CommandLineSetCustomOutputName = "-o";

        public const string CommandLineSavingFormat       = "-s";
        public const string CommandLineSavingFormatTiff   = "tif";
        public const string CommandLineSavingFormatJpeg   = "jpg";
        public const string CommandLineJpeqQuality        = "-j";
        public const string CommandLineResizeOutput       = "-rs";
        public const string CommandLineSharpenAmount      = "-sa";
        public const string CommandLineSharpenRadius      = "-sr";
        public const string CommandLineSharpenThreshold   = "-st";
        public const string CommandLineContrastHighlights = "-ch";
        public const string CommandLineContrastLights     = "-cl";
        public const string CommandLineContrastShadows    = "-cs";
        public const string CommandLineContrastDarks      = "-cd";

        public const string CommandLineTagKeyword  = "-k";

        public const string CommandLineTifAsRaw        = "-tr";
        public const string CommandLineDemosaicingQuality = "-r";
        #endregion
        #endregion
	}
}
