/*
 * Holds the tone-mapping parameters of one of three methods (DetailsEnhancer, ToneCompressor,
 * LocalAdaptation) as named entries in the XmpSettings store, and converts them to and from the
 * flat float array used by the interop layer. Constructors set the method first and then fill
 * values from a built-in preset file, an XMP file, defaults or the sticky file. Each of these
 * sources ends in SetParams, which maps array slots to properties according to the method.
 * GetParams does the reverse mapping for SaveXmpParams. Equals compares only the properties the
 * current method uses, and XmpSettingsList relies on it to skip duplicate history entries.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using AldeFen.Processing;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;


namespace AldeFen.Processing.Settings
{
	/// <summary>
	/// Summary description for ToneMappingSettings.
	/// </summary>
	public class ToneMappingSettings : XmpSettings
	{
		#region types
		/// <summary>
		/// Values index BuiltinPresetFilesDetailsEnhancer. An alias shares the value of the member
		/// before it, and the next member continues from there: Natural = Soft2 = 2 and Soft3 = 3.
		/// This gives 21 distinct values, 0 to 20, for the 21 file names.
		/// </summary>
		public enum EDetailsEnhancerBuiltinPreset : int
		{
			Default,
			SoftDE,
			Soft2, Natural = Soft2,
			Soft3, Natural2 = Soft3,
			SmoothSkies, ThreeD = SmoothSkies,
			SmoothSkies2, Natural3 = SmoothSkies2,
			SmoothSkies3, Exterior = SmoothSkies3,
			Painterly,
			Painterly2,
			Painterly3,
			Painterly4,
			Surreal,
			Grunge,
			Grunge2,
			Creative, Creative1 = Creative,
			Creative2, 
			Creative3,
			Enhanced,
			BlackAndWhite, Exterior2 = BlackAndWhite,
			BlackAndWhite2, BlackAndWhite1 = BlackAndWhite2,
			MonochromeArtistic, BlackAndWhite4 = MonochromeArtistic
		}

		/// <summary>
		/// Index into BuiltinPresetFilesContrastOptimizer: the five distinct values 0 to 4 match
		/// its five entries, and aliases such as Interior = Soft reuse a slot.
		/// </summary>
		public enum EContrastOptimizerBuiltinPreset : int
		{
			Soft, Interior = Soft,
			Vibrant,
			Enhanced2, Natural = Enhanced2,
			Interior3, Architectural = Interior3,
			BlackAndWhite3, BlackAndWhite2 = BlackAndWhite3
		}

		/// <summary>
		/// Index into BuiltinPresetFilesToneCompressor: Deep and Natural are 0,
		/// MonochromePhotographic and BlackAndWhite3 are 1.
		/// </summary>
		public enum EToneCompressorBuiltinPreset : int
		{
			Deep, Natural = Deep,
			MonochromePhotographic, BlackAndWhite3 = MonochromePhotographic
		}
		#endregion

		#region constants
		/// <summary>
		/// The order must stay in step with EDetailsEnhancerBuiltinPreset, because the constructors
		/// use the enum value as the array index; inserting a name shifts every later preset.
		/// </summary>
		public static readonly string[] BuiltinPresetFilesDetailsEnhancer = new string[]
		{
			"Natural.xmp",
			"SoftDE.xmp",
			"Soft2.xmp",
			"Soft3.xmp",
			"Smooth.xmp",
			"Smooth2.xmp",
			"Smooth3.xmp",
			"Painterly.xmp",
			"Painterly2.xmp",
			"Painterly3.xmp",
			"Painterly4.xmp",
			"Surreal.xmp",
			"Grunge.xmp",
			"Grunge2.xmp",
			"Creative.xmp",
			"Creative2.xmp",
			"Creative3.xmp",
			"Enhanced.xmp",
			"DefaultBW.xmp",
			"BW2.xmp",
			"ArtisticBW.xmp"
		};

		/// <summary>
		/// No enum in this class indexes this list; it is a separate subset of the names above.
		/// </summary>
		public static readonly string[] BuiltinPresetFilesDetailsEnhancerShortList = new string[]
		{
			"Natural.xmp",
			"Painterly.xmp",
			"Enhanced.xmp",
			"Surreal.xmp",
			"Grunge.xmp",
			"Creative.xmp",
			"Smooth.xmp",
			"DefaultBW.xmp"
		};

		public static readonly string[] BuiltinPresetFilesToneCompressor = new string[]
		{
			"CompressorDeep.xmp", "PhotographicBW.xmp"
		};

		public static readonly string[] BuiltinPresetFilesContrastOptimizer = new string[]
		{
			"Soft.xmp", "Vibrant.xmp", "Enhanced2.xmp", "Interior3.xmp", "BW3.xmp"
		};

		/// <summary>
		/// A subset of the contrast-optimizer names, likewise not tied to an enum index.
		/// </summary>
		public static readonly string[] BuiltinPresetFilesContrastOptimizerShortList = new string[]
		{
			"Soft.xmp", "Vibrant.xmp"
		};
		#endregion

		#region Properties
		/// <summary>
		/// Typed view over MethodNumber. Unlike the float properties below, neither this setter nor
		/// the DocumentType setter raises a settings-changed event.
		/// </summary>
		public EToneMappingMethod Method
		{
			get { return (EToneMappingMethod)MethodNumber; }
			set { MethodNumber = (int)value; }
		}

		/// <summary>
		/// Stored as an int under the key "Method"; the SetParams and GetParams switches read it
		/// back through Method.
		/// </summary>
		public override int MethodNumber
		{
			get { return GetPropertyInt("Method"); }
			set { this["Method"] = value; }
		}

		public EHdrDocumentType DocumentType
		{
			get { return (EHdrDocumentType)GetPropertyInt( "DocumentType" ); }
			set { this["DocumentType"] = (int) value; }
		}

		public float Brightness
		{
			// Each float property reads its entry with Convert.ToSingle, which gives 0 for a null
			// entry. Each setter stores the value and then calls FireSettingsChangedEvent.
			get { return Convert.ToSingle( this["Brightness"] ); }
			set { this["Brightness"] = value; FireSettingsChangedEvent(); }
		}

		public float Compression
		{
			get { return Convert.ToSingle( this["Compression"] ); }
			set { this["Compression"] = value; FireSettingsChangedEvent(); }
		}

		public float LightingEffect
		{
			get { return Convert.ToSingle( this["LightingEffect"] ); }
			set { this["LightingEffect"] = value; FireSettingsChangedEvent(); }
		}

		public float ValFactor
		{
			// Returns Brightness unscaled.
			get { return Brightness; }
		}

		public float ValAdapt
		{
			// Maps Contrast linearly: -10 gives 0, 0 gives 0.5 and 10 gives 1. Values outside
			// -10..10 are not clamped.
			get { return ( Contrast + 10 ) / 20; }
		}

		public float Contrast
		{
			get { return Convert.ToSingle( this["Contrast"] ); }
			set { this["Contrast"] = value; FireSettingsChangedEvent(); }
		}

		public float Strength
		{
			get { return Convert.ToSingle( this["Strength"] ); }
			set { this["Strength"] = value; FireSettingsChangedEvent(); }
		}

		public float Luminosity
		{
			get { return Convert.ToSingle( this["Luminosity"] ); }
			set { this["Luminosity"] = value; FireSettingsChangedEvent(); }
		}

		public float LightSmoothing
		{
			get { return Convert.ToSingle( this["LightSmoothing"] ); }
			set { this["LightSmoothing"] = value; FireSettingsChangedEvent(); }
		}

		public float Gamma
		{
			get { return Convert.ToSingle( this["Gamma"] ); }
			set { this["Gamma"] = value; FireSettingsChangedEvent(); }
		}

		public float SaturationHighlights
		{
			get { return Convert.ToSingle( this["SaturationHighlights"] ); }
			set { this["SaturationHighlights"] = value; FireSettingsChangedEvent(); }
		}

		public float SaturationShadows
		{
			get { return Convert.ToSingle( this["SaturationShadows"] ); }
			set { this["SaturationShadows"] = value; FireSettingsChangedEvent(); }
		}

		public float MicroContrast
		{
			// The storage key is spelled "Microcontrast", and "Microsmoothing" below, so code that
			// reads the store directly must use these spellings.
			get { return Convert.ToSingle( this["Microcontrast"] ); }
			set { this["Microcontrast"] = value; FireSettingsChangedEvent(); }
		}

		public float MicroSmoothing
		{
			get { return Convert.ToSingle( this["Microsmoothing"] ); }
			set { this["Microsmoothing"] = value; FireSettingsChangedEvent(); }
		}

		public float HighlightsSmoothing
		{
			get { return Convert.ToSingle( this["HighlightsSmoothing"] ); }
			set { this["HighlightsSmoothing"] = value; FireSettingsChangedEvent(); }
		}

		public float ShadowsSmoothing
		{
			get { return Convert.ToSingle( this["ShadowsSmoothing"] ); }
			set { this["ShadowsSmoothing"] = value; FireSettingsChangedEvent(); }
		}

		public float ShadowsClipping
		{
			get { return Convert.ToSingle( this["ShadowsClipping"] ); }
			set { this["ShadowsClipping"] = value; FireSettingsChangedEvent(); }
		}

		public bool IsPano360
		{
			get { return Convert.ToBoolean( this["IsPano360"] ); }
			set { this["IsPano360"] = value; FireSettingsChangedEvent(); }
		}

		public float Smoothing
		{
			get { return Convert.ToSingle( this["Smoothing"] ); }
			set { this["Smoothing"] = value; FireSettingsChangedEvent(); }
		}

		public bool IsSmoothingLight
		{
			get { return Convert.ToBoolean( this["IsSmoothingLight"] ); }
			set { this["IsSmoothingLight"] = value; FireSettingsChangedEvent(); }
		}

		public float ColorSaturation
		{
			get { return Convert.ToSingle( this["ColorSaturation"] ); }
			set { this["ColorSaturation"] = value; FireSettingsChangedEvent(); }
		}

		public float WhitePoint
		{
			get { return Convert.ToSingle( this["WhitePoint"] ); }
			set { this["WhitePoint"] = value;  FireSettingsChangedEvent(); }
		}

		public float BlackPoint
		{
			get { return Convert.ToSingle( this["BlackPoint"] ); }
			set { this["BlackPoint"] = value; FireSettingsChangedEvent(); }
		}

		public float Temperature
		{
			// Stored under "ColorTemperature", not "Temperature".
			get { return Convert.ToSingle( this["ColorTemperature"] ); }
			set { this["ColorTemperature"] = value; FireSettingsChangedEvent(); }
		}

		public override bool HasSticky
		{
			get
			{
				// Any SystemException raised while building the FileInfo, such as one for a
				// malformed path, is reported as no sticky file.
				try
				{
					FileInfo fi = new FileInfo(StickyFileName);
					return fi.Exists;
				}
				catch (SystemException e)
				{
					return false;
				}
			}
		}

		public override string StickyFileName
		{
			get
			{
				// Joins the sticky folder with the short method name, the sticky suffix and the
				// default XMP extension. Each method therefore has one sticky file, whatever the
				// document type.
				return Path.Combine (RegistryAccess.XmpSettingsStickyPath,
					String.Format("{0}{1}.{2}",
					LocalText.GetMethodNameShort(this.Method),
					RegistryAccess.XmpSettingsSuffixSticky,
					QuarevelConstants.XmpDefaultExtension) );
			}
		}
		#endregion

		#region public functions
		public ToneMappingSettings() : base()
		{
		}

		/// <summary>
		/// The other constructors chain here, so Method is known before any loading that depends on
		/// it.
		/// </summary>
		public ToneMappingSettings (EToneMappingMethod method, EHdrDocumentType docType) : this()
		{
			this.Method = method;
			this.DocumentType = docType;
		}

		/// <summary>
		/// The document type defaults to HDR_IMAGE.
		/// </summary>
		public ToneMappingSettings (EToneMappingMethod method) : this (method, EHdrDocumentType.HDR_IMAGE)
		{
		}

		/// <summary>
		/// Used by Clone; the base constructor decides which values are carried over.
		/// </summary>
		public ToneMappingSettings (XmpSettings baseSettings) : base(baseSettings)
		{
		}

		public ToneMappingSettings(EToneMappingMethod method, string initXmpFile) : this (method)
		{
			// Method must already be set here, because LoadXmpParams uses it both for the interop
			// lookup and for the SetParams mapping. The document type is still HDR_IMAGE at this
			// point.
			LoadXmpParams (initXmpFile);
		}

		/// <summary>
		/// The preset's enum value is the array index: Soft3 (3) loads Soft3.xmp from the built-in
		/// settings folder.
		/// </summary>
		public ToneMappingSettings (EToneMappingMethod method, EDetailsEnhancerBuiltinPreset preset)
			: this (method, Path.Combine( RegistryAccess.BuiltinSettingsPath, BuiltinPresetFilesDetailsEnhancer[(int)preset] ))
		{
		}

		public ToneMappingSettings (EToneMappingMethod method, EDetailsEnhancerBuiltinPreset preset, EHdrDocumentType docType)
			: this (method, Path.Combine( RegistryAccess.BuiltinSettingsPath, BuiltinPresetFilesDetailsEnhancer[(int)preset] ))
		{
			// Assigned after the file has loaded, so it does not affect which values are loaded;
			// it only replaces the HDR_IMAGE set by the chained constructor.
			this.DocumentType = docType;
		}

		/// <summary>
		/// Same pattern for contrast-optimizer presets: Vibrant (1) loads Vibrant.xmp.
		/// </summary>
		public ToneMappingSettings (EToneMappingMethod method, EContrastOptimizerBuiltinPreset preset, EHdrDocumentType docType)
			: this (method, Path.Combine( RegistryAccess.BuiltinSettingsPath, BuiltinPresetFilesContrastOptimizer[(int)preset] ))
		{
			DocumentType = docType;
		}

		public ToneMappingSettings (EToneMappingMethod method, EDetailsEnhancerBuiltinPreset preset, EHdrDocumentType docType, string[] categories)
			: this (method, preset, docType)
		{
			// Categories are appended only after all values are loaded.
			SettingsCategories.AddRange( categories );
		}

		public ToneMappingSettings (EToneMappingMethod method, EContrastOptimizerBuiltinPreset preset, EHdrDocumentType docType, string[] categories)
			: this (method, preset, docType)
		{
			SettingsCategories.AddRange( categories );
		}

		public ToneMappingSettings (EToneMappingMethod method, EContrastOptimizerBuiltinPreset preset)
			: this (method, Path.Combine( RegistryAccess.BuiltinSettingsPath, BuiltinPresetFilesContrastOptimizer[(int)preset] ))
		{
		}

		/// <summary>
		/// Deep (0) loads CompressorDeep.xmp and MonochromePhotographic (1) loads
		/// PhotographicBW.xmp.
		/// </summary>
		public ToneMappingSettings (EToneMappingMethod method, EToneCompressorBuiltinPreset preset)
			: this (method, Path.Combine( RegistryAccess.BuiltinSettingsPath, BuiltinPresetFilesToneCompressor[(int)preset] ))
		{
		}

		public ToneMappingSettings (EToneMappingMethod method, EToneCompressorBuiltinPreset preset, EHdrDocumentType docType)
			: this (method, Path.Combine( RegistryAccess.BuiltinSettingsPath, BuiltinPresetFilesToneCompressor[(int)preset] ))
		{
			DocumentType = docType;
		}

		public ToneMappingSettings (EToneMappingMethod method, EToneCompressorBuiltinPreset preset, EHdrDocumentType docType, string[] categories)
			: this (method, preset, docType)
		{
			SettingsCategories.AddRange (categories);
		}

		/// <summary>
		/// Only Default and Sticky load values; any other setting type keeps what the base
		/// constructor produced. SetDefault here fetches the HDR_IMAGE defaults.
		/// </summary>
		public ToneMappingSettings (EToneMappingMethod method, ESettingsType settingType) : this(method)
		{
			if (settingType == ESettingsType.Default)
				SetDefault();
			else if (settingType == ESettingsType.Sticky)
				SetSticky();
		}

		public ToneMappingSettings (EToneMappingMethod method, ESettingsType settingType,
			EHdrDocumentType docType, string[] categories) : this(method, settingType, docType)
		{
			SettingsCategories.AddRange (categories);
		}

		/// <summary>
		/// DocumentType is assigned before SetDefault because defaults are fetched per document
		/// type; swapping these steps would load HDR_IMAGE defaults.
		/// </summary>
		public ToneMappingSettings (EToneMappingMethod method, ESettingsType settingType, EHdrDocumentType docType) : this(method)
		{
			this.DocumentType = docType;
			if (settingType == ESettingsType.Default)
				SetDefault();
			else if (settingType == ESettingsType.Sticky)
				SetSticky();
		}

		/// <summary>
		/// Pass-through to the interop layer; nothing on this instance is read or changed.
		/// </summary>
		public int ParamToSlider (int val, double valPower)
		{
			return InteropPM.ParamToSlider( val, valPower );
		}

		public int SliderToParam (int val, double valPower)
		{
			return InteropPM.SliderToParam (val, valPower);
		}

		/// <summary>
		/// Maps the flat interop array onto properties for the current Method. Slots 3, 4, 12 and
		/// 16 are read for every method, so the array needs at least 17 entries, and 18 for
		/// DetailsEnhancer, which also reads slot 17. A Method outside the three cases keeps its
		/// method-specific values.
		/// </summary>
		public void SetParams (float[] tmParams)
		{
			lock(this)
			{
				// The flag is cleared while the batch of properties is written and set again
				// before one explicit notification at the end.
				allowFireSettingsChanged = false;
				WhitePoint = tmParams[3];
				BlackPoint = tmParams[4];
				Temperature = tmParams[12];

				// A 0 in slot 16 means light smoothing. GetParams writes 0 when IsSmoothingLight
				// is true and 1 otherwise, so the pair round-trips.
				bool bUseEAW = (tmParams[16] == 0);

				switch (Method)
				{
					case EToneMappingMethod.DetailsEnhancer:
					{
						Luminosity = tmParams[0];
						Strength = tmParams[1];
						ColorSaturation = tmParams[2];
						IsSmoothingLight = bUseEAW;
						LightSmoothing = tmParams[5];
						Smoothing = tmParams[17];
						MicroContrast = tmParams[6];
						MicroSmoothing = tmParams[7];

						// Converts the slot to a gamma of 2^((50 - p) / 50): p = 50 gives 1, p = 0
						// gives 2 and p = 100 gives 0.5. GetParams applies the inverse, so a gamma
						// of 2 is written back as 0.
						Gamma = (float) Math.Exp( ( 50.0 - tmParams[8] ) * Math.Log(2) / 50.0 );
						HighlightsSmoothing = tmParams[9];
						ShadowsSmoothing = tmParams[10];
						ShadowsClipping = tmParams[11];
						SaturationHighlights = tmParams[13];
						SaturationShadows = tmParams[14];
						// Only exactly 1 counts as true; GetParams writes 1 or 0.
						IsPano360 = (tmParams[15] == 1);
						break;
					}
					case EToneMappingMethod.ToneCompressor:
					{
						Brightness = tmParams[0];
						Compression = tmParams[1];
						Contrast = tmParams[2];
						ColorSaturation = tmParams[13];
						break;
					}
					case EToneMappingMethod.LocalAdaptation:
					{
						Strength = tmParams[0];
						Compression = tmParams[1];
						LightingEffect = tmParams[2];
						ColorSaturation = tmParams[13];
						// LocalAdaptation keeps gamma as the raw slot value, without the
						// exponential mapping used for DetailsEnhancer.
						Gamma = tmParams[8];
						IsPano360 = (tmParams[15] == 1);
						break;
					}
				}
				// Restored before the single change notification for the whole batch.
				allowFireSettingsChanged = true;
				FireSettingsChangedEvent();
			}
		}

		/// <summary>
		/// Compares Method, then the white and black points within a tolerance, then Temperature
		/// and ColorSaturation exactly, then only the properties the current method uses. Values a
		/// method does not use, such as Brightness under DetailsEnhancer, have no effect.
		/// </summary>
		public override bool Equals(object obj)
		{
			// returns true if the settings are the same (that I can tell)
			
			// first lets get the class types taken care of
			if (obj == null || obj.GetType() != this.GetType())
				return false;

			ToneMappingSettings tmOtherSettings = obj as ToneMappingSettings;
			
			if (tmOtherSettings == null)
				return false;
	
			if (tmOtherSettings.Method != Method)
				return false;

			// Tolerance example: 1.000 and 1.004 count as equal, 1.000 and 1.006 do not. Every
			// other float comparison is exact.
			if (Math.Abs(tmOtherSettings.WhitePoint - WhitePoint) > .005 
				|| Math.Abs( tmOtherSettings.BlackPoint - BlackPoint ) > .005)
				return false;

			if (tmOtherSettings.Temperature != Temperature ||
				tmOtherSettings.ColorSaturation != ColorSaturation)
				return false;

			if (tmOtherSettings.Method == EToneMappingMethod.DetailsEnhancer)
			{
				// LightSmoothing is compared only in light-smoothing mode and Smoothing otherwise,
				// so the unused one may differ.
				if (tmOtherSettings.Luminosity == Luminosity &&
					tmOtherSettings.Strength == Strength &&
					tmOtherSettings.ColorSaturation == ColorSaturation &&
					tmOtherSettings.MicroContrast == MicroContrast &&
					tmOtherSettings.MicroSmoothing == MicroSmoothing &&
					tmOtherSettings.IsSmoothingLight == IsSmoothingLight &&
					(tmOtherSettings.IsSmoothingLight ? tmOtherSettings.LightSmoothing == LightSmoothing : tmOtherSettings.Smoothing == Smoothing ) &&
					tmOtherSettings.Gamma == Gamma &&
					tmOtherSettings.HighlightsSmoothing == HighlightsSmoothing &&
					tmOtherSettings.ShadowsClipping == ShadowsClipping &&
					tmOtherSettings.ShadowsSmoothing == ShadowsSmoothing &&
					tmOtherSettings.SaturationHighlights == SaturationHighlights &&
					tmOtherSettings.SaturationShadows == SaturationShadows)
					return true;

				return false;
			}
			else if (tmOtherSettings.Method == EToneMappingMethod.ToneCompressor)
			{
				if (tmOtherSettings.Brightness == Brightness &&
					tmOtherSettings.Compression == Compression &&
					tmOtherSettings.Contrast == Contrast)
					return true;
				return false;
			}
			else if (tmOtherSettings.Method == EToneMappingMethod.LocalAdaptation)
			{
				if (tmOtherSettings.Strength == Strength && 
					tmOtherSettings.Compression == Compression &&
					tmOtherSettings.LightingEffect == LightingEffect &&
					tmOtherSettings.Gamma == Gamma &&
					tmOtherSettings.ColorSaturation == ColorSaturation &&
					tmOtherSettings.Temperature == Temperature)
					return true;
				return false;
			}

			// Reached for any Method other than the three handled, after only the shared checks.
			return true;
		}
		#endregion
		#region overridden members

		/// <summary>
		/// Sets the params in a float array.
		/// The Array MUST have the correct size and corrent entries
		/// </summary>
		/// <param name="tmParamsO">float array with the params</param>
		public override void SetParams (object[] tmParamsO)
		{
			// Each element is unboxed as float, so an element boxed as double or int throws
			// InvalidCastException instead of converting.
			float[] tmParams= new float[tmParamsO.Length];
			for (int i=0;i<tmParamsO.Length;i++)
				tmParams[i] = (float)tmParamsO[i];
			SetParams (tmParams);
		}

		public override float[] LoadXmpParams (string xmpFileName)
		{
			float[] tmParams;
			tmParams = base.LoadXmpParams (xmpFileName);
			
			// A null result from the base means this file is not cached for the current
			// SettingsType. The params are then read through the interop wrapper and cached under
			// that type, file name and method number.
			if (tmParams == null)
			{
				tmParams = InteropWrapper.GetXmpParams (xmpFileName, Method);
				XmpSettings.AddSettingsToCache (SettingsType, xmpFileName, tmParams, MethodNumber);
			}
			SetParams (tmParams);
			// The values are applied to this object, not returned; the result is always null.
			return null;
		}

		public override void SaveXmpParams (string xmpFileName)
		{
			MiscUtils.TraceMsg ("In SaveXmpParams({0})", new object[] { xmpFileName });

			float[] tmParams;
			tmParams = GetParams();

			MiscUtils.TraceMsg ("***About to WriteXmp, fixed tmParams is: {0}\n", new object[] { MiscUtils.DumpArray((Array)tmParams) });
			MiscUtils.TraceMsg ("***And debug dump is:\n{0}", new object[] { GetDebugDump() });
			MiscUtils.TraceMsg ("***File and method num are: {0} {1}", new object[] { xmpFileName, (int) Method });
			// The array comes from GetParams and has 22 slots. A negative return code becomes a
			// QuarevelException, so the trace calls after it run only on success.
			int rc = InteropPM.WriteXmp(xmpFileName, (int)Method, tmParams);
			if (rc < 0)
				throw new QuarevelException("Couldn't save XMP params, rc="+rc);
			MiscUtils.TraceMsg ("***Done WriteXmp, fixed tmParams is: {0}\n", new object[] { MiscUtils.DumpArray((Array)tmParams) });
			MiscUtils.TraceMsg ("***Unfixed tmParams is:\n{0}\n", new object[] { MiscUtils.DumpArray((Array)tmParams) });
			MiscUtils.TraceMsg ("***And debug dump is:\n{0}", new object[] { GetDebugDump() });
		}

		public override void SetDefault()
		{
			float[] tmParams;
			tmParams = InteropWrapper.GetDefaultXmpParams( (int)this.Method, (int) this.DocumentType );
			if (this.Method == EToneMappingMethod.DetailsEnhancer)
				tmParams[5] = (float)2;
			SetParams(tmParams);
		}

		public override void SetSticky()
		{
			string fileName = StickyFileName;
			try
			{
				// Set before loading because LoadXmpParams keys its cache by SettingsType, so
				// sticky files are cached apart from other files.
				SettingsType = ESettingsType.Sticky;
				LoadXmpParams(fileName);
				// For DetailsEnhancer the panorama flag comes from the registry, overriding the
				// value in the file.
				if (Method == EToneMappingMethod.DetailsEnhancer)
					IsPano360 = RegistryAccess.ToneMap360;
			}
			catch (XmpSettingsException)
			{
				// Only XmpSettingsException falls back to defaults; other exceptions reach the
				// caller.
				SetDefault();
			}
		}

		public override void SaveSticky()
		{
			try
			{
				// Any exception is swallowed. The registry panorama flag follows the write inside
				// the try, so it is updated only when the save succeeded.
				SaveXmpParams (StickyFileName);
				if (Method == EToneMappingMethod.DetailsEnhancer)
					RegistryAccess.ToneMap360 = IsPano360;
			}
			catch (Exception)
			{	// we should only be here if there was a FileNotFound exception somthing really bad!!!
			}
		}

		public override XmpSettings GetCopy()
		{
			// The copy starts with the same Method and the HDR_IMAGE document type from the
			// chained constructor, and ApplySettings then copies values from this instance.
			ToneMappingSettings settingsCopy = new ToneMappingSettings (this.Method); // construct the same method
			settingsCopy.ApplySettings(this);
			
			return settingsCopy;
		}

		/// <summary>
		/// If this object is cloned, then we want to make sure that we pass back a ToneMappingSettings object
		/// </summary>
		/// <returns>an object as a clone of this object</returns>
		public override object Clone()
		{
			Hashtable newSettings = (Hashtable) base.Clone();
			// Built through the XmpSettings copy constructor so that callers get a
			// ToneMappingSettings.
			return new ToneMappingSettings ((XmpSettings)this);
		}

		/// <summary>
		/// Collects all the tone mapping params in one array for different pp functions.
		/// </summary>
		/// <returns>float array with the params</returns>
		public override float[] GetParams()
		{
			MiscUtils.TraceMsg ("In GetParams(Method={0})", new object[] { LocalText.GetMethodName (Method) });

			float[] tmParams;
			// Slots not written for the current method stay 0. Slot 21 carries the panorama flag
			// for every method, though SetParams does not read it.
			tmParams = new float[22];
			tmParams[21] = (IsPano360) ? (float)1 : (float)0;

			tmParams[3] = WhitePoint;
			tmParams[4] = BlackPoint;
			tmParams[12] = Temperature;

			switch (Method)
			{
				case EToneMappingMethod.DetailsEnhancer:
					tmParams[0] = Luminosity;
					tmParams[1] = Strength;
					tmParams[2] = ColorSaturation;
					tmParams[5] = LightSmoothing;
					tmParams[6] = MicroContrast;
					tmParams[7] = MicroSmoothing;
					// Inverse of the SetParams mapping, 50 * (1 - log2(Gamma)): Gamma 1 gives 50
					// and Gamma 0.5 gives 100. A Gamma of 0 or less gives a non-finite value.
					tmParams[8] = (float) (50.0 * ( 1.0 - Math.Log(Gamma) / Math.Log(2) ));
					tmParams[9] = HighlightsSmoothing;
					tmParams[10] = ShadowsSmoothing;
					tmParams[11] = ShadowsClipping;
					tmParams[13] = SaturationHighlights;
					tmParams[14] = SaturationShadows;
					tmParams[15] = (IsPano360) ? (float) 1 : (float) 0;
					tmParams[16] = (IsSmoothingLight) ? (float) 0 : (float) 1;
					tmParams[17] = Smoothing;
					break;
				case EToneMappingMethod.ToneCompressor:
					tmParams[0] = Brightness;
					tmParams[1] = Compression;
					tmParams[2] = Contrast;
					tmParams[13] = ColorSaturation;
					break;
				case EToneMappingMethod.LocalAdaptation:
					tmParams[0] = Strength;
					tmParams[1] = Compression;
					tmParams[2] = LightingEffect;
					// Raw gamma, matching SetParams for this method.
					tmParams[8] = Gamma;
					tmParams[13] = ColorSaturation;
					tmParams[15] = (IsPano360) ? (float) 1 : (float) 0;
					break;
			}

			MiscUtils.TraceMsg ("About to exit GetParams, tmParams are: {0}\n", new object[] { MiscUtils.DumpArray((Array)tmParams) });

			return tmParams;
		}
		#endregion
	}
}
