/*
 * Stores the application's per-user settings in the current user's registry hive, one subkey per
 * section below SOFTWARE\CompanyName\softwareName\BaseVersion, through static typed properties
 * that all end in GetQuarevelKey and SetQuarevelKey. A read that finds nothing in the current
 * version falls back to each entry of PreviousVersions and, through GetPersistentQuarevelKey, to a
 * separate version 3 hierarchy, optionally copying the value forward. Booleans are kept as DWORD 1
 * or 0, groups of options are packed into one DWORD through SetVariableBit, and points and sizes
 * are kept as "a,b" text. The nested classes scope the same helpers to the Batch, SingleFile and
 * caller-chosen sections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Quarevel.Utils;

namespace GarroLio
{
    /// <summary>
    /// Typed access to the application settings stored in the current user's registry hive.
    /// </summary>
    public class RegistryAccess
    {
        /// <summary>
        /// Signature of the callback held in messageWriter; TraceDebugForm hands each non-null
        /// message to it.
        /// </summary>
        public delegate void WriteMessageHandler(string mess);

        /// <summary>
        /// Bit bucket for each setting that has a hidden dialog.
        /// This items is in the registry under the General section.
        /// </summary>
        [Flags]
        public enum EDialogTypeFlags
        {
            /// <summary>
            /// Each member is a single bit, so one DWORD can hold every dialog; the UsedDialogs and
            /// ShowDialogs values of the General section are masked with these numbers by
            /// DialogUsed, ShowDialog and their setters.
            /// </summary>
            WhatToDoDialog = 0x01,
            SourceChooserForm = 0x02,
            GenerateHdrDialog = 0x04,
            SingleLdrToneMappingNoisReduction = 0x08
        }

        /// <summary>
        /// Root below HKEY_CURRENT_USER for the paths built by GetFullQuarevelKeyForVersion and
        /// GetRallaNoKeyDump; FullQuarevelKey spells the same root out as a literal.
        /// </summary>
        private const string BaseKey = "SOFTWARE";
        /// <summary>
        /// Last segment of the current settings key. Writes from this class go only below this
        /// version; older versions are reached for reading through PreviousVersions.
        /// </summary>
        public const string BaseVersion = "5.0";
        public const string CompanyName = "RallaNo";
        /// <summary>
        /// Section names become subkeys below the version key; a name that holds a backslash, as
        /// GetLayoutSection produces, addresses a nested subkey.
        /// </summary>
        public const string GeneralSection = "General";
        public const string QuickStartSection = "QuickStart";
        public const string RegistrationSection = "Registration";
        public const string BatchSection = "Batch";
        public const string SingleFileConvSection = "SingleFile";
        public const string GenerateHDRSection = "GenerateHDR";
        public const string SavingOptionsSection = "SavingOptions";
        public const string BlendingSection = "Blending";
        public const string ToneMappingSection = "ToneMapping";
        public const string LayoutSection = "Layout";
        public const string FavoritePresetsSection = "FavoritePresets";
        /// <summary>
        /// Value names inside a section. Several sections reuse one name for different settings,
        /// for example KeyWhiteBalance under General and under GenerateHDR, so a value is
        /// identified by section and name together.
        /// </summary>
        private const string KeyUseOpenDirForSave = "Open4Save";
        private const string KeyLastOpenDir = "LastOpenDir";
        private const string KeyLastUsedDir = "LastUsedDir";
        private const string KeyLastOpenDirForXmp = "LastOpenDirForXmp";
        private const string KeyBracketedPhotoNamingType = "BracketedPhotoNamingType";
        private const string KeyPhotoNamingSuffixType = "PhotoNamingSuffixType";
        private const string KeyPhotoNamingCustomSuffix = "PhotoNamingCustomSuffix";
        private const string KeyPhotoNamingAppendSuffix = "PhotoNamingAppendSuffix";
        private const string KeySaveSettingsWithImage = "SaveSettingsWithImage";
        private const string KeyToneMap360 = "ToneMap360";
        public const string KeyMainLeft = "MainLeftV3";
        public const string KeyMainTop = "MainTopV3";
        public const string KeyMainWidth = "MainWidthV3";
        public const string KeyMainHeight = "MainHeightV3";
        public const string KeyMainWindowState = "WindowState";
        private const string KeyWhiteBalance = "DefaultWhiteBalance";
        private const string KeyWhiteBalanceCustomTemperature = "DefaultWhiteBalanceCustomTemperature";
        private const string KeyColorProfile = "ColorProfile";
        private const string KeyAllowRAWFusion = "AllowRAWFusion";
        private const string KeyFilterIndex8bitFormat = "Output8bitFormat";
        private const string KeyFilterIndex16bitFormat = "Output16bitFormat";
        private const string KeyFilterIndex32bitFormat = "Output32bitFormat";
        private const string KeyShowHdrViewerHelp = "HdrViewerHelp";
        private const string KeyShowHdrViewerAfterGenerate = "HdrViewerOnGenerate";
        private const string KeyShowHdrViewerAfterOpen = "HdrViewerOnOpen";
        private const string KeyShowMainTools = "MainTools";
        private const string KeyShowImagePreview = "ImagePreview";
        private const string KeyShowIntermed32BitHDRImage = "Show32BitIntHDR";
        private const string KeyShowPresetThumbnails = "ShowPresetThumbnails";
        private const string KeyShowNewFeatures = "ShowNewFeatures_v51";
        private const string KeyShowNewFeaturesDisclosure = "ShowNewFeaturesDiclosure";
        /// <summary>
        /// Bit masks inside the single ShowNewFeaturesDiclosure DWORD, tested and changed through
        /// ShowNewFeaturesVersion50Disclosed and ShowNewFeaturesVersion51Disclosed.
        /// </summary>
        private const int BitShowNewFeaturesVersion50Disclosed = 1;
        private const int BitShowNewFeaturesVersion51Disclosed = 2;
        private const string KeyLastSettingsUsed = "LastSettingsUsed";
        private const string KeyPresetThumbnailsHeight = "PresetThumbnailsHeight";
        private const string KeyPresetThumbnailsWidth = "PresetThumbnailsWidth";
        private const string KeyPostProcessSelectedTab = "PostProcessSelectedTab";
        private const string KeyShowPostProcessAdjustments = "ShowPostProcess";
        private const string KeyLandscapePreviewSize = "PreviewSize";
        private const string KeyLandscapePreviewZoomPercent = "PreviewZoomPercent";
        private const string KeyPortraitPreviewSize = "PortraitPreviewSize";
        private const string KeyPreviewZoomLevel = "PreviewZoomLevel";
        private const string KeyPortraitPreviewZoomPercent = "PortraitPreviewZoomPercent";
        private const string KeyShowHelp = "ShowHelp";
        private const string KeyJpegQuality = "JpegQuality";
        private const string KeyRawPseudoHdr = "MessageOpenSingleRAW";
        private const string KeyLargeFileMP = "LargeFileLimitMP";
        private const string KeyTiffAsRaw = "TifAsRaw";
        private const string KeyDemosaicingQuality = "DemosaicingQuality";
        private const string KeyDragShowDialog = "DragDialog";
        private const string KeyDragOption = "DragOption";
        private const string KeyBypassOption = "BypassOption";
        private const string KeyPresetThumbOrientationOption = "PresetThumbOrientationV42";
        private const string KeyBlendingType = "Type";
        private const string KeyLastMethod = "LastMethod";
        private const string KeyHistoX = "HistoX";
        private const string KeyHistoY = "HistoY";
        private const string KeyHistoDoShow = "ShowHisto";
        private const string KeyXmpSettingsPath = "XmpPath";
        private const string KeyXmpSystemSettingsPath = "XmpSystemPath";
        private const string KeyUseCustomPresetsPath = "UseCustomPresetsPath";
        private const string KeyCustomPresetsPath = "CustomPresetsPath";
        private const string KeyUseCustomTemporaryPath = "UseCustomTemporaryPath";
        private const string KeyRegistrationUserID = "UserID";
        private const string KeyRegistrationLicenseKey = "Key";
        private const string KeyBatchSingleFileConvStickySettings = "StickySettings";
        private const string KeyDetectVirtualMonitor = "DetectVirtualMonitor";
        private const string KeyExportPrograms = "ExportPrograms";
        private const string KeyExportIndex = "ExportIndex";
        private const string KeyExportEnabled = "ExportEnabled";
        private const string KeyImportSaveDir = "ImportSaveDir";
        private const string KeyToneMappingDisclosure = "ToneMapDisclosure";
        /// <summary>
        /// Bit masks inside the ToneMapDisclosure DWORD of the ToneMapping section, read and
        /// written by the two ToneMapping...Disclosed properties.
        /// </summary>
        private const int BitToneMappingAdditionalSettingsDisclosed = 1;
        private const int BitToneMappingAdvancedSettingsDisclosed = 2;
        private const string KeyPostProcessDisclosure = "PostProcessDisclosure";
        /// <summary>
        /// Bit masks inside the PostProcessDisclosure DWORD, which lives in the General section
        /// rather than in ToneMapping.
        /// </summary>
        private const int BitPostProcessContrastSettingsDisclosed = 1;
        private const int BitPostProcessSharpeningSettingsDisclosed = 2;
        /// <summary>
        /// Stored in the General section and read by both NumberOfProcessorsAvailableToUse and
        /// NumberOfProcessorsToUse, which apply different limits to the same stored number.
        /// </summary>
        public const string KeyNumberOfProcessors = "NumberOfProcessors";
        public const string KeySelectedPresetTab = "SelectedPresetTab";
        public const string KeySelectedBuiltinPresetsCategory = "SelectedBuiltinPresetsCategory";
        public const string KeySelectedMyPresetsCategory = "SelectedMyPresetsCategory";
        private const string KeyUseCustomSkin = "UseCustomSkin";
        private const string KeyTemporaryFiles = "TempFiles";
        /// <summary>
        /// TemporaryFiles joins the list with this single character and splits on it again, so a
        /// name containing it would come back as two entries.
        /// </summary>
        private const string TemporaryFilesSeparator = "|";
        private const string KeyTemporaryDirectory = "TempDir";
        private const string KeyCustomTemporaryDirectory = "CustomTempDir";
        private const string KeyFormLocation = "Location";
        private const string KeyFormRelativeCorner = "RelCorner";
        private const string KeyFormSize = "Size";
        private const string KeyFormLocationSticky = "LocationSticky";
        private const string KeyFormSizeSticky = "SizeSticky";
        private const string KeyUseMemoryManager = "MemoryManager";
        private const string KeyUsePreviousSettings = "PreviousSettings";
        private const string KeyUseLargeThumbnails = "LargePresetThumbnails";
        private const string KeyUseTwoColumnsThumbnails = "ThumbnailsIn2Columns";
        private const string KeyTagKeyword = "TagKeyword";
        private const string KeyUsedDialogs = "UsedDialogs";
        private const string KeyShowDialogs = "ShowDialogs";
        private const string KeyRealtimeSliders = "RealtimeSliders";

        /// <summary>
        /// class for specific Batch Parameters
        /// </summary>
        public class BatchSettings
        {
            /// <summary>
            /// These value names live under the Batch section; HDR_TM and several others reuse
            /// names that SingleFileConvSettings and CombinationSettings use in other sections, so
            /// they do not collide.
            /// </summary>
            private const string KeyCheckedHdr = "HDR_TM";
            private const string KeyCheckedBlending = "Combination";
            private const string KeyCheckedAlign = "Align";
            private const string KeyFrameCount = "FrameCount";
            private const string KeyProcessSubfolders = "ProcessSubfolders";
            private const string KeyShowPreview = "ShowPreview";
            private const string KeyOutputFormat = "OutputFormat";
            private const string KeyRemoveHdr = "RemoveHDR";
            private const string KeyShortName = "ShortName";
            private const string KeyConcatenateDifferentiatingPart = "ConcatenateDifferentiatingPart"; // V4.1.0
            private const string KeyResizeOutput = "ResizeOutput";
            private const string KeyResizeOutputWidth = "ResizeOutputWidth";
            private const string KeyResizeOutputHeight = "ResizeOutputHeight";
            private const string KeyResizeOutputProportionally = "ResizeOutputProportionally";
            private const string KeyRadius = "Radius";
            private const string KeySourceDir = "LastSourceDir";
            private const string KeyDestDir = "LastDestDir";
            private const string KeySeparateOutputFolders = "SeparateOutputFolders";
            private const string KeyReduceCA = "ReduceCA"; // V3.1.0
            private const string KeyAdvancedSelChoice = "AdvancedSelChoice";
            private const string KeyAutoBracketMin = "AutoBracketMin";
            private const string KeyAutoBracketMax = "AutoBracketMax";
            private const string KeyAutoBracketAllowEven = "AutoBracketAllowEven";
            private const string KeyAutoBracketMaxTimeDiff = "AutoBracketMaxTimeDiff";
            private const string KeyPartialSelFrameSize = "PartialSelFrameSize";
            private const string KeyPartialSelChoice = "PartialSelChoice";
            private const string KeySetNamingType = "SetNamingType";
            private const string KeyStartWithSetNumber = "StartWithSetNumber";
            private const string KeyUseShortenedVersion = "UseShortenedVersion"; // V3.1.3
            private const string KeySkipHdrProcessing = "SkipHdrProcessing";     // V4.1.0
            private const string KeyLastPresetUsedBatchBracketed = "LastPresetUsedBatchBracketed";
            private const string KeyCustomPresetUsedBatchBracketed = "CustomPresetUsedBatchBracketed";
            private const string KeyColorProfile = "ColorProfile";
            private const string KeyUseDefaultOutputPath = "UseDefaultOutputPath";

            /// <summary>
            /// HdrBits is tested against BitDetailsEnhancer and BitToneCompressor by
            /// DoDetailsEnhancer and DoBitToneCompressor; the masks are positions inside the Batch
            /// HDR_TM DWORD.
            /// </summary>
            private const int BitSkipHdrProcessing = 1;
            private const int BitDetailsEnhancer = 2;
            private const int BitToneCompressor = 4;

            /// <summary>
            /// Masks within the Combination DWORD; each blend mode is an independent bit, so
            /// several can be on at once, for example 0x03 means Average and Auto.
            /// </summary>
            private const int BitBlendAverage = 1;
            private const int BitBlendAuto = 2;
            private const int BitBlendAdjust = 4;
            private const int BitBlendLight = 8;
            private const int BitBlendEnhanced = 0x10;

            /// <summary>
            /// Masks within the OutputFormat DWORD, which is shared by OutputFormatBits, SaveAs,
            /// SaveHdrImageAs and the raw OutputFormat property.
            /// </summary>
            private const int BitSaveLdrFormat = 1;
            private const int BitSaveHdrFormat = 2;
            private const int BitSaveLdr16Bits = 4;

            /// <summary>
            /// Returns an empty string when neither the current version nor a previous version
            /// holds a value.
            /// </summary>
            public static string LastUsedPreset
            {
                get { return (string)GetQuarevelKey(BatchSection, KeyLastPresetUsedBatchBracketed, ""); }
                set { SetQuarevelKey(BatchSection, KeyLastPresetUsedBatchBracketed, value); }
            }
            /// <summary>
            /// Like the other bool settings, read as a DWORD where any non-zero number is true and
            /// written as 1 or 0.
            /// </summary>
            public static bool CustomPresetUsedLastTime
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyCustomPresetUsedBatchBracketed, false); }
                set { SetQuarevelBoolKey(BatchSection, KeyCustomPresetUsedBatchBracketed, value); }
            }
            /// <summary>
            /// Reads true on a profile that has no value yet, unlike most batch flags here, which
            /// start false.
            /// </summary>
            public static bool UseDefaultOutputPath
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyUseDefaultOutputPath, true); }
                set { SetQuarevelBoolKey(BatchSection, KeyUseDefaultOutputPath, value); }
            }
            public static bool ReduceCA
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyReduceCA, false); }
                set { SetQuarevelBoolKey(BatchSection, KeyReduceCA, value); }
            }

            /// <summary>
            /// Raw HDR_TM DWORD of the Batch section; the public Do... properties read it, change
            /// one bit and write the whole number back, so each set is a read followed by a write.
            /// </summary>
            private static int HdrBits
            {
                get { return GetQuarevelIntKey(BatchSection, KeyCheckedHdr, 0); }
                set { SetQuarevelKey(BatchSection, KeyCheckedHdr, value); }
            }

            /// <summary>
            /// Raw Combination DWORD; a missing or non-DWORD value reads as 0, meaning no blend
            /// mode is selected.
            /// </summary>
            private static int BlendingBits
            {
                get { return GetQuarevelIntKey(BatchSection, KeyCheckedBlending, 0); }
                set { SetQuarevelKey(BatchSection, KeyCheckedBlending, value); }
            }

            /// <summary>
            /// Kept in its own SkipHdrProcessing value as a plain number, separate from the bits
            /// behind HdrBits.
            /// </summary>
            public static int DoSkipHdrProcessing
            {
                get { return GetQuarevelIntKey(BatchSection, KeySkipHdrProcessing, 0); }
                set { SetQuarevelKey(BatchSection, KeySkipHdrProcessing, value); }
            }

            /// <summary>
            /// Example: HdrBits 6 reads true here and in DoBitToneCompressor; setting this false
            /// stores 6 &amp; ~2 = 4.
            /// </summary>
            public static bool DoDetailsEnhancer
            {
                get { return (HdrBits & BitDetailsEnhancer) > 0; }
                set { HdrBits = SetVariableBit(HdrBits, BitDetailsEnhancer, value); }
            }

            public static bool DoBitToneCompressor
            {
                get { return (HdrBits & BitToneCompressor) > 0; }
                set { HdrBits = SetVariableBit(HdrBits, BitToneCompressor, value); }
            }

            /// <summary>
            /// Example: BlendingBits 0x11 reads true here and in DoBlendEnhanced, and false for the
            /// other three modes.
            /// </summary>
            public static bool DoBlendAverage
            {
                get { return (BlendingBits & BitBlendAverage) > 0; }
                set { BlendingBits = SetVariableBit(BlendingBits, BitBlendAverage, value); }
            }

            public static bool DoBlendAuto
            {
                get { return (BlendingBits & BitBlendAuto) > 0; }
                set { BlendingBits = SetVariableBit(BlendingBits, BitBlendAuto, value); }
            }

            public static bool DoBlendAdjust
            {
                get { return (BlendingBits & BitBlendAdjust) > 0; }
                set { BlendingBits = SetVariableBit(BlendingBits, BitBlendAdjust, value); }
            }

            public static bool DoBlendLight
            {
                get { return (BlendingBits & BitBlendLight) > 0; }
                set { BlendingBits = SetVariableBit(BlendingBits, BitBlendLight, value); }
            }

            public static bool DoBlendEnhanced
            {
                get { return (BlendingBits & BitBlendEnhanced) > 0; }
                set { BlendingBits = SetVariableBit(BlendingBits, BitBlendEnhanced, value); }
            }

            /// <summary>
            /// Holds a small code rather than bit flags: 0 for no alignment, 1 for align and 2 for
            /// align with uncrop, as read by DoAlign and DoUncrop.
            /// </summary>
            private static int AlignBits
            {
                get { return GetQuarevelIntKey(BatchSection, KeyCheckedAlign, 0); }
                set { SetQuarevelKey(BatchSection, KeyCheckedAlign, value); }
            }

            /// <summary>
            /// True for code 1 and, through DoUncrop, for code 2, so an uncropped batch also counts
            /// as aligned.
            /// </summary>
            public static bool DoAlign
            {
                get { return AlignBits == 1 || DoUncrop; }
                // Writes the whole code: true stores 1 and false stores 0. Either write replaces a
                // stored 2, so DoUncrop reads false afterwards.
                set { AlignBits = value ? 1 : 0; }
            }

            public static bool DoSaveAlignOutPut
            {
                get { return true; }
                set { }
            }

            public static bool DoCreateUnderSourceControl
            {
                get { return true; }
                set { }
            }

            public static bool DoCustomizeLocation
            {
                get { return true; }
                set { }
            }

            public static string Append
            {
                get { return string.Empty; }
                set { }
            }

            /// <summary>
            /// Kept apart from DefaultColorProfile in the General section. The int is cast to
            /// EColorProfile without a range check, so an unknown number comes back as an unnamed
            /// enum value; AdobeRgb is the value when nothing is stored.
            /// </summary>
            public static EColorProfile DefaultBatchColorProfile
            {
                get
                {
                    var profile = EColorProfile.AdobeRgb;

                    try
                    {
                        profile = (EColorProfile)GetQuarevelIntKey(BatchSection, KeyColorProfile, (int)profile);
                    }
                    catch (SystemException)
                    {
                    }

                    return profile;
                }
                set { SetQuarevelKey(BatchSection, KeyColorProfile, (int)value); }
            }

            // it can just set folder for the moment
            public static string SelectBy
            {
                get { return "Folder"; }
                set { }
            }

            // it is not an issue for the moment
            public static EImageFormatType FilterBy
            {
                get { return EImageFormatType.Unknown; }
                set { }
            }

            public static string ExposureTakenFrom
            {
                get { return string.Empty; }
                set { }
            }

            /// <summary>
            /// Falls back to the user's Personal (Documents) folder when neither the current nor a
            /// previous version has a value; the folder is not checked for existence.
            /// </summary>
            public static string DestinationPath
            {
                get
                {
                    return (string)GetQuarevelKey(BatchSection, KeyDestDir,
                                                    Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                }
                set { SetQuarevelKey(BatchSection, KeyDestDir, value); }
            }

            public static string SourcePath
            {
                get
                {
                    return (string)GetQuarevelKey(BatchSection, KeySourceDir,
                                                    Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                }
                set { SetQuarevelKey(BatchSection, KeySourceDir, value); }
            }

            /// <summary>
            /// Shares the OutputFormat value with the public OutputFormat property. Bit 1 selects
            /// the LDR format, bit 4 its 16 bits and bit 2 the HDR format. Writing OutputFormat
            /// replaces all bits at once.
            /// </summary>
            private static int OutputFormatBits
            {
                get { return GetQuarevelIntKey(BatchSection, KeyOutputFormat, 0); }
                set { SetQuarevelKey(BatchSection, KeyOutputFormat, value); }
            }

            /// <summary>
            /// Bit 4 is tested before bit 1, so the 16-bit variant wins. Example: OutputFormatBits
            /// 5 gives Tiff16, 1 gives Tiff, and 0 or 2 gives Jpeg.
            /// </summary>
            public static EImageFormatType SaveAs
            {
                get
                {
                    if ((OutputFormatBits & BitSaveLdr16Bits) > 0)
                        return EImageFormatType.Tiff16;
                    if ((OutputFormatBits & BitSaveLdrFormat) > 0)
                        return EImageFormatType.Tiff;
                    return EImageFormatType.Jpeg;
                }
                // Only Tiff and Tiff16 set bit 1, and Tiff16 bit 4 too. Any other format, not just
                // Jpeg, clears both and therefore reads back as Jpeg.
                set
                {
                    OutputFormatBits = SetVariableBit(SetVariableBit(OutputFormatBits, BitSaveLdrFormat, value == EImageFormatType.Tiff || value == EImageFormatType.Tiff16),
                                                      BitSaveLdr16Bits, value == EImageFormatType.Tiff16);
                }
            }

            public static int OutputFormat
            {
                get { return GetQuarevelIntKey(BatchSection, KeyOutputFormat, 0); }
                set { SetQuarevelKey(BatchSection, KeyOutputFormat, value); }
            }

            /// <summary>
            /// The Batch section's own quality value, independent of JpegQuality in SavingOptions
            /// and in SingleFile; 100 when unset.
            /// </summary>
            public static int JpegQuality
            {
                get { return GetQuarevelIntKey(BatchSection, KeyJpegQuality, 100); }
                set { SetQuarevelKey(BatchSection, KeyJpegQuality, value); }
            }

            /// <summary>
            /// Only bit 2 decides: set means Exr, clear means Hdr, whatever the LDR bits hold.
            /// </summary>
            public static EImageFormatType SaveHdrImageAs
            {
                get
                {
                    if ((OutputFormatBits & BitSaveHdrFormat) > 0)
                        return EImageFormatType.Exr;
                    return EImageFormatType.Hdr;
                }
                // Any format other than Exr clears bit 2, so it reads back as Hdr. The LDR bits in
                // the same value keep what they held.
                set { OutputFormatBits = SetVariableBit(OutputFormatBits, BitSaveHdrFormat, value == EImageFormatType.Exr); }
            }

            /// <summary>
            /// True only for code 2. Setting true stores 2, replacing a stored 1; setting false
            /// stores 0, which also clears DoAlign.
            /// </summary>
            public static bool DoUncrop
            {
                get { return AlignBits == 2; }
                set { AlignBits = value ? 2 : 0; }
            }

            /// <summary>
            /// Number of frames per bracketed set, 3 when unset.
            /// </summary>
            public static int FrameCount
            {
                get { return GetQuarevelIntKey(BatchSection, KeyFrameCount, 3); }
                set { SetQuarevelKey(BatchSection, KeyFrameCount, value); }
            }

            public static int ProcessSubfolders
            {
                get { return GetQuarevelIntKey(BatchSection, KeyProcessSubfolders, 0); }
                set { SetQuarevelKey(BatchSection, KeyProcessSubfolders, value); }
            }

            public static bool DoShowPreview
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyShowPreview, false); }
                set { SetQuarevelKey(BatchSection, KeyShowPreview, value ? 1 : 0); }
            }

            public static bool DoRemoveHdr
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyRemoveHdr, false); }
                set { SetQuarevelKey(BatchSection, KeyRemoveHdr, value ? 1 : 0); }
            }

            public static bool SeparateOutputFolders
            {
                get { return GetQuarevelBoolKey(BatchSection, KeySeparateOutputFolders, false); }
                set { SetQuarevelKey(BatchSection, KeySeparateOutputFolders, value ? 1 : 0); }
            }

            public static int AdvancedSelChoice
            {
                get { return GetQuarevelIntKey(BatchSection, KeyAdvancedSelChoice, 1); }
                set { SetQuarevelKey(BatchSection, KeyAdvancedSelChoice, value); }
            }

            public static int AutoBracketMin
            {
                get { return GetQuarevelIntKey(BatchSection, KeyAutoBracketMin, 3); }
                set { SetQuarevelKey(BatchSection, KeyAutoBracketMin, value); }
            }

            public static int AutoBracketMax
            {
                get { return GetQuarevelIntKey(BatchSection, KeyAutoBracketMax, 3); }
                set { SetQuarevelKey(BatchSection, KeyAutoBracketMax, value); }
            }

            public static bool AutoBracketAllowEven
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyAutoBracketAllowEven, false); }
                set { SetQuarevelKey(BatchSection, KeyAutoBracketAllowEven, value ? 1 : 0); }
            }

            /// <summary>
            /// Stored as an int in hundredths. Example: the default 200 reads as 2.0; writing 1.234
            /// stores (int)123.4 = 123, which reads back as 1.23.
            /// </summary>
            public static float AutoBracketMaxTimeDiff
            {
                get { return (float)GetQuarevelIntKey(BatchSection, KeyAutoBracketMaxTimeDiff, 2 * 100) / 100; }
                set { SetQuarevelKey(BatchSection, KeyAutoBracketMaxTimeDiff, (int)(value * 100)); }
            }

            public static int PartialSelFrameSize
            {
                get { return GetQuarevelIntKey(BatchSection, KeyPartialSelFrameSize, 5); }
                set { SetQuarevelKey(BatchSection, KeyPartialSelFrameSize, value); }
            }

            public static string PartialSelChoice
            {
                get { return (string)GetQuarevelKey(BatchSection, KeyPartialSelChoice, ""); }
                set { SetQuarevelKey(BatchSection, KeyPartialSelChoice, value); }
            }

            /// <summary>
            /// Goes through GetQuarevelEnumKey, so a stored number with no EBatchSetNamingType
            /// member reads as ConcatFileNames.
            /// </summary>
            public static EBatchSetNamingType SetNamingType
            {
                get
                {
                    return GetQuarevelEnumKey(BatchSection, KeySetNamingType, EBatchSetNamingType.ConcatFileNames);
                }
                set { SetQuarevelKey(BatchSection, KeySetNamingType, (int)value); }
            }

            /// <summary>
            /// Sets if the differentiating part of the darkest file's name will be appended to the output file name
            /// during a bracketed batch. V4.1.0
            /// </summary>
            public static bool ConcatenateDifferentiatingPart
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyConcatenateDifferentiatingPart, true); }
                set { SetQuarevelBoolKey(BatchSection, KeyConcatenateDifferentiatingPart, value); }
            }

            public static bool ResizeOutput
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyResizeOutput, false); }
                set { SetQuarevelBoolKey(BatchSection, KeyResizeOutput, value); }
            }

            public static bool ResizeOutputProportionally
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyResizeOutputProportionally, false); }
                set { SetQuarevelBoolKey(BatchSection, KeyResizeOutputProportionally, value); }
            }

            /// <summary>
            /// Target pixel sizes for resizing, each 1000 when unset; ResizeOutputProportionally is
            /// a separate flag, and nothing here ties the two numbers together.
            /// </summary>
            public static int ResizeOutputWidth
            {
                get { return GetQuarevelIntKey(BatchSection, KeyResizeOutputWidth, 1000); }
                set { SetQuarevelKey(BatchSection, KeyResizeOutputWidth, value); }
            }

            public static int ResizeOutputHeight
            {
                get { return GetQuarevelIntKey(BatchSection, KeyResizeOutputHeight, 1000); }
                set { SetQuarevelKey(BatchSection, KeyResizeOutputHeight, value); }
            }

            public static bool StartWithSetNumber
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyStartWithSetNumber, true); }
                set { SetQuarevelBoolKey(BatchSection, KeyStartWithSetNumber, value); }
            }

            public static bool UseShortenedVersion
            {
                get { return GetQuarevelBoolKey(BatchSection, KeyUseShortenedVersion, false); }
                set { SetQuarevelBoolKey(BatchSection, KeyUseShortenedVersion, value); }
            }
        }

        /// <summary>
        /// Encapsulated access to batch settings for single file conversion in the registry
        /// </summary>
        public class SingleFileConvSettings
        {
            /// <summary>
            /// Same value names as in BatchSettings, but everything in this class goes to the
            /// SingleFile section, so the two dialogs keep separate values.
            /// </summary>
            private const string KeyCheckedHdr = "HDR_TM";
            private const string KeyCheckedConvertRAW = "ConvertRAW";
            private const string KeyCheckedRemoveWatermark = "RemoveWatermark";
            private const string KeyToneMapOutputFormat = "ToneMapFormat";
            private const string KeyConvertRAWOutputFormat = "ConvertRAWFormat";
            private const string KeySourceDir = "LastSourceDir";
            private const string KeyDestDir = "LastDestDir";

            /// <summary>
            /// Masks within the SingleFile HDR_TM DWORD; here bit 1 is read and written, by
            /// DoGenerateHdr.
            /// </summary>
            private const int BitGenerateHdr = 1;
            private const int BitDetailsEnhancer = 2;
            private const int BitToneCompressor = 4;

            /// <summary>
            /// Masks within the ConvertRAW DWORD, read and written through RAWConversionBits.
            /// Example: a stored 5 means convert and tone map, without saving as.
            /// </summary>
            private const int BitConvertRAW = 1;
            private const int BitSaveRAWAs = 2;
            private const int BitToneMapRAW = 4;
          
            /// <summary>
            /// Each Do... setter reads this value, changes one bit and writes all bits back, so two
            /// setters called in turn keep each other's changes.
            /// </summary>
            private static int HdrBits
            {
                get { return GetQuarevelIntKey(SingleFileConvSection, KeyCheckedHdr, 0); }
                set { SetQuarevelKey(SingleFileConvSection, KeyCheckedHdr, value); }
            }

            private static int RAWConversionBits
            {
                get { return GetQuarevelIntKey(SingleFileConvSection, KeyCheckedConvertRAW, 0); }
                set { SetQuarevelKey(SingleFileConvSection, KeyCheckedConvertRAW, value); }
            }

            public static bool DoGenerateHdr
            {
                get { return (HdrBits & BitGenerateHdr) > 0; }
                set { HdrBits = SetVariableBit(HdrBits, BitGenerateHdr, value); }
            }

            public static bool DoDetailsEnhancer
            {
                get { return (HdrBits & BitDetailsEnhancer) > 0; }
                set { HdrBits = SetVariableBit(HdrBits, BitDetailsEnhancer, value); }
            }

            public static bool DoToneCompressor
            {
                get { return (HdrBits & BitToneCompressor) > 0; }
                set { HdrBits = SetVariableBit(HdrBits, BitToneCompressor, value); }
            }

            public static bool DoConvertRAW
            {
                get { return (RAWConversionBits & BitConvertRAW) > 0; }
                set { RAWConversionBits = SetVariableBit(RAWConversionBits, BitConvertRAW, value); }
            }

            public static bool DoSaveRAWAs
            {
                get { return (RAWConversionBits & BitSaveRAWAs) > 0; }
                set { RAWConversionBits = SetVariableBit(RAWConversionBits, BitSaveRAWAs, value); }
            }

            public static bool DoToneMapRAW
            {
                get { return (RAWConversionBits & BitToneMapRAW) > 0; }
                set { RAWConversionBits = SetVariableBit(RAWConversionBits, BitToneMapRAW, value); }
            }

            public static bool DoRemoveWatemark
            {
                get { return GetQuarevelBoolKey(SingleFileConvSection, KeyCheckedRemoveWatermark, false); }
                set { SetQuarevelBoolKey(SingleFileConvSection, KeyCheckedRemoveWatermark, value); }
            }

            /// <summary>
            /// Raw numbers for the output format choices; no mapping to a format type is done here,
            /// and 0 is returned when unset.
            /// </summary>
            public static int ToneMapOutputFormat
            {
                get { return GetQuarevelIntKey(SingleFileConvSection, KeyToneMapOutputFormat, 0); }
                set { SetQuarevelKey(SingleFileConvSection, KeyToneMapOutputFormat, value); }
            }

            public static int ConvertRAWOutputFormat
            {
                get { return GetQuarevelIntKey(SingleFileConvSection, KeyConvertRAWOutputFormat, 0); }
                set { SetQuarevelKey(SingleFileConvSection, KeyConvertRAWOutputFormat, value); }
            }

            /// <summary>
            /// Uses the outer class's JpegQuality value name under the SingleFile section, separate
            /// from the Batch and SavingOptions values.
            /// </summary>
            public static int JpegQuality
            {
                get { return GetQuarevelIntKey(SingleFileConvSection, KeyJpegQuality, 100); }
                set { SetQuarevelKey(SingleFileConvSection, KeyJpegQuality, value); }
            }

            /// <summary>
            /// Defaults to the Personal folder like the batch paths, but is read and written under
            /// SingleFile.
            /// </summary>
            public static string DestinationPath
            {
                get
                {
                    return (string)GetQuarevelKey(SingleFileConvSection, KeyDestDir,
                                                    Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                }
                set { SetQuarevelKey(SingleFileConvSection, KeyDestDir, value); }
            }

            public static string SourcePath
            {
                get
                {
                    return (string)GetQuarevelKey(SingleFileConvSection, KeySourceDir,
                                                    Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                }
                set { SetQuarevelKey(SingleFileConvSection, KeySourceDir, value); }
            }
        }

        /// <summary>
        /// Builds CompanyName\softwareName\version without the SOFTWARE root, reading softwareName
        /// at call time.
        /// </summary>
        private static string GetQuarevelSubKeyPath(string version)
        {
            return string.Join("\\",
                               new[] { CompanyName, softwareName, version });
        }
        /// <summary>
        /// Same path without a version segment, the parent of every version's key;
        /// GetRallaNoKeyDump starts from it.
        /// </summary>
        private static string GetRallaNoSubKeyPath()
        {
            return string.Join("\\",
                               new[] { CompanyName, softwareName });
        }
        private static string softwareName = "QuarevelPro";
        /// <summary>
        /// Static field initializers run in textual order, so softwareName must stay declared above
        /// this line. Otherwise it would still be null here and the path would be built without the
        /// software segment. The path is computed once: assigning SoftwareName later does not
        /// change QuarevelKey, though it does change GetFullQuarevelKeyForVersion,
        /// GetRallaNoSubKeyPath and AppDataDirectory.
        /// </summary>
        private static string quarevelKey = GetQuarevelSubKeyPath(BaseVersion);
        /// <summary>
        /// Assigning a relative path here (below SOFTWARE) moves every section read and written by
        /// this class, since FullQuarevelKey prefixes it on each access. The fallback to
        /// PreviousVersions still builds its paths from CompanyName and softwareName.
        /// </summary>
        public static string QuarevelKey { get { return quarevelKey; } set { quarevelKey = value; } }
        /// <summary>
        /// Prefixes SOFTWARE; GetQuarevelKey uses it for each entry of PreviousVersions, so those
        /// lookups follow SoftwareName rather than QuarevelKey.
        /// </summary>
        private static string GetFullQuarevelKeyForVersion(string version)
        {
            return string.Join("\\",
                               new[] { BaseKey, GetQuarevelSubKeyPath(version) });
        }

        /// <summary>
        /// Searched in this order by GetQuarevelKey, so newer versions belong first. When
        /// BaseVersion is raised, the version it replaces has to be added here, or values saved by
        /// that version are no longer found.
        /// </summary>
        public static readonly string[] PreviousVersions = new[] { "4.0" };
        /// <summary>
        /// Recomputed on every access from QuarevelKey. Assigning QuarevelKey therefore
        /// redirects every read, write and delete in this class, including RemoveLayoutSection, to
        /// another key.
        /// </summary>
        private static string FullQuarevelKey { get { return @"SOFTWARE\" + QuarevelKey; } }
        /// <summary>
        /// Root of the version 3 hierarchy, which has no version segment; GetPersistentQuarevelKey
        /// reads from it, and nothing in this class writes there.
        /// </summary>
        private static string quarevelKeyVersion3 = @"BravoMex\Quarevel";
        private static string FullQuarevelKeyVersion3 { get { return @"SOFTWARE\" + quarevelKeyVersion3; } }

        /// <summary>
        /// Cache for CurrentComputerInfo, created on first use.
        /// </summary>
        protected static ComputerInfo compInfo = null;

        /// <summary>
        /// GetRegistryAccessDump passes an instance to PropertyInfo.GetValue; every member is
        /// static, so the instance carries no state.
        /// </summary>
        public RegistryAccess()
        {
        }

        /// <summary>
        /// Must be set before MainApplicationPath or a path built on it, such as
        /// BuiltinSettingsPath or IccProfilesPath, is read; while it is null those getters throw.
        /// </summary>
        private static Assembly mainAssembly;
        public static Assembly MainAssembly
        {
            get { return mainAssembly; }
            set { mainAssembly = value; }
        }

        /// <summary>
        /// Optional sink for TraceDebugForm; while it is null, messages are dropped.
        /// </summary>
        public static WriteMessageHandler messageWriter = null;

        public static void TraceDebugForm(string mess)
        {
            if(mess!=null)
                if(messageWriter!=null)
                    messageWriter(mess);
        }

        /// <summary>
        /// Example: a Location of C:\App\Main.exe gives C:\App\ with its trailing separator, which
        /// IccProfilesPath relies on when it appends its folder name directly.
        /// </summary>
        public static string MainApplicationPath
        {
            get
            {
                string path = mainAssembly.Location;
                return path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            }
        }
        public static string SoftwareName
        {
            get { return softwareName; }
            set { softwareName = value; }
        }

        /// <summary>
        /// Creates ApplicationData\CompanyName\SoftwareName when missing on every read, so the
        /// returned folder exists; reading this property therefore has the side effect of creating
        /// folders.
        /// </summary>
        public static string AppDataDirectory
        {
            get
            {
                var roamingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RegistryAccess.CompanyName);
                var dir = Path.Combine(roamingDir, SoftwareName);
                var result = dir;
                if(!Directory.Exists(roamingDir))
                    Directory.CreateDirectory(roamingDir);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                return result;
            }
        }

        /// <summary>
        /// Windows versions before 6.0, or any non-NT platform, count as XP or lower.
        /// </summary>
        public static bool IsXpOrLower
        {
            get
            {
                return Environment.OSVersion.Platform != PlatformID.Win32NT ||
                       Environment.OSVersion.Version.Major < 6;
            }
        }

        /// <summary>
        /// Below 5.1: major under 5, exactly 5.0, or a non-NT platform. Example: 5.1 gives false,
        /// 5.0 gives true.
        /// </summary>
        public static bool IsLowerThanXP
        {
            get
            {
                return Environment.OSVersion.Platform != PlatformID.Win32NT ||
                       Environment.OSVersion.Version.Major < 5 ||
                       (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 0);
            }
        }

        /// <summary>
        /// Exactly version 6.0; unlike the checks above, the platform is not tested here or in
        /// IsVistaOrGreater.
        /// </summary>
        public static bool IsVista
        {
            get
            {
                return (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 0);
            }
        }
        public static bool IsVistaOrGreater
        {
            get
            {
                return (Environment.OSVersion.Version.Major >= 6);
            }
        }
        public static bool IsWindows98Like
        {
            get
            {
                return Environment.OSVersion.Platform != PlatformID.Win32NT ||
                       Environment.OSVersion.Version.Major < 5;
            }
        }
        /// <summary>
        /// 6.1 and later. Example: 6.0 gives false, 6.1 true, 10.0 true through the major check.
        /// The two checks below use minor 2 and 3 in the same shape.
        /// </summary>
        public static bool IsWindows7OrGreater
        {
            get
            {
                return (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1) ||
                       Environment.OSVersion.Version.Major > 6;
            }
        }
        public static bool IsWindows8OrGreater
        {
            get
            {
                return (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2) ||
                       Environment.OSVersion.Version.Major > 6;
            }
        }
        public static bool IsWindows8_1OrGreater
        {
            get
            {
                return (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 3) ||
                       Environment.OSVersion.Version.Major > 6;
            }
        }
        /// <summary>
        /// Looks at the Identifier text of the first processor in HKLM and reports true when it
        /// contains "64". A missing key makes OpenSubKey return null, and the resulting exception
        /// is caught, so any failure gives false. This describes the machine, while
        /// IsPlatform64Bits describes the running process.
        /// </summary>
        static public bool IsMachine64Bits
        {
            get {
                try
                {
                    string identifier =
                      Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0").GetValue("Identifier") as String;
                    if (identifier != null && identifier.IndexOf("64") >= 0) {
                        return true;
                    }
                }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one, so a 32-bit process on a
        /// 64-bit machine reads false.
        /// </summary>
        static public bool IsPlatform64Bits
        {
            get
            {
                return IntPtr.Size > 4;
            }
        }

        /// <summary>
        /// 32 or 64, from the pointer size of the running process.
        /// </summary>
        static public int RunningPlatformBits
        {
            get
            {
                return IntPtr.Size * 8;
            }
        }

        /// <summary>
        /// Created on the first read and reused afterwards; the memory and OS properties below all
        /// go through it.
        /// </summary>
        static public ComputerInfo CurrentComputerInfo
        {
            get
            {
                if (compInfo == null)
                    compInfo = new ComputerInfo();
                return compInfo;
            }
        }

        /// <summary>
        /// If ComputerInfo throws, 512 * 1024 * 1024 = 536870912 bytes is returned instead; the
        /// product fits in an int before it widens to ulong. The three memory properties below use
        /// the same fallback.
        /// </summary>
        static public ulong PhysicalMemoryAvailable
        {
            get
            {
                try
                {
                    return CurrentComputerInfo.AvailablePhysicalMemory;
                }
                catch (Exception)
                {
                    return 512 * 1024 * 1024;   // 512 Mb
                }
            }
        }

        static public ulong PhysicalMemoryTotal
        {
            get
            {
                try {
                    return CurrentComputerInfo.TotalPhysicalMemory;
                }
                catch (Exception) {
                    return 512 * 1024 * 1024;   // 512 Mb
                }
            }
        }

        public static ulong VirtualMemoryAvailable
        {
            get
            {
                try {
                    return CurrentComputerInfo.AvailableVirtualMemory;
                }
                catch (Exception) {
                    return 512 * 1024 * 1024;   // 512 Mb
                }
            }
        }

        public static ulong VirtualMemoryTotal
        {
            get
            {
                try {
                    return CurrentComputerInfo.TotalVirtualMemory;
                }
                catch (Exception) {
                    return 512 * 1024 * 1024;   // 512 Mb
                }
            }
        }

        /// <summary>
        /// Empty string when ComputerInfo cannot supply the name; the platform and version
        /// properties below do the same.
        /// </summary>
        public static string CurrentComputerOS {
            get
            {
                try
                {
                    return CurrentComputerInfo.OSFullName;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public static string CurrentComputerPlatform {
            get
            {
                try
                {
                    return CurrentComputerInfo.OSPlatform;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public static string CurrentComputerVersion {
            get
            {
                try
                {
                    return CurrentComputerInfo.OSVersion;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// ProgramW6432 names the 64-bit Program Files folder; when the MiscUtils check rejects it,
        /// the process's own ProgramFiles special folder is used, and an empty string only when
        /// both steps fail.
        /// </summary>
        public static string ProgramFilesPathFor64Bits
        {
            get
            {
                try
                {
                    var programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
                    if (MiscUtils.StringIsSet(programFiles))
                    {
                        return programFiles;
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                }
                catch (Exception)
                {
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Parsed from NUMBER_OF_PROCESSORS; a missing variable makes int.Parse throw on null and a
        /// non-number throws a format error, and both leave the value at 1.
        /// </summary>
        static public int NumberOfProcessors
        {
            get
            {
                int num = 1;
                try
                {
                    num = int.Parse(Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS"));
                }
                catch (Exception)
                {
                }
                return num;
            }
        }

        /// <summary>
        /// Gets and sets settings key for last settings used.
        /// </summary>
        public static string LastSettingsUsed
        {
            // The 'as string' cast turns a missing or non-string value into null instead of
            // throwing.
            get { return GetQuarevelKey(ToneMappingSection, KeyLastSettingsUsed, null) as string; }
            set { SetQuarevelKey(ToneMappingSection, KeyLastSettingsUsed, value); }
        }

        /// <summary>
        /// Gets and sets settings key for preset thumbnails heights
        /// </summary>
        public static int PresetThumbnailsHeight
        {
            get
            {
                return GetQuarevelIntKey(ToneMappingSection, KeyPresetThumbnailsHeight, 0);
            }
            set { SetQuarevelKey(ToneMappingSection, KeyPresetThumbnailsHeight, value); }
        }

        /// <summary>
        /// Gets and sets settings key for preset thumbnails widths
        /// </summary>
        public static int PresetThumbnailsWidth
        {
            get
            {
                return GetQuarevelIntKey(ToneMappingSection, KeyPresetThumbnailsWidth, 0);
            }
            set { SetQuarevelKey(ToneMappingSection, KeyPresetThumbnailsWidth, value); }
        }
        
        /// <summary>
        /// A stored count is lowered to the machine count only when it exceeds it and is also above
        /// 4. Example on a 2-processor machine: stored 4 stays 4, stored 8 becomes 2. With nothing
        /// stored, the machine count is returned.
        /// </summary>
        public static int NumberOfProcessorsAvailableToUse
        {
            get
            {
                var numProcs = GetQuarevelIntKey(GeneralSection, KeyNumberOfProcessors, NumberOfProcessors);
                if ((numProcs > NumberOfProcessors) && (numProcs > 4))
                {
                    numProcs = NumberOfProcessors;
                }
                return numProcs;
            }
            set { SetQuarevelKey(GeneralSection, KeyNumberOfProcessors, value); }
        }

        /// <summary>
        /// With nothing stored the default is BitShowNewFeaturesVersion51Disclosed alone, so a
        /// fresh profile reads the 5.1 section as disclosed and the 5.0 one as not.
        /// </summary>
        public static int ShowNewFeaturesDisclosureBits
        {
            get
            {
                return GetQuarevelIntKey(GeneralSection, KeyShowNewFeaturesDisclosure, BitShowNewFeaturesVersion51Disclosed);
            }
            set { SetQuarevelKey(GeneralSection, KeyShowNewFeaturesDisclosure, value); }
        }
        /// <summary>
        /// Each setter reads the whole value, changes one bit through SetVariableBit and writes the
        /// result, leaving the other bit as it was.
        /// </summary>
        public static bool ShowNewFeaturesVersion51Disclosed
        {
            get
            { return (ShowNewFeaturesDisclosureBits & BitShowNewFeaturesVersion51Disclosed) > 0; }
            set
            { ShowNewFeaturesDisclosureBits = SetVariableBit(ShowNewFeaturesDisclosureBits, BitShowNewFeaturesVersion51Disclosed, value); }
        }
        public static bool ShowNewFeaturesVersion50Disclosed
        {
            get
            { return (ShowNewFeaturesDisclosureBits & BitShowNewFeaturesVersion50Disclosed) > 0; }
            set
            { ShowNewFeaturesDisclosureBits = SetVariableBit(ShowNewFeaturesDisclosureBits, BitShowNewFeaturesVersion50Disclosed, value); }
        }

        /// <summary>
        /// Same rule as NumberOfProcessorsAvailableToUse, then capped at 32. Example: a stored 64
        /// on a 64-processor machine is not lowered by the first rule but becomes 32 here. There is
        /// no setter; the number is written through NumberOfProcessorsAvailableToUse.
        /// </summary>
        public static int NumberOfProcessorsToUse
        {
            get
            {
                var numProcs = GetQuarevelIntKey(GeneralSection, KeyNumberOfProcessors, NumberOfProcessors);
                if ((numProcs > NumberOfProcessors) && (numProcs > 4))
                {
                    numProcs = NumberOfProcessors;
                }
                if (numProcs > 32)
                    numProcs = 32;
                return numProcs;
            }
        }

        /// <summary>
        /// The tab that is shown when the user opens the preset pane
        /// </summary>
        public static int SelectedPresetTab
        {
            get
            {
                return GetQuarevelIntKey(ToneMappingSection, KeySelectedPresetTab, 0);
            }
            set { SetQuarevelKey(ToneMappingSection, KeySelectedPresetTab, value); }
        }
        /// <summary>
        /// The category that is shown when the user opens the builtin preset tab in the settings pane 
        /// </summary>
        public static string SelectedBuiltinPresetCategory
        {
            get
            {
                // "All" when nothing is stored; a stored value that is not a string comes back as
                // null because of the 'as' cast.
                return GetQuarevelKey(ToneMappingSection, KeySelectedBuiltinPresetsCategory, "All") as string;
            }
            set { SetQuarevelKey(ToneMappingSection, KeySelectedBuiltinPresetsCategory, value); }
        }
        /// <summary>
        /// The category that is shown when the user opens the my/favorite preset tab in the settings pane 
        /// </summary>
        public static string SelectedMyPresetCategory
        {
            get
            {
                return GetQuarevelKey(ToneMappingSection, KeySelectedMyPresetsCategory, "All") as string;
            }
            set { SetQuarevelKey(ToneMappingSection, KeySelectedMyPresetsCategory, value); }
        }

        /// <summary>
        /// Lists the machine-wide uninstall entries under HKLM, making one ApplicationItem per
        /// subkey from its InstallLocation and DisplayName; either can be null when the value is
        /// absent or not a string.
        /// </summary>
        public static ApplicationItem[] GetInstalledApplications()
        {
            var tableList = new ArrayList();
            var appsList = new ArrayList();

            const string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(uninstallKey))
            {
                foreach (string skName in rk.GetSubKeyNames())
                {
                    using (RegistryKey rkApp = rk.OpenSubKey(skName))
                    {
                        var appInfo = new ApplicationItem(rkApp.GetValue("InstallLocation") as string, rkApp.GetValue("DisplayName") as string);
                        var table = new Hashtable();
                        foreach (string valueName in rkApp.GetValueNames())
                        {
                            table.Add(valueName, rkApp.GetValue(valueName));
                        }
                        tableList.Add(table);
                        appsList.Add(appInfo);
                    }
                }
            }
            // ToArray with the element type gives a typed ApplicationItem[] from the untyped
            // ArrayList, in subkey enumeration order.
            return (ApplicationItem[]) appsList.ToArray(typeof (ApplicationItem));

        }

        /// <summary>
        /// Gets and sets temporary files
        /// </summary>
        public static string[] TemporaryFiles
        {
            // The list lives in one string value under General. Example: "a.tmp|b.tmp" reads as
            // two names; an empty string and a missing value both read as null, never as an empty
            // array.
            get
            {
                var tmpFilesAsString = GetQuarevelKey(GeneralSection, KeyTemporaryFiles, null) as string;
                if (tmpFilesAsString != null)
                {
                    if (string.IsNullOrEmpty(tmpFilesAsString))
                        return null;
                    return tmpFilesAsString.Split(TemporaryFilesSeparator.ToCharArray());
                }
                return null;
            }
            set
            {
                // A null or empty list deletes the value instead of storing an empty string; the
                // getter treats both cases alike.
                if (value == null || value.Length == 0)
                {
                    RemoveQuarevelKey(GeneralSection, KeyTemporaryFiles);
                    return;
                }
                // Example: { "a.tmp", "b.tmp" } is stored as "a.tmp|b.tmp".
                SetQuarevelKey(GeneralSection, KeyTemporaryFiles, string.Join(TemporaryFilesSeparator, value));
            }
        }

        /// <summary>
        /// Reads the whole list, appends the name and writes the list back; there is no duplicate
        /// check, so adding the same name twice stores it twice. Any exception is traced and turned
        /// into false.
        /// </summary>
        public static bool AddTemporaryFile(string fileName)
        {
            try
            {
                var currentTmpFiles = TemporaryFiles;
                if (currentTmpFiles == null  || currentTmpFiles.Length == 0)
                    TemporaryFiles = new[] { fileName };
                else
                {
                    var fileList = new List<string>(currentTmpFiles) { fileName };
                    TemporaryFiles = fileList.ToArray();
                }
            }
            catch (Exception exception)
            {
                MiscUtils.TraceMsg("Got exception while Adding temporary file '{0}' to registry:\n{1}\n", fileName, exception);
                return false;
            }
            return true;
        }
        
        public static bool AddTemporaryFiles(string[] fileNames)
        {
            if (fileNames == null || fileNames.Length == 0)
                return false;

            var value = true;
            // With &&, once one add returns false the remaining names are not attempted, and the
            // result stays false.
            foreach (var fileName in fileNames)
                value = value && AddTemporaryFile(fileName);
            return value;
        }

        /// <summary>
        /// Every occurrence is removed: the loop walks the original array while List.Remove drops
        /// the first match each time. Example: { "a", "b", "a" } without "a" becomes { "b" }.
        /// Returns true only if the name was found; exceptions are traced and give false.
        /// </summary>
        public static bool RemoveTemporaryFile(string fileName)
        {
            var removed = false;
            try
            {
                var currentTmpFiles = TemporaryFiles;
                if (currentTmpFiles == null || currentTmpFiles.Length == 0)
                    TemporaryFiles = null;
                else
                {
                    var fileList = new List<string>(currentTmpFiles);
                    foreach (var f in currentTmpFiles)
                    {
                        if (f == fileName)
                        {
                            fileList.Remove(f);
                            MiscUtils.TraceMsg("Removed fileName {0} from registry temporary files key.", fileName);
                            removed = true;
                        }
                    }
                    // Writing an empty array goes through the TemporaryFiles setter, which deletes
                    // the value once the last name is gone.
                    TemporaryFiles = fileList.ToArray();
                }
            }
            catch (Exception exception)
            {
                MiscUtils.TraceMsg("Got exception while trying to remove temporary file '{0}' from registry:\n{1}\n", fileName, exception);
            }
            return removed;
        }

        /// <summary>
        /// Same short-circuit as AddTemporaryFiles: a name that is not in the list returns false,
        /// and the names after it are not removed.
        /// </summary>
        public static bool RemoveTemporaryFiles(string[] fileNames)
        {
            if (fileNames == null || fileNames.Length == 0)
                return false;

            var value = true;
            foreach (var fileName in fileNames)
                value = value && RemoveTemporaryFile(fileName);
            return value;
        }

        /// <summary>
        /// Gets and sets temporary directory
        /// </summary>
        public static string TemporaryDirectory
        {
            // A stored folder is used only if it exists and HasWritePermission accepts it;
            // otherwise the system temp path is returned, without changing the stored value.
            get
            {
                var tmpDir = GetQuarevelKey(GeneralSection, KeyTemporaryDirectory, Path.GetTempPath()) as string;
                if (!Directory.Exists(tmpDir) || !HasWritePermission(tmpDir))
                    tmpDir = Path.GetTempPath();
                return tmpDir;
            }
            set { SetQuarevelKey(GeneralSection, KeyTemporaryDirectory, value); }
        }

        public static string CustomTemporaryDirectory
        {
            // Returns the stored text as is, with no existence or permission check, and the system
            // temp path when nothing is stored.
            get
            {
                var dir = GetQuarevelKey(GeneralSection, KeyCustomTemporaryDirectory);
                if (dir == null)
                    return Path.GetTempPath();
                else
                    return (string)dir;
            }
            set { SetQuarevelKey(GeneralSection, KeyCustomTemporaryDirectory, value); }
        }

        /// <summary>
        /// A random name under TemporaryDirectory; the file is not created and not added to
        /// TemporaryFiles.
        /// </summary>
        public static string GetTemporaryFileName()
        {
            return Path.Combine(TemporaryDirectory, Path.GetRandomFileName());
        }

        /// <summary>
        /// Gets and sets last used folder for saving outputs. Set to TRUE
        /// if last open folder is used for saving outputs
        /// </summary>
        public static bool UseLastOpenDirForSave
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyUseOpenDirForSave, true); }
            set { SetQuarevelBoolKey(GeneralSection, KeyUseOpenDirForSave, value); }
        }

        public static bool UseMemoryManager
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyUseMemoryManager, false); }
            set { SetQuarevelBoolKey(GeneralSection, KeyUseMemoryManager, value); }
        }

        public static bool UsePreviousSettings
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyUsePreviousSettings, true); }
            set { SetQuarevelBoolKey(GeneralSection, KeyUsePreviousSettings, value); }
        }

        public static bool UseLargeThumbnails
        {
            get { return GetQuarevelBoolKey(ToneMappingSection, KeyUseLargeThumbnails, false); }
            set { SetQuarevelBoolKey(ToneMappingSection, KeyUseLargeThumbnails, value); }
        }
        public static bool UseTwoColumnsThumbnails
        {
            get { return GetQuarevelBoolKey(ToneMappingSection, KeyUseTwoColumnsThumbnails, false); }
            set { SetQuarevelBoolKey(ToneMappingSection, KeyUseTwoColumnsThumbnails, value); }
        }

        /// <summary>
        /// Gets and sets the last open directory
        /// </summary>
        public static string LastOpenDirectory
        {
            get { return (string)GetQuarevelKey(GeneralSection, KeyLastOpenDir, Environment.GetFolderPath(Environment.SpecialFolder.Personal)); }
            set { SetQuarevelKey(GeneralSection, KeyLastOpenDir, value); }
        }

        /// <summary>
        /// Gets the last used directory for saving if option set to make
        /// last open directory as last used directory for saving. Otherwise
        /// returns last used directory for saving.
        /// </summary>
        public static string LastUsedDirectory
        {
            // While UseLastOpenDirForSave is true, the stored LastUsedDir is ignored and
            // LastOpenDirectory is returned; the setter still writes LastUsedDir, which only shows
            // once that option is turned off.
            get
            {
                if (UseLastOpenDirForSave)
                    return LastOpenDirectory;
                return (string)GetQuarevelKey(GeneralSection, KeyLastUsedDir, Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            }
            set { SetQuarevelKey(GeneralSection, KeyLastUsedDir, value); }
        }

        /// <summary>
        /// Gets and sets the last open directory
        /// </summary>
        public static string LastOpenDirectoryForPresets
        {
            get { return (string)GetQuarevelKey(GeneralSection, KeyLastOpenDirForXmp, Environment.GetFolderPath(Environment.SpecialFolder.Personal)); }
            set { SetQuarevelKey(GeneralSection, KeyLastOpenDirForXmp, value); }
        }

        public static bool SaveSettingsWithImage
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeySaveSettingsWithImage, false); }
            set { SetQuarevelBoolKey(GeneralSection, KeySaveSettingsWithImage, value); }
        }


        /// <summary>
        /// see EBracketDefaultNamingType.
        /// Default given by registry access
        /// </summary>
        public static EBracketDefaultNamingType BracketDefaultNameType
        {
            // Through GetQuarevelEnumKey, so an unknown stored number reads as ConcatFilenames.
            get { return GetQuarevelEnumKey(GeneralSection, KeyBracketedPhotoNamingType, EBracketDefaultNamingType.ConcatFilenames); }
            set { SetQuarevelKey(GeneralSection, KeyBracketedPhotoNamingType, (int)value); }
        }

        public static bool PhotoNamingAppendSuffix
        {
            get
            {
                return GetQuarevelBoolKey(GeneralSection, KeyPhotoNamingAppendSuffix, true);
            }
            set { SetQuarevelBoolKey(GeneralSection, KeyPhotoNamingAppendSuffix, value); }
        }

        public static EDefaultNameSuffixType PhotoNamingSuffixType
        {
            get
            {
                // Undefined is itself a declared member, so it passes the IsDefined check in
                // GetQuarevelEnumKey and is mapped to PresetOrProcess here.
                var nameSuffixType = GetQuarevelEnumKey(GeneralSection, KeyPhotoNamingSuffixType, EDefaultNameSuffixType.PresetOrProcess);
                if (nameSuffixType == EDefaultNameSuffixType.Undefined)
                    nameSuffixType = EDefaultNameSuffixType.PresetOrProcess;
                return nameSuffixType;
            }
            set { SetQuarevelKey(GeneralSection, KeyPhotoNamingSuffixType, (int)value); }
        }

        public static string PhotoNamingCustomSuffix
        {
            get { return (string)GetQuarevelKey(GeneralSection, KeyPhotoNamingCustomSuffix, string.Empty); }
            set { SetQuarevelKey(GeneralSection, KeyPhotoNamingCustomSuffix, value); }
        }

        /// <summary>
        /// Gets or sets the keyword to use when export to bridge.
        /// </summary>
        public static string TagKeyword
        {
            get { return (string)GetQuarevelKey(GeneralSection, KeyTagKeyword, string.Empty); }
            set { SetQuarevelKey(GeneralSection, KeyTagKeyword, value); }
        }

        public static bool SlidersAreRealtime
        {
            // A stored true still reads false in a 32-bit process, while the stored value stays as
            // written.
            get { return GetQuarevelBoolKey(GeneralSection, KeyRealtimeSliders, false) && IsPlatform64Bits; }
            set { SetQuarevelBoolKey(GeneralSection, KeyRealtimeSliders, value); }
        }

        public static bool ToneMap360
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyToneMap360, false); }
            set { SetQuarevelBoolKey(GeneralSection, KeyToneMap360, value); }
        }

        /// <summary>
        /// Defaults come from QuarevelConstants; these four values and WindowState sit in the
        /// General section, not in the Layout subkeys used for sticky forms.
        /// </summary>
        public static int MainTop
        {
            get { return GetQuarevelIntKey(GeneralSection, KeyMainTop, QuarevelConstants.DefaultMainTop); }
            set { SetQuarevelKey(GeneralSection, KeyMainTop, value); }
        }

        public static int MainLeft
        {
            get { return GetQuarevelIntKey(GeneralSection, KeyMainLeft, QuarevelConstants.DefaultMainLeft); }
            set { SetQuarevelKey(GeneralSection, KeyMainLeft, value); }
        }

        public static int MainWidth
        {
            get { return GetQuarevelIntKey(GeneralSection, KeyMainWidth, QuarevelConstants.DefaultMainWidth); }
            set { SetQuarevelKey(GeneralSection, KeyMainWidth, value); }
        }

        public static int MainHeight
        {
            get { return GetQuarevelIntKey(GeneralSection, KeyMainHeight, QuarevelConstants.DefaultMainHeight); }
            set { SetQuarevelKey(GeneralSection, KeyMainHeight, value); }
        }

        public static int MainWindowState
        {
            get { return GetQuarevelIntKey(GeneralSection, KeyMainWindowState, 10); }
            set { SetQuarevelKey(GeneralSection, KeyMainWindowState, value); }
        }

        public static int DefaultWhiteBalance
        {
            // Shares the DefaultWhiteBalance value with DefaultWhiteBalanceEnum; this one returns
            // the raw stored number.
            get { return (int)(GetQuarevelKey(GeneralSection, KeyWhiteBalance, (int)EWhiteBalance.AsShot)); }
            set { SetQuarevelKey(GeneralSection, KeyWhiteBalance, value); }
        }
        public static EWhiteBalance DefaultWhiteBalanceEnum
        {
            get {
                var wb = EWhiteBalance.Custom;
                try
                {
                    // The int is cast without validation, so an unknown number is returned as an
                    // unnamed EWhiteBalance. Custom remains only if an exception escapes the read.
                    wb = (EWhiteBalance) GetQuarevelIntKey(GeneralSection, KeyWhiteBalance, (int) EWhiteBalance.AsShot);
                }
                catch (SystemException)
                { }
                return wb;
            }
            set { SetQuarevelKey(GeneralSection, KeyWhiteBalance, (int)value); }
        }

        public static EWhiteBalance HdrGenerationWhiteBalanceEnum
        {
            get
            {
                var wb = EWhiteBalance.Custom;
                try
                {
                    // Same value name as DefaultWhiteBalanceEnum but under GenerateHDR, so HDR
                    // generation keeps its own white balance.
                    wb = (EWhiteBalance) GetQuarevelIntKey(GenerateHDRSection, KeyWhiteBalance, (int) EWhiteBalance.AsShot);
                }
                catch (SystemException)
                {
                }
                return wb;
            }
            set { SetQuarevelKey(GenerateHDRSection, KeyWhiteBalance, (int)value); }
        }
        
        public static bool AllowRAWFusion
        {
            get { return GetQuarevelBoolKey(BlendingSection, KeyAllowRAWFusion, false); }
            set { SetQuarevelBoolKey(BlendingSection, KeyAllowRAWFusion, value); }
        }

        public static bool ShowPostProcessAdjustments
        {
            get { return GetQuarevelBoolKey(ToneMappingSection, KeyShowPostProcessAdjustments, true); }
            set { SetQuarevelBoolKey(ToneMappingSection, KeyShowPostProcessAdjustments, value); }
        }


        /// <summary>
        /// 6500 when unset; the GenerateHDR section has its own copy below.
        /// </summary>
        public static int DefaultWhiteBalanceCustomTemperature
        {
            get { return GetQuarevelIntKey(GeneralSection, KeyWhiteBalanceCustomTemperature, 6500); }
            set { SetQuarevelKey(GeneralSection, KeyWhiteBalanceCustomTemperature, value); }
        }

        public static int HdrGenerationWhiteBalanceCustomTemperature
        {
            get { return GetQuarevelIntKey(GenerateHDRSection, KeyWhiteBalanceCustomTemperature, 6500); }
            set { SetQuarevelKey(GenerateHDRSection, KeyWhiteBalanceCustomTemperature, value); }
        }

        public static EColorProfile DefaultColorProfile
        {
            get
            {
                var profile = EColorProfile.AdobeRgb;

                try
                {
                    profile = (EColorProfile) GetQuarevelIntKey(GeneralSection, KeyColorProfile, (int) profile);
                }
                catch (SystemException)
                {
                    
                }

                return profile;
            }
            set { SetQuarevelKey(GeneralSection, KeyColorProfile, (int)value); }    
        }

        public static EColorProfile HdrGenerationDefaultColorProfile
        {
            get
            {
                var profile = EColorProfile.AdobeRgb;
                try
                {
                    profile = (EColorProfile) GetQuarevelIntKey(GenerateHDRSection, KeyColorProfile, (int) profile);
                }
                catch (SystemException)
                {
                }

                return profile;
            }
            set { SetQuarevelKey(GenerateHDRSection, KeyColorProfile, (int)value); }
        }

        public static bool HasToneMappingPortraitPreviewSizeType
        {
            get { return true; }
        }

        /// <summary>
        /// Gets and sets preview zoom level of tone mapping. Returns 0 if 
        /// previously not set.
        /// </summary>
        public static int ToneMappingPreviewZoomLevel
        {
            get { return GetQuarevelIntKey(ToneMappingSection, KeyPreviewZoomLevel, 0); }
            set { SetQuarevelKey(ToneMappingSection, KeyPreviewZoomLevel, value); }
        }


        /// <summary>
        /// Gets and sets zoom percent value of tone mapping. Returns the landscape
        /// zoom percent if previously not set.
        /// </summary>
        public static int ToneMappingPortraitPreviewZoomPercent
        {
            get {
                // The portrait zoom is stored under General with -1 as the unset marker; in that
                // case the landscape percent is returned, so both orientations share one zoom
                // until a portrait value is saved. Example: nothing stored and landscape 150 gives
                // 150.
                var zoomPercent = (int) GetQuarevelKey(GeneralSection, KeyPortraitPreviewZoomPercent, -1);
                if (zoomPercent == -1)
                    return ToneMappingLandscapePreviewZoomPercent;
                return zoomPercent;
                }
            set { SetQuarevelKey(GeneralSection, KeyPortraitPreviewZoomPercent, value); }
        }

        public static bool HasToneMappingLandscapePreviewSizeType
        {
            // Tests only for presence: any stored number other than -1 gives true, even one with
            // no EToneMappingPreviewSizeType member.
            get { return GetQuarevelIntKey(ToneMappingSection, KeyLandscapePreviewSize, -1) != -1; }
        }

        public static EToneMappingPreviewSizeType ToneMappingLandscapePreviewSizeType
        {
            get
            {
                // An unknown stored number reads as Small, the same as no value.
                return GetQuarevelEnumKey(ToneMappingSection, KeyLandscapePreviewSize, EToneMappingPreviewSizeType.Small);
            }
            set { SetQuarevelKey(ToneMappingSection, KeyLandscapePreviewSize, (int)value); }
        }

        /// <summary>
        /// Gets and sets the show tone mapping settings help key. Default set to YES.
        /// </summary>
        public static bool ShowSettingsHelp
        {
            get { return GetQuarevelBoolKey(ToneMappingSection, KeyShowHelp, true); }
            set { SetQuarevelBoolKey(ToneMappingSection, KeyShowHelp, value); }
        }


        /// <summary>
        /// Gets and sets zoom percent value of tone mapping. Return 100 if 
        /// previously not set.
        /// </summary>
        public static int ToneMappingLandscapePreviewZoomPercent
        {
            // Stored under General, not ToneMapping, and 100 when unset.
            get { return (int) GetQuarevelKey(GeneralSection, KeyLandscapePreviewZoomPercent, 100); }
            set { SetQuarevelKey(GeneralSection, KeyLandscapePreviewZoomPercent, value); }
        }

        public static int LargeFileTriggerMP
        {
            get 
            {
                var mp64 = 150;
                var mp32 = 30;
                // The default depends on the process: 150 for a 64-bit process and 30 for a 32-bit
                // one, so the same machine can use either threshold. A stored value overrides
                // both.
                var defValue = IsPlatform64Bits?mp64:mp32;
                return (int) GetQuarevelKey(GeneralSection, KeyLargeFileMP, defValue); }
            set { SetQuarevelKey(GeneralSection, KeyLargeFileMP, value); }
        }

        public static int FilterIndex8bitFormat
        {
            get
            {
                var defVal = 1;
                var index = GetQuarevelIntKey(GeneralSection, KeyFilterIndex8bitFormat, defVal);
                // Out-of-range values fall back to the default. Allowed ranges are 1 to 2 here, 1
                // to 3 for 16-bit with default 3, and 1 to 4 for 32-bit. Example: a stored 5 for
                // 16-bit reads as 3.
                if (index < 1 || index > 2)
                    index = defVal;
                return index;
            }
            set { SetQuarevelKey(GeneralSection, KeyFilterIndex8bitFormat, value); }
        }

        public static int FilterIndex16bitFormat
        {
            get
            {
                var defVal = 3;
                var index = GetQuarevelIntKey(GeneralSection, KeyFilterIndex16bitFormat, defVal);
                if (index < 1 || index > 3)
                    index = defVal;
                return index;
            }
            set { SetQuarevelKey(GeneralSection, KeyFilterIndex16bitFormat, value); }
        }

        public static int FilterIndex32bitFormat
        {
            get
            {
                var defVal = 1;
                var index = GetQuarevelIntKey(GeneralSection, KeyFilterIndex32bitFormat, defVal);
                if (index < 1 || index > 4)
                    index = defVal;
                return index;
            }
            set { SetQuarevelKey(GeneralSection, KeyFilterIndex32bitFormat, value); }
        }

        public static int JpegQuality
        {
            // SavingOptions quality, separate from the Batch and SingleFile values of the same
            // name.
            get { return GetQuarevelIntKey(SavingOptionsSection, KeyJpegQuality, 100); }
            set { SetQuarevelKey(SavingOptionsSection, KeyJpegQuality, value); }
        }

        public static bool UseCustomSkin
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyUseCustomSkin, true); }
            set { SetQuarevelBoolKey(GeneralSection, KeyUseCustomSkin, value); }
        }

        public static string XmpSettingsPath
        {
            get
            {
                // The stored folder is used only if it exists and passes HasWritePermission;
                // otherwise the Presets folder under AppDataDirectory is returned and created if
                // needed. The stored value is not overwritten.
                var path = GetQuarevelKey(GeneralSection, KeyXmpSettingsPath);
                if (path == null || !Directory.Exists((string) path) || !HasWritePermission((string) path))
                {
                    var myPath = Path.Combine(AppDataDirectory, SettingsFolderName);
                    if (!Directory.Exists(myPath))
                        Directory.CreateDirectory(myPath);
                    return myPath;
                }
                return (string)path;
            }
            set { SetQuarevelKey(GeneralSection, KeyXmpSettingsPath, value); }
        }

        /// <summary>
        /// The rule is taken from the directory's ACL, including inherited entries, and only entries
        /// for the current user or one of the user's groups count. An entry must grant
        /// every right in the mask; for example, Modify qualifies and WriteData alone does not. A
        /// deny entry is counted only when it too covers the whole mask. Any exception, such as a
        /// missing directory or unreadable security, gives false.
        /// </summary>
        private static bool HasWritePermission(string path)
        {
            MiscUtils.TraceMsg("In HasWritePermission('{0}')\n", path);
            const FileSystemRights rightsMask = FileSystemRights.WriteData |
                                                FileSystemRights.AppendData |
                                                FileSystemRights.WriteAttributes |
                                                FileSystemRights.WriteExtendedAttributes |
                                                FileSystemRights.WriteData |
                                                FileSystemRights.Write;
            bool thereIsAllowRule = false, thereIsDenyRule = false;
            DirectorySecurity ds;
            AuthorizationRuleCollection rules;
            try
            {
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                ds = Directory.GetAccessControl(path);
                if (ds == null)
                    return false;
                // SecurityIdentifier is requested so each rule's identity can be compared directly
                // with the current user's SID and group SIDs.
                rules = ds.GetAccessRules(true, true, typeof(SecurityIdentifier));
                if (rules == null)
                    return false;
                foreach (FileSystemAccessRule rule in rules)
                {
                    if ((rightsMask & rule.FileSystemRights) == rightsMask &&
                        (user.User.Equals(rule.IdentityReference) || user.Groups.Contains(rule.IdentityReference)))
                    {
                        if (rule.AccessControlType == AccessControlType.Allow)
                        {
                            thereIsAllowRule = true;
                        } else if (rule.AccessControlType == AccessControlType.Deny)
                        {
                            thereIsDenyRule = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                MiscUtils.TraceMsg("Exception in HasWritePermission()\n");
                return false;
            }
            // One matching deny outweighs any number of allows. With no single allow that covers
            // the whole mask the result is false, even if several rules together would grant every
            // right.
            return thereIsAllowRule && !thereIsDenyRule;
        }

        public static string CustomPresetsPath
        {
            get
            {
                // A stored path is returned without checking that it exists or is writable; only a
                // missing value falls back to the Presets folder, which is created.
                var path = GetQuarevelKey(GeneralSection, KeyCustomPresetsPath);
                if (path == null)
                {
                    var myPath = Path.Combine(AppDataDirectory, SettingsFolderName);
                    if (!Directory.Exists(myPath))
                        Directory.CreateDirectory(myPath);
                    return myPath;
                }
                return (string)path;
            }
            set { SetQuarevelKey(GeneralSection, KeyCustomPresetsPath, value); }
        }

        public static bool UseCustomPresetsPath
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyUseCustomPresetsPath, false); }
            set { SetQuarevelBoolKey(GeneralSection, KeyUseCustomPresetsPath, value); }
        }

        public static bool UseCustomTemporaryPath
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyUseCustomTemporaryPath, false); }
            set { SetQuarevelBoolKey(GeneralSection, KeyUseCustomTemporaryPath, value); }
        }
        /// <summary>
        /// The trailing backslashes make Path.Combine produce folder paths that end in a separator.
        /// </summary>
        public const string SettingsFolderName = @"Presets\";
        private const string StickySettingsFolderName = @"Sticky\";
        private const string SettingsSystemFolderName = @".\";
        private const string SettingsBuiltinSubFolderName = @"BuiltinPresets\";

        public static string BuiltinSettingsPath
        {
            get
            {
                // Created below the application folder on first read; creation throws where that
                // folder cannot be written.
                var path = Path.Combine(MainApplicationPath, SettingsBuiltinSubFolderName);

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                return path;
            }

       }

        public static string IccProfilesPath
        {
            get
            {
                // Not created or checked; relies on MainApplicationPath ending in a separator.
                return string.Format("{0}ICCProfiles\\", MainApplicationPath);
            }

        }

        public static string XmpSettingsStickyPath
        {
            get
            {
                // Same shape as CustomPresetsPath, with the Sticky folder under AppDataDirectory
                // as the fallback.
                var path = GetQuarevelKey(GeneralSection, KeyXmpSystemSettingsPath);
                if (path == null)
                {
                    var myPath = Path.Combine(AppDataDirectory, StickySettingsFolderName);
                    if (!Directory.Exists(myPath))
                        Directory.CreateDirectory(myPath);
                    return myPath;
                }
                return (string)path;
            }
            set { SetQuarevelKey(GeneralSection, KeyXmpSystemSettingsPath, value); }
        }

        private const string SettingsSuffixDefault = @"Default";
        private const string SettingsSuffixSticky = @"Sticky";
        public static string XmpSettingsSuffixDefault
        {
            get { return SettingsSuffixDefault; }
        }
        public static string XmpSettingsSuffixSticky
        {
            get { return SettingsSuffixSticky; }
        }

        /// <summary>
        /// Flag the display of the HDR viewers help message.
        /// </summary>
        public static bool ShowHdrViewerHelp
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyShowHdrViewerHelp, true); }
            set { SetQuarevelBoolKey(GeneralSection, KeyShowHdrViewerHelp, value); }
        }
       
        /// <summary>
        /// Flag the display of the HDR viewer when a HDR image is generated.
        /// </summary>
        public static bool ShowHdrViewerOnGenerateHdr
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyShowHdrViewerAfterGenerate, true); }
            set { SetQuarevelBoolKey(GeneralSection, KeyShowHdrViewerAfterGenerate, value); }
        }
        
        /// <summary>
        /// Flag the display of the HDR viewer when a HDR image is opened.
        /// </summary>
        public static bool ShowHdrViewerOnOpenHdr
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyShowHdrViewerAfterOpen, true); }
            set { SetQuarevelBoolKey(GeneralSection, KeyShowHdrViewerAfterOpen, value); }
        }

        /// <summary>
        /// Flag the display of the main window's tools panel
        /// </summary>
        public static bool ShowMainTools
        {
            get { return GetQuarevelBoolKey(QuickStartSection, KeyShowMainTools, true); }
            set { SetQuarevelBoolKey(QuickStartSection, KeyShowMainTools, value); }
        }

        public static bool DragShowDialog
        {
            // Derived only from BypassOption; no DragDialog value is read.
            get { return (BypassOption == EBypassDialogOption.None); }
        }

        public static EPresetThumbOrientation PresetThumbOrientation
        {
             get
            {
                var orientation = EPresetThumbOrientation.Vertical;

                try
                {
                    // The stored number is cast without validation, as in BypassOption below.
                    orientation = (EPresetThumbOrientation) GetQuarevelIntKey(QuickStartSection, KeyPresetThumbOrientationOption, (int) orientation);
                }
                catch (SystemException)
                {
                    
                }

                return orientation;
            }
            set { SetQuarevelKey(QuickStartSection, KeyPresetThumbOrientationOption, (int)value); }
        }
        
        public static EBypassDialogOption BypassOption
        {
            get
            {
                var option = EBypassDialogOption.None;

                try
                {
                    // Unlike GetQuarevelEnumKey, the cast does not check the number, so a stored
                    // value with no matching member is returned as an unnamed enum value.
                    option = (EBypassDialogOption)GetQuarevelIntKey(QuickStartSection, KeyBypassOption, (int)option);
                }
                catch (SystemException)
                {

                }

                return option;
            }
            set { SetQuarevelKey(QuickStartSection, KeyBypassOption, (int)value); }
        }
        
        public static EDragOption DragOption
        {
            get
            {
                var option = EDragOption.Generate;

                try
                {
                    option = (EDragOption)GetQuarevelIntKey(QuickStartSection, KeyDragOption, (int)option);
                }
                catch (SystemException)
                {

                }

                return option;
            }
            set { SetQuarevelKey(QuickStartSection, KeyDragOption, (int)value); }
        }

        public static EBlendingType BlendingType
        {
            get {
                return EBlendingType.Adjust;
            }
            set { SetQuarevelKey(BlendingSection, KeyBlendingType, (int)value); }
        }

        public static int LastMethodUsed
        {
            // The default is ESettingType.Real as a number; callers get the raw int.
            get { return GetQuarevelIntKey(ToneMappingSection, KeyLastMethod, (int)ESettingType.Real); }
            set { SetQuarevelKey(ToneMappingSection, KeyLastMethod, value); }
        }

        public static Point HistogramToneMappingLocation
        {
            get {
                // X and Y are separate DWORDs here, unlike sticky form locations, which are stored
                // as "x,y" text. The default is (150, 100).
                int x = GetQuarevelIntKey(ToneMappingSection, KeyHistoX, 150);
                int y = GetQuarevelIntKey(ToneMappingSection, KeyHistoY, 100);
                return new Point(x, y);
            }
            set
            {
                SetQuarevelKey(ToneMappingSection, KeyHistoX, value.X);
                SetQuarevelKey(ToneMappingSection, KeyHistoY, value.Y);
            }
        }

        public static Point HistogramBlendingLocation
        {
            get
            {
                // Same value names as the tone mapping histogram, under the Blending section
                // instead.
                int x = GetQuarevelIntKey(BlendingSection, KeyHistoX, 150);
                int y = GetQuarevelIntKey(BlendingSection, KeyHistoY, 100);
                return new Point(x, y);
            }
            set
            {
                SetQuarevelKey(BlendingSection, KeyHistoX, value.X);
                SetQuarevelKey(BlendingSection, KeyHistoY, value.Y);
            }
        }

        public static bool ShowHistogram
        {
            get { return GetQuarevelBoolKey(ToneMappingSection, KeyHistoDoShow, true); }
            set { SetQuarevelBoolKey(ToneMappingSection, KeyHistoDoShow, value); }
        }

        public static bool ShowPseudoHdrInfo
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyRawPseudoHdr, true); }
            set { SetQuarevelBoolKey(GeneralSection, KeyRawPseudoHdr, value); }
        }

        public static bool ConsiderTiffAsRaw
        {
            get {
                return true; 
            }
            set { }
        }

        public static EDemosaicingQuality DemosaicingQuality
        {
            get
            {
                var defQuality = EDemosaicingQuality.Medium;
                var quality = defQuality;
                try
                {
                    // The cast alone does not validate, so the IsDefined check after it sends any
                    // unknown number back to Medium.
                    quality = (EDemosaicingQuality)
                              GetQuarevelIntKey(GeneralSection, KeyDemosaicingQuality, (int) quality);
                }
                catch(SystemException ex)
                {
                    ex.ToString();// SystemException on some computers
                }
                // Example: a stored 99 with no matching member returns Medium.
                if (Enum.IsDefined(typeof(EDemosaicingQuality), quality))
                    return quality;
                return defQuality;
            }
            set { SetQuarevelKey(GeneralSection, KeyDemosaicingQuality, (int)value); }
        }

        public static bool ShowIntermed32BitHDRImage
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyShowIntermed32BitHDRImage, false); }
            set { SetQuarevelBoolKey(GeneralSection, KeyShowIntermed32BitHDRImage, value); }
        }

        public static bool ShowPresetThumbnails
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyShowPresetThumbnails, true); }
            set { SetQuarevelBoolKey(GeneralSection, KeyShowPresetThumbnails, value); }
        }

        public static bool ShowNewFeaturesDialog
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyShowNewFeatures, true); }
            set { SetQuarevelBoolKey(GeneralSection, KeyShowNewFeatures, value); }
        }

        public static bool ShowImagePreview
        {
            get
            {
                // Only way for the moment.
                return true;
            }
            set { SetQuarevelKey(GeneralSection, KeyShowImagePreview, value ? 1 : 0); }
        }

        public static string RegistrationUserID
        {
            // Read through GetPersistentQuarevelKey, so the first read can copy a value from an
            // older version key or from the version 3 hierarchy into the current key. Writes go
            // only to the current key.
            get { return (string)GetPersistentQuarevelKey(RegistrationSection, KeyRegistrationUserID, string.Empty); }
            set { SetQuarevelKey(RegistrationSection, KeyRegistrationUserID, value); }
        }

        public static string RegistrationKey
        {
            get { return (string)GetPersistentQuarevelKey(RegistrationSection, KeyRegistrationLicenseKey, string.Empty); }
            set { SetQuarevelKey(RegistrationSection, KeyRegistrationLicenseKey, value); }
        }

        /// <summary>
        /// The preset name itself is the value name under FavoritePresets, so each favorite is one
        /// DWORD, and a name stored in neither the current nor a previous version reads as false.
        /// </summary>
        public static bool IsFavoritePreset(string presetName)
        {
            return GetQuarevelBoolKey(FavoritePresetsSection, presetName, false);
        }

        /// <summary>
        /// Writing false stores 0 rather than deleting the value.
        /// </summary>
        public static void SetFavoritePreset(string presetName, bool val)
        {
            SetQuarevelBoolKey(FavoritePresetsSection, presetName, val);
        }

        /// <summary>
        /// Example: "Main" gives Layout\Main, a subkey of Layout, so every form's layout data sits
        /// under one tree that RemoveLayoutSection deletes at once.
        /// </summary>
        private static string GetLayoutSection(string formName)
        {
            return string.Format("{0}\\{1}", LayoutSection, formName);
        }

       
        /// <summary>
        /// Removes the Layout tree of the current version key for every form. Errors are swallowed,
        /// including the one DeleteSubKeyTree raises when the tree does not exist. Previous
        /// versions are untouched, so GetQuarevelKey may then fall back to their layout values.
        /// </summary>
        public static void RemoveLayoutSection() {
            try {
                Registry.CurrentUser.DeleteSubKeyTree(FullQuarevelKey + @"\Layout");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returned by GetStickyLocation when no usable location is stored; compare against it
        /// rather than against Point.Empty, since (0, 0) is a valid location.
        /// </summary>
        public static Point UndefinedPoint = new Point(int.MinValue, int.MinValue);

        public static Point GetStickyLocation(string formName)
        {
            return GetQuarevelPointKey(GetLayoutSection(formName), KeyFormLocation, UndefinedPoint);
        }

        public static string GetStickyRelativeCorner(string formName)
        {
            // "TL" is returned when nothing is stored and, through ??, when the stored value is
            // not a string.
            return GetQuarevelKey(GetLayoutSection(formName), KeyFormRelativeCorner, "TL") as string ?? "TL";
        }

        public static void SetStickyLocation(string formName, Point val)
        {
            SetQuarevelLocationKey(GetLayoutSection(formName), KeyFormLocation, val);
        }
        /// <summary>
        /// Writes the location first, then the corner name, which is stored as any string it is
        /// given.
        /// </summary>
        public static void SetStickyLocation(string formName, Point val, string relCorner)
        {
            SetStickyLocation(formName, val);
            SetQuarevelKey(GetLayoutSection(formName), KeyFormRelativeCorner, relCorner);
        }

        public static Size GetStickySize(string formName)
        {
            // Size.Empty (0 by 0) marks a missing or malformed size.
            return GetQuarevelSizeKey(GetLayoutSection(formName), KeyFormSize, Size.Empty);
        }

        public static void SetStickySize(string formName, Size val)
        {
            SetQuarevelSizeKey(GetLayoutSection(formName), KeyFormSize, val);
        }

        /// <summary>
        /// Location stickiness and size stickiness are separate flags per form, each false until
        /// set.
        /// </summary>
        public static bool IsFormLocationSticky(string formName)
        {
           return GetQuarevelBoolKey(GetLayoutSection(formName), KeyFormLocationSticky, false);
        }

        public static void SetFormLocationSticky(string formName, bool val)
        {
            SetQuarevelBoolKey(GetLayoutSection(formName), KeyFormLocationSticky, val);
        }

        public static bool IsFormSizeSticky(string formName)
        {
            return GetQuarevelBoolKey(GetLayoutSection(formName), KeyFormSizeSticky, false);
        }

        public static void SetFormSizeSticky(string formName, bool val)
        {
            SetQuarevelBoolKey(GetLayoutSection(formName), KeyFormSizeSticky, val);
        }

        /// <summary>
        /// Held in memory only and false at start; it is not read from or written to the registry,
        /// unlike DetectVirtualMonitor below.
        /// </summary>
        public static bool UsesVirtualMonitor
        {
            get;
            set;
        }


        public static bool DetectVirtualMonitor
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyDetectVirtualMonitor, true); }
            set { SetQuarevelBoolKey(GeneralSection, KeyDetectVirtualMonitor, value); }
        }
        
        public static string ExportProgramsListString
        {
            get { return GetQuarevelKey(GeneralSection, KeyExportPrograms, string.Empty) as string; }
            set { SetQuarevelKey(GeneralSection, KeyExportPrograms, value); }
        }

        /// <summary>
        /// -1 when unset, marking no selection.
        /// </summary>
        public static int ExportProgramsIndex
        {
            get { return GetQuarevelIntKey(GeneralSection, KeyExportIndex, -1); }
            set { SetQuarevelKey(GeneralSection, KeyExportIndex, value); }
        }

        public static bool ExportEnabled
        {
            get { return GetQuarevelBoolKey(GeneralSection, KeyExportEnabled, false); }
            set { SetQuarevelBoolKey(GeneralSection, KeyExportEnabled, value); }
        }

        public static string ImportSaveDir
        {
            get
            {
                return GetQuarevelKey(GeneralSection, KeyImportSaveDir,
                                        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)) as string;
            }
            set { SetQuarevelKey(GeneralSection, KeyImportSaveDir, value); }
        }

        /// <summary>
        /// Delegates to CombinationSettings with the General section, where the default is true
        /// rather than false.
        /// </summary>
        public static bool RawCorrectCA
        {
            get { return CombinationSettings.GetCorrectCA(GeneralSection); }
            set { CombinationSettings.SetCorrectCA(GeneralSection, value); }
        }

        /// <summary>
        /// The General section default is StandardAuto; the strength below defaults to 100.
        /// </summary>
        public static ENoiseReductionType RawReduceNoise
        {
            get { return CombinationSettings.GetReduceNoise(GeneralSection); }
            set { CombinationSettings.SetReduceNoise(GeneralSection,value); }
        }

        public static int RawReduceNoiseStrenth
        {
            get { return CombinationSettings.GetNoiseReductionStrength(GeneralSection); }
            set { CombinationSettings.SetNoiseReductionStrength(GeneralSection, value); }
        }

        /// <summary>
        /// Flags used to disclose a section in the Settings panel
        /// </summary>
        public static int ToneMappingDisclosureBits
        {
            // Tested by ToneMappingAdditionalSettingsDisclosed and
            // ToneMappingAdvancedSettingsDisclosed; 0 when unset, so both start closed.
            get { return GetQuarevelIntKey(ToneMappingSection, KeyToneMappingDisclosure, 0); }
            set { SetQuarevelKey(ToneMappingSection, KeyToneMappingDisclosure, value); }
        }

        /// <summary>
        /// Flags used to disclose a section in the Post Process panel
        /// </summary>
        public static int PostProcessDisclosureBits
        {
            get { return GetQuarevelIntKey(GeneralSection, KeyPostProcessDisclosure, 0); }
            set { SetQuarevelKey(GeneralSection, KeyPostProcessDisclosure, value); }
        }

        public static bool ToneMappingAdditionalSettingsDisclosed
        {
            get { return (ToneMappingDisclosureBits & BitToneMappingAdditionalSettingsDisclosed) > 0; }
            set { ToneMappingDisclosureBits = SetVariableBit(ToneMappingDisclosureBits, BitToneMappingAdditionalSettingsDisclosed, value); }
        }

        public static bool ToneMappingAdvancedSettingsDisclosed
        {
            get { return (ToneMappingDisclosureBits & BitToneMappingAdvancedSettingsDisclosed) > 0; }
            set { ToneMappingDisclosureBits = SetVariableBit(ToneMappingDisclosureBits, BitToneMappingAdvancedSettingsDisclosed, value); }
        }

        public static int PostProcessSelectedTab
        {
            get { return GetQuarevelIntKey(GeneralSection, KeyPostProcessSelectedTab, 0); }
            set { SetQuarevelKey(GeneralSection, KeyPostProcessSelectedTab, value); }
        }

        public static bool PostProcessContrastSettingsDisclosed
        {
            get { return (PostProcessDisclosureBits & BitPostProcessContrastSettingsDisclosed) > 0; }
            set { PostProcessDisclosureBits = SetVariableBit(PostProcessDisclosureBits, BitPostProcessContrastSettingsDisclosed, value); }
        }

        public static bool PostProcessSharpeningSettingsDisclosed
        {
            get { return (PostProcessDisclosureBits & BitPostProcessSharpeningSettingsDisclosed) > 0; }
            set { PostProcessDisclosureBits = SetVariableBit(PostProcessDisclosureBits, BitPostProcessSharpeningSettingsDisclosed, value); }
        }

        public static int UsedDialogBits
        {
            get { return GetQuarevelIntKey(GeneralSection, KeyUsedDialogs, 0); }
            set { SetQuarevelKey(GeneralSection, KeyUsedDialogs, value); }
        }

        public static int ShowDialogBits
        {
            // The default -1 has every bit set, so each dialog in EDialogTypeFlags shows until its
            // bit is cleared. Example: clearing WhatToDoDialog from -1 stores -2.
            get { return GetQuarevelIntKey(GeneralSection, KeyShowDialogs, -1); }
            set { SetQuarevelKey(GeneralSection, KeyShowDialogs, value); }
        }

        /// <summary>
        /// Any overlapping bit gives true, so a combination of flags reads true if one of them is
        /// set.
        /// </summary>
        public static bool DialogUsed(EDialogTypeFlags dType)
        {
            return (UsedDialogBits & (int)dType) > 0;
        }

        /// <summary>
        /// Read-modify-write of the whole UsedDialogs value; other dialogs' bits are kept.
        /// </summary>
        public static void SetDialogUsed(EDialogTypeFlags dType, bool val)
        {
            UsedDialogBits = SetVariableBit(UsedDialogBits, (int)dType, val);
        }

        public static bool ShowDialog(EDialogTypeFlags dType)
        {
           return (ShowDialogBits & (int)dType) > 0;
        }

        public static void SetShowDialog(EDialogTypeFlags dType, bool val)
        {
            ShowDialogBits = SetVariableBit(ShowDialogBits, (int)dType, val);
        }

        public static bool EnableBatchSingleFileConvStickySettings
        {
            get { return GetQuarevelBoolKey(BatchSection, KeyBatchSingleFileConvStickySettings, true); }
            set { SetQuarevelKey(BatchSection, KeyBatchSingleFileConvStickySettings, value ? 1 : 0); }
        }


        /// <summary>
        /// Example: var 5, bit 4, val false gives 5 &amp; ~4 = 1; var 5, bit 2, val true gives 7. A
        /// bit argument with several bits set changes all of them together.
        /// </summary>
        private static int SetVariableBit(int var, int bit, bool val)
        {
            return val ? (var | bit) : (var & (~bit));
        }
        
        /// <summary>
        /// Null when the key is missing, and GetValue gives null when the value is missing, so
        /// callers cannot tell the two apart. The key is opened read-only.
        /// </summary>
        private static object GetRegValue(string regKey, string regVar) {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey);
            if(key == null)
                return null;
            return key.GetValue(regVar);
        }

        /// <summary>
        /// Gets the Quarevel settings within the user's computer profile for a section - variables key.
        /// </summary>
        /// <param name="section">Section for the registry key</param>
        /// <returns>String [] - variable names</returns>
        public static string[] GetQuarevelKeyValues(string section)
        {
            // Null when the section does not exist; only the current version key is listed, with
            // no fallback to PreviousVersions.
            string regKey = string.Join(@"\", new[] { FullQuarevelKey, section });
            RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey);
            if (key == null)
                return null;
            return key.GetValueNames(); 
        }

        /// <summary>
        /// Gets the Quarevel settings within the user's computer profile for a section - variables key.
        /// </summary>
        /// <param name="section">Section for the registry key</param>
        /// <param name="variable">Registry key</param>
        /// <param name="def">Returned default</param>
        /// <param name="storePreviousValueInNewLocation">Stores a value found under a previous version in the current location.</param>
        /// <returns>not typed</returns>
        public static object GetQuarevelKey(string section, string variable, object def, bool storePreviousValueInNewLocation)
        {
            try
            {
                var regKey = string.Join(@"\", new[] { FullQuarevelKey, section });
                var val = GetRegValue(regKey, variable);

                if (val == null)
                {
                    // PreviousVersions is walked in order and the first hit wins; later entries
                    // are not consulted.
                    foreach (string oldVersion in PreviousVersions)
                    {
                        regKey = string.Join(@"\", new[] { GetFullQuarevelKeyForVersion(oldVersion), section });
                        val = GetRegValue(regKey, variable);
                        if (val != null)
                        {
                            // Copies the value into the current version key through SetQuarevelKey
                            // with its CLR type, so the next read finds it without the fallback.
                            if (storePreviousValueInNewLocation)
                                SetQuarevelKey(section, variable, val);
                            break;
                        }
                    }                   
                }

                // Example: with nothing under the current version and 12 under 4.0, 12 is
                // returned; with neither, def.
                return ((val != null) ? val : def);
            }
            catch (SystemException)
            {
                // SystemException covers the security, access and I/O errors the registry calls
                // raise, so any read failure gives def.
                return def;
            }
        }

        public static object GetQuarevelKey(string section, string variable, object def)
        {
            return GetQuarevelKey(section, variable, def, false);
        }

        /// <summary>
        /// Adds a second fallback below the version chain. If neither the current version nor any
        /// entry of PreviousVersions has the value, the separate version 3 hierarchy under
        /// FullQuarevelKeyVersion3 is searched, in the same section and under the same value
        /// name.
        /// </summary>
        public static object GetPersistentQuarevelKey(string section, string variable, object def, bool storePreviousValueInNewLocation)
        {
            try
            {
                // Null is passed as the default so a real miss can be told apart from a stored
                // value equal to def.
                var val = GetQuarevelKey(section, variable, null, storePreviousValueInNewLocation);
                object valVersion3 = val;
                if (val == null)
                {
                    // Tried only when both the current and the previous versions lack the value.
                    var keyVersion3 = Registry.CurrentUser.OpenSubKey(FullQuarevelKeyVersion3 + @"\" + section);
                    if (keyVersion3 != null)
                        valVersion3 = keyVersion3.GetValue(variable);
                }
                // store values found in the PM3 profile
                if (storePreviousValueInNewLocation && val == null && valVersion3 != null && valVersion3 != def)
                {
                    SetQuarevelKey(section, variable, valVersion3);
                }
               
                // valVersion3 holds the version-chain result when one was found, so this returns,
                // in order of preference, that result, the version 3 value, or def.
                return ((valVersion3 != null) ? valVersion3 : def);
            }
            catch (SystemException)
            {
                return def;
            }
        }
        
        /// <summary>
        /// Unlike the three-argument GetQuarevelKey, this overload migrates by default. The
        /// registration values read through it are therefore copied into the current version key on
        /// their first successful read.
        /// </summary>
        public static object GetPersistentQuarevelKey(string section, string variable, object def)
        {
            return GetPersistentQuarevelKey(section, variable, def, true);
        }

        /// <summary>
        /// Only the current version key is touched. DeleteValue with false ignores a missing value,
        /// and a missing section is skipped. The same value under an entry of PreviousVersions is
        /// left alone, and GetQuarevelKey falls back to it.
        /// </summary>
        public static void RemoveQuarevelKey(string section, string variable)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(FullQuarevelKey + @"\" + section, true);
            if(key != null)
                key.DeleteValue(variable, false);
        }

        public static object GetQuarevelKey(string section, string variable)
        {
            return GetQuarevelKey(section, variable, null);
        }

        /// <summary>
        /// The unboxing cast needs a boxed int, which is what a DWORD reads as; a string, QWORD or
        /// binary value throws InvalidCastException and gives def.
        /// </summary>
        public static int GetQuarevelIntKey(string section, string variable, int def)
        {
            try
            {
              return (int) GetQuarevelKey(section, variable, def);
            }
            catch(InvalidCastException)
            {
                return def;
            }
        }

        public static float GetQuarevelFloatKey(string section, string variable, float def)
        {
            try
            {
                // Convert.ToSingle accepts a DWORD and numeric text alike; text is parsed with the
                // current culture, and text that is not a number gives def.
                return Convert.ToSingle(GetQuarevelKey(section, variable, def));
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException)
            {
                return def;
            }
        }

        /// <summary>
        /// Overload with 0 as the default, used by the CombinationSettings getters that pass none.
        /// </summary>
        public static int GetQuarevelIntKey(string section, string variable)
        {
            return GetQuarevelIntKey(section, variable, 0);
        }

        /// <summary>
        /// Any non-zero DWORD reads as true. A value of another registry type reads as def, since
        /// GetQuarevelIntKey already turns the failed cast into the default.
        /// </summary>
        public static bool GetQuarevelBoolKey(string section, string variable, bool def)
        {
            // Try to access an integer value - returns 1 if true and 0 if false.
            try
            {
                return GetQuarevelIntKey(section, variable, def ? 1 : 0) != 0;
            }
            catch(InvalidCastException)
            {
                return GetQuarevelKey(section, variable, def ? "YES" : "NO").ToString().ToUpper() == "YES";
            }
        }

        public static bool GetQuarevelBoolKey(string section, string variable)
        {
            return GetQuarevelBoolKey(section, variable, false);
        }

        /// <summary>
        /// Expects the "x,y" text written by SetQuarevelLocationKey, so "120,-40" gives
        /// Point(120, -40) and any parts after the second are ignored. A missing value gives "",
        /// whose split has one part, and reading xy[1] then throws. A non-string value gives null
        /// and a NullReferenceException. Both cases end in the catch and return def.
        /// </summary>
        public static Point GetQuarevelPointKey(string section, string variable, Point def)
        {
            try
            {
                // The 'as string' cast turns a non-string value into null before Split.
                var val = GetQuarevelKey(section, variable, "") as string;
                var xy = val.Split(",".ToCharArray());
                return new Point(int.Parse(xy[0]), int.Parse(xy[1]));
            }
            catch (Exception)
            {
                return def;
            }
        }

        /// <summary>
        /// Same format and failure rules as GetQuarevelPointKey, with "800,600" giving Size(800,
        /// 600).
        /// </summary>
        public static Size GetQuarevelSizeKey(string section, string variable, Size def)
        {
            try
            {
                var val = GetQuarevelKey(section, variable, "") as string;
                var wh = val.Split(",".ToCharArray());
                return new Size(int.Parse(wh[0]), int.Parse(wh[1]));
            }
            catch (Exception)
            {
                return def;
            }
        }

        /// <summary>
        /// Only declared members pass; for a flags enum, a combined value such as 3 is not declared
        /// and falls back to def. Convert.ToInt32(def) needs T to convert to int, as enums with an
        /// int base do.
        /// </summary>
        public static T GetQuarevelEnumKey<T>(string section, string variable, T def)
        {
            // Example: def Small is passed as its number, so a missing value reads back as that
            // same number, passes IsDefined and returns Small.
            var val = GetQuarevelIntKey(section, variable, Convert.ToInt32(def));
            if (Enum.IsDefined(typeof(T), val))
                return (T) Enum.ToObject(typeof(T), val);
            return def;
        }

        /// <summary>
        /// Opens the section for writing, or creates it; CreateSubKey also creates any missing
        /// parent keys. SetValue picks the registry kind from the CLR type: an int becomes a DWORD
        /// and a string stays a string, while a bool would be stored as text. That is why the bool
        /// setters pass 1 or 0, which GetQuarevelIntKey can read back.
        /// </summary>
        public static void SetQuarevelKey(string section, string variable, object val) {
            try
            {
                var regKey = FullQuarevelKey + @"\" + section;
                RegistryKey key = Registry.CurrentUser.OpenSubKey(regKey, true);
                if (key == null)
                    key = Registry.CurrentUser.CreateSubKey(regKey);
                key.SetValue(variable, val);
            }
            catch (System.Security.SecurityException)
            {
                // Only SecurityException is handled: it shows a message and ends the process with
                // exit code 0. Other failures, such as UnauthorizedAccessException, reach the
                // caller.
                System.Windows.Forms.MessageBox.Show(LocalText.TextMsgAccessToRegistryDenied);
                System.Environment.Exit(0);
            }
        }

        public static void SetQuarevelBoolKey(string section, string variable, bool val)
        {
            SetQuarevelKey(section, variable, val ? 1 : 0);
        }

        /// <summary>
        /// Writes "x,y", the format GetQuarevelPointKey parses. Example: Point(10, 20) becomes
        /// "10,20".
        /// </summary>
        public static void SetQuarevelLocationKey(string section, string variable, Point val)
        {
            SetQuarevelKey(section, variable, string.Format("{0},{1}", val.X, val.Y));
        }

        public static void SetQuarevelSizeKey(string section, string variable, Size val)
        {
            SetQuarevelKey(section, variable, string.Format("{0},{1}", val.Width, val.Height));
        }

        /// <summary>
        /// Depth-first: the key's "[name]" line, then one "name=value" line per value, then each
        /// subkey's dump in turn. A null key gives the single line "[]". Example: a key with value
        /// A=1 and subkey S gives its header, "A=1", then S's header.
        /// </summary>
        public static List<string> GetRegistryKeyDump(RegistryKey startKey)
        {
            var list = new List<string> {string.Format("[{0}]", startKey != null ? startKey.Name : string.Empty)};
            if (startKey != null)
            {
                foreach (var valueName in startKey.GetValueNames())
                {
                    list.Add(string.Format("{0}={1}", valueName, startKey.GetValue(valueName)));
                }
                foreach (var subKeyName in startKey.GetSubKeyNames())
                {
                    list.AddRange(GetRegistryKeyDump(startKey.OpenSubKey(subKeyName)));
                }
            }
            return list;
        }

        /// <summary>
        /// Starts above the version segment, so values of the current version and of every previous
        /// version are dumped together.
        /// </summary>
        public static List<string> GetRallaNoKeyDump()
        {
            var rallaNo = Registry.CurrentUser.OpenSubKey(string.Join(@"\", new[] { BaseKey, GetRallaNoSubKeyPath() }));
            return GetRegistryKeyDump(rallaNo);
        }

        /// <summary>
        /// Calls every public property getter of RegistryAccess itself, static ones included, so
        /// getters with side effects, such as folder creation in AppDataDirectory, run during the
        /// dump. Properties of the nested classes are not listed.
        /// </summary>
        public static List<string> GetRegistryAccessDump()
        {
            var list = new List<string> {"*** Dumping RegistryAccess:"};
            foreach(var prop in typeof(RegistryAccess).GetProperties())
            {
                // A getter that throws, for example MainApplicationPath while MainAssembly is
                // null, makes GetValue throw and ends the dump with that exception.
                list.Add(string.Format("{0}={1}", prop.Name, prop.GetValue(new RegistryAccess(), null)));
            }
            return list;
        }

        /// <summary>
        /// Combination contains different height/width settings, e.g. AlignmentSettings that require different default values.
        /// </summary>
        public class CombinationSettings
        {
            /// <summary>
            /// Leading backslashes make section plus suffix a nested subkey, for example
            /// Batch\AlignmentSettings.
            /// </summary>
            private const string subSectionAlign = @"\AlignmentSettings";
            private const string subSectionGhost = @"\GhostingSettings";
            private const string subSectionCustomSettings = @"\CustomSettings";

            private const string KeyNeedAlignment = "NeedAlignment";
            private const string KeyAlignmentType = "AlignmentType";
            private const string KeyAlignmentPreset = "AlignmentPreset";
            private const string KeyAlignmentPerspective = "AlignmentPerspective";        
            private const string KeyAlignmentMaxShiftPercent = "AlignmentMaxShiftPercent";
            private const string KeyNoCrop = "NoCrop";
            private const string KeyAlignmentSettingsDisclosure = "AlignmentDiclosure";
            
            private const string KeyNeedGhostingReduction = "NeedGhostingReduction";
            private const string KeyGhostingType = "GhostingType";
            private const string KeyGhostingDetection = "GhostingDetection";
            private const string KeyGhostingQuickSelection = "GhostingQuickSelection";
            private const string KeyGhostingBaseExposure = "GhostingBaseExposure";

            /* these are included within separate sections */
            private const string KeyCheckedBlending = "Combination";
            private const string KeyHdrTM = "HDR_TM";
            private const string KeyCurveType = "CurveType";
            private const string KeyNamingOption = "NamingOption";
            private const string KeyCorrectCA = "CorrectCA";
            private const string KeyReduceNoise = "ReduceNoise2";  // was ReduceNoise in 3.0.7 and earlier
            private const string KeyReduceNoiseChecked = "ReduceNoiseChecked";  
            private const string KeyNoiseReductionStrength = "NoiseReductionStrength"; // was ReduceNoise in 3.0.7 and earlier

            private const string BatchStickySettingsDir = "BatchCustomSettings";
            /// <summary>
            /// Removes the entry on the CustomSettings key for the given setting.
            /// </summary>
            public static void RemoveCustomSettings(string section, string setting)
            {
                RegistryAccess.RemoveQuarevelKey(section + subSectionCustomSettings, setting);
            }

            /// <summary>
            /// Empty string when nothing is stored for the setting under section\CustomSettings.
            /// </summary>
            public static string GetSettingsPath(string section, string setting)
            {
                return GetQuarevelKey(section + subSectionCustomSettings, setting, string.Empty) as string;
            }

            public static void SetSettingsPath(string section, string setting, string path)
            {
                SetQuarevelKey(section + subSectionCustomSettings, setting, path);
            }

            #region Accessor methods

            /// <summary>
            /// Returns the stored number, with eNeedAlignment.Align as the default. The setter
            /// takes object, so the CLR type passed decides the registry type.
            /// </summary>
            public static int GetNeedAlignment(string section) 
            { 
                return GetQuarevelIntKey(section + subSectionAlign, KeyNeedAlignment, (int)eNeedAlignment.Align);
            }
           
            public static void SetNeedAlignment(string section, object val) 
            { 
                SetQuarevelKey(section + subSectionAlign, KeyNeedAlignment, val);
            }
            
            public static int GetAlignmentPreset(string section)
            {
                return GetQuarevelIntKey(section + subSectionAlign, KeyAlignmentPreset, (int)eAlignmentPreset.Match);
            }

            public static void SetAlignmentPreset(string section, object val)
            {
                SetQuarevelKey(section + subSectionAlign, KeyAlignmentPreset, val);
            }

             public static EAlignmentType GetAlignmentBaseType(string section)
             {
                return GetQuarevelEnumKey(section + subSectionAlign, KeyAlignmentType, EAlignmentType.RotationPerspective);
             }

            public static void SetAlignmentBaseType(string section, EAlignmentType val)
            {
                SetQuarevelKey(section + subSectionAlign, KeyAlignmentType, (int)val);
            }

            public static bool GetAlignmentPerspective(string section)
            {
                return GetQuarevelBoolKey(section + subSectionAlign, KeyAlignmentPerspective, true);
            }

            public static void SetAlignmentPerspective(string section, bool value)
            {
                SetQuarevelBoolKey(section + subSectionAlign, KeyAlignmentPerspective, value);
            }

            /// <summary>
            /// Folds the perspective flag into the type. Example: base Rotation with perspective
            /// true, the default, gives RotationPerspective; with false, Rotation. Other base types
            /// are returned unchanged.
            /// </summary>
            public static EAlignmentType GetAlignmentType(string section)
            {
                var align = GetAlignmentBaseType(section);
                if (align == EAlignmentType.Rotation)
                {
                    if (!GetAlignmentPerspective(section))
                        return EAlignmentType.Rotation;
                    return EAlignmentType.RotationPerspective;
                }

                return align;
            }

            /// <summary>
            /// Not section-specific: one flag under ToneMapping serves every caller.
            /// </summary>
            public static bool AlignmentSettingsDiclosure
            {
                get
                {
                    return GetQuarevelBoolKey(ToneMappingSection, KeyAlignmentSettingsDisclosure, false);
                }
                set
                {
                    SetQuarevelBoolKey(ToneMappingSection, KeyAlignmentSettingsDisclosure, value);
                }
            }

            public static int GetAlignmentMaxShiftPercent(string section)
            {
                var defVal = (int)Math.Ceiling(11.999999731779099);
                if (section == BatchSection)
                    defVal = (int)Math.Ceiling(11.999999731779099);
                return GetQuarevelIntKey(section + subSectionAlign, KeyAlignmentMaxShiftPercent, defVal);
            }

           public static void SetAlignmentMaxShiftPercent(string section, int value)
            {
                SetQuarevelKey(section + subSectionAlign, KeyAlignmentMaxShiftPercent, value);
            }


           /// <summary>
           /// Uses the overload without a default, so a missing value reads as 0.
           /// </summary>
           public static int GetNoCrop(string section)
           {
               return GetQuarevelIntKey(section + subSectionAlign, KeyNoCrop);
           }

           public static void SetNoCrop(string section, object val)
           {
               SetQuarevelKey(section + subSectionAlign, KeyNoCrop, val);
           }

           /// GHOSTING ************************************************
        
           public static int GetNeedGhostingReduction(string section) 
           {
               return GetQuarevelIntKey(section + subSectionGhost, KeyNeedGhostingReduction, 
                        (int)eNeedGhostingReduction.NoReduction);
           }

           public static void SetNeedGhostingReduction(string section, object val)
           {
               SetQuarevelKey(section + subSectionGhost, KeyNeedGhostingReduction, val);
           }
           
           /// <summary>
           /// The int is widened to float on return; the default is eGhostingQuickSelection.Any.
           /// </summary>
           public static float GetGhostingQuickSelection(string section)
           {
               return GetQuarevelIntKey(section + subSectionGhost, KeyGhostingQuickSelection, 
                        (int)eGhostingQuickSelection.Any);
            }

           public static void SetGhostingQuickSelection(string section, object val)
           {
               SetQuarevelKey(section + subSectionGhost, KeyGhostingQuickSelection, val);
           }

           public static int GetGhostingType(string section)         
           {
               return GetQuarevelIntKey(section + subSectionGhost, KeyGhostingType,
                        (int)eGhostingReductionType.Strong);
           }  
         
           public static void SetGhostingType(string section, object val)
           {
               SetQuarevelKey(section + subSectionGhost, KeyGhostingType, val);
           }

           /// <summary>
           /// Read through GetQuarevelFloatKey, so both a DWORD and numeric text are accepted; the
           /// setter stores whatever object it is given.
           /// </summary>
           public static float GetGhostingDetection(string section)
           {
               return GetQuarevelFloatKey(section + subSectionGhost, KeyGhostingDetection,
                        (float)eGhostingDetectionLevel.Medium);
           }

           public static void SetGhostingDetection(string section, object val)
           {
               SetQuarevelKey(section + subSectionGhost, KeyGhostingDetection, val);
           }

           public static int GetGhostingBaseExposure(string section)
           {
               return GetQuarevelIntKey(section + subSectionGhost, KeyGhostingBaseExposure,
                        (int)(eGhostingBaseExposure.Normal));
           }

           public static void SetGhostingBaseExposure(string section, object val)
           {
               SetQuarevelKey(section + subSectionGhost, KeyGhostingBaseExposure, val);
           }

            /***********************************************************/
            public static int GetSelectionBlending(string section)
            {
                // These read and write directly in the section, not in a subkey, with 0 for
                // anything missing.
                return GetQuarevelIntKey(section, KeyCheckedBlending);
            }
            public static void SetSelectionBlending(string section, object val)
            {
                SetQuarevelKey(section, KeyCheckedBlending, val);
            }

            public static int GetSelectionHdrTM(string section) 
            {
                return GetQuarevelIntKey(section, KeyHdrTM);
            }
            public static void SetSelectionHdrTM(string section, object val)
            {
                SetQuarevelKey(section, KeyHdrTM, val);
            }

            public static int GetCurveType(string section)
            {
                return GetQuarevelIntKey(section, KeyCurveType);
            }

            public static void SetCurveType(string section, object val)
            {
                SetQuarevelKey(section, KeyCurveType, val);
            }

            public static int GetNamingOption(string section)
            {
                return GetQuarevelIntKey(section, KeyNamingOption);
            }

            public static void SetNamingOption(string section, object val)
            {
                SetQuarevelKey(section, KeyNamingOption, val);
            }

            /// <summary>
            /// The default depends on the section: true for General, false elsewhere.
            /// </summary>
            public static bool GetCorrectCA(string section)
            {
                return GetQuarevelBoolKey(section, KeyCorrectCA, (section == GeneralSection));
            }

            public static void SetCorrectCA(string section, bool val)
            {
                SetQuarevelBoolKey(section, KeyCorrectCA, val);
            }


            /// <summary>
            /// The default is StandardAuto in General and ToneMapping and None elsewhere. The
            /// stored int is cast without validation.
            /// </summary>
            public static ENoiseReductionType GetReduceNoise(string section)
            {
                return (ENoiseReductionType)GetQuarevelIntKey(section, KeyReduceNoise, 
                               (section == GeneralSection || section == ToneMappingSection) ?
                               (int)ENoiseReductionType.StandardAuto : (int)ENoiseReductionType.None);
            }

            public static void SetReduceNoise(string section, ENoiseReductionType val)
            {
                SetQuarevelKey(section, KeyReduceNoise, (int)val);
            }

            public static bool GetReduceNoiseChecked(string section)
            {
                return GetQuarevelBoolKey(section, KeyReduceNoiseChecked, false);
            }

            public static void SetReduceNoiseChecked(string section, bool val)
            {
                SetQuarevelBoolKey(section, KeyReduceNoiseChecked, val);
            }

            public static int GetNoiseReductionStrength(string section)
            {
                return GetQuarevelIntKey(section, KeyNoiseReductionStrength, 100);
            }

            public static void SetNoiseReductionStrength(string section, int val)
            {
                SetQuarevelKey(section, KeyNoiseReductionStrength, val);
            }

            // used by Batch Bracketed and Single File Conv
            public static string BatchStickySettingsDirectory
            {
                // Folder under AppDataDirectory, created on first read; the setting names listed
                // by BatchStickySettingsNames come from the registry, not from this folder.
                get
                {
                    var path = Path.Combine(AppDataDirectory, BatchStickySettingsDir);
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    return path;
                }
            }

            /// <summary>
            /// Value names under section\CustomSettings, or null when that key is missing.
            /// </summary>
            public static string[] BatchStickySettingsNames(string section)
            {
                return GetQuarevelKeyValues(section + subSectionCustomSettings);
            }

            /// <summary>
            /// Reads the same value as GetAlignmentBaseType(BlendingSection), since "Blending"
            /// matches BlendingSection, but defaults to Rotation instead of RotationPerspective and
            /// does not validate the number.
            /// </summary>
            public static EAlignmentType BlendingAlignment
            {
                get
                {
                    EAlignmentType at = (EAlignmentType) GetQuarevelIntKey("Blending" + subSectionAlign,
                                                                             KeyAlignmentType,
                                                                             (int) EAlignmentType.Rotation);
                    return at;
                }
                set
                {
                    SetQuarevelKey("Blending" + subSectionAlign, KeyAlignmentType, (int)value);
                }
            }
            #endregion
        }
    }

}
