/*
 * Holds the parameters of several blending methods in the inherited key/value table, with each
 * typed property reading and writing one string key. BlendingType selects the active method.
 * SetParams and GetParams map between that method's properties and a positional float vector,
 * which is what the interop layer returns for defaults and XMP files and takes when writing.
 * Constructors set BlendingType first, then fill values from defaults, the sticky file, an XMP
 * file or a built-in preset. SetParams batches its writes by muting change notifications and
 * firing one event at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using GarroLio;
using GarroLio.Exceptions;

namespace AldeFen.Processing.Settings
{
  public class BlendingSettings : XmpSettings
  {
    /// <summary>
    /// Properties prefixed Adjust belong to the Adjusted method and occupy vector slots 0 to 8 in
    /// the order SetParams lists them, with the 360 flag in slot 7.
    /// </summary>
    public float AdjustAccentuation
    {
      get { return GetPropertyFloat("AdjustAccentuation"); }
      set { this["AdjustAccentuation"] = value; }
    }
    public float AdjustBlendingPoint
    {
      get { return GetPropertyFloat("AdjustBlendingPoint"); }
      set { this["AdjustBlendingPoint"] = value; }
    }
    public float AdjustShadows
    {
      get { return GetPropertyFloat("AdjustShadows"); }
      set { this["AdjustShadows"] = value; }
    }

    /// <summary>
    /// Here the property name and table key differ, as they do for white, black and the 360 flag.
    /// The key string is what LoadXmpParamsOld matches against element names and what
    /// SaveXmpParamsOld writes as element names.
    /// </summary>
    public float AdjustColorSaturation
    {
      get { return GetPropertyFloat("AdjustSaturation"); }
      set { this["AdjustSaturation"] = value; }
    }
    public float AdjustWhiteClip
    {
      get { return GetPropertyFloat("AdjustWhite"); }
      set { this["AdjustWhite"] = value; }
    }
    public float AdjustBlackClip
    {
      get { return GetPropertyFloat("AdjustBlack"); }
      set { this["AdjustBlack"] = value; }
    }
    public float AdjustMidtone
    {
      get { return GetPropertyFloat("AdjustMidtone"); }
      set { this["AdjustMidtone"] = value; }
    }
    public float AdjustSharpness
    {
      get { return GetPropertyFloat("AdjustSharpness"); }
      set { this["AdjustSharpness"] = value; }
    }
    /// <summary>
    /// The 360 flag is shared: the Realistic method also reads and writes it through slot 7.
    /// </summary>
    public bool AdjustIs360
    {
      get { return GetPropertyBool("IsPano360"); }
      set { this["IsPano360"] = value; }
    }


    /// <summary>
    /// Intensive values sit in slots 0 to 2 as strength, saturation and radius. The radius is
    /// stored as int, so SetParams truncates a vector value such as 70.9 to 70.
    /// </summary>
    public int IntensiveRadius
    {
      get { return GetPropertyInt("BlendingIntensiveRadius"); }
      set { this["BlendingIntensiveRadius"] = value; }
    }
    public float IntensiveColorSaturation
    {
      get { return GetPropertyFloat("BlendingIntensiveSaturation"); }
      set { this["BlendingIntensiveSaturation"] = value; }
    }
    public float IntensiveStrength
    {
      get { return GetPropertyFloat("BlendingIntensiveStrength"); }
      set { this["BlendingIntensiveStrength"] = value; }
    }


    /// <summary>
    /// Indices of the two source images for the TwoImages method, taken from slots 0 and 1 and
    /// truncated to int.
    /// </summary>
    public int TwoImagesIndexImage1
    {
      get { return GetPropertyInt("TwoImagesIndexImage1"); }
      set { this["TwoImagesIndexImage1"] = value; }
    }
    public int TwoImagesIndexImage2
    {
      get { return GetPropertyInt("TwoImagesIndexImage2"); }
      set { this["TwoImagesIndexImage2"] = value; }
    }

    /// <summary>
    /// Realistic values use vector slots 0 to 3 and 6 to 10, leaving slots 4 and 5 at 0.
    /// </summary>
    public float RealisticStrength
    {
      get { return GetPropertyFloat("RealisticStrength"); }
      set { this["RealisticStrength"] = value; }
    }
    public float RealisticBlendingPoint
    {
      get { return GetPropertyFloat("RealisticBlendingPoint"); }
      set { this["RealisticBlendingPoint"] = value; }
    }
    public float RealisticHighlights
    {
      get { return GetPropertyFloat("RealisticHighlights"); }
      set { this["RealisticHighlights"] = value; }
    }
    public float RealisticShadows
    {
      get { return GetPropertyFloat("RealisticShadows"); }
      set { this["RealisticShadows"] = value; }
    }
    public float RealisticColorSaturation
    {
      get { return GetPropertyFloat("RealisticSaturation"); }
      set { this["RealisticSaturation"] = value; }
    }
    public float RealisticMidtone
    {
      get { return GetPropertyFloat("RealisticMidtone"); }
      set { this["RealisticMidtone"] = value; }
    }
    public float RealisticSharpness
    {
      get { return GetPropertyFloat("RealisticSharpness"); }
      set { this["RealisticSharpness"] = value; }
    }
    public float RealisticRadiusFactor
    {
      get { return GetPropertyFloat("RealisticRadiusFactor"); }
      set { this["RealisticRadiusFactor"] = value; }
    }
    public float RealisticInfluence
    {
      get { return GetPropertyFloat("RealisticInfluence"); }
      set { this["RealisticInfluence"] = value; }
    }

    /// <summary>
    /// Reports whether this type's sticky file exists. A path that FileInfo rejects with a
    /// SystemException counts as no sticky file rather than an error.
    /// </summary>
    public override bool HasSticky
    {
      get
      {
        try
        {
          FileInfo sticky = new System.IO.FileInfo(StickyFileName);
          return sticky.Exists;
        }
        catch (SystemException)
        {
          return false;
        }
      }
    }

    /// <summary>
    /// Joins the sticky folder with the short method name, the sticky suffix and the default
    /// extension, so each blending type has its own sticky file and the name follows BlendingType.
    /// </summary>
    public override string StickyFileName
    {
      get
      {
        return Path.Combine(
          RegistryAccess.XmpSettingsStickyPath,
          String.Format("{0}{1}.{2}",
          LocalText.GetMethodNameShort(this.BlendingType),
          RegistryAccess.XmpSettingsSuffixSticky,
          QuarevelConstants.XmpDefaultExtension)
          );
      }
    }

    /// <summary>
    /// Preset file names indexed by EFusionAdjustBuiltinPreset, so the enum's underlying values
    /// must stay in the same order as this array.
    /// </summary>
    public static readonly string[] BuiltinPresetFilesAdjust = {  "FusionAdjusted.xmp",
                                                                 "Surreal2.xmp",
                                                                 "FusionBW.xmp",
                                                                 "Painterly5.xmp",
                                                                 "Soft4.xmp" };
    /// <summary>
    /// Each alias shares the value of the member before it. GrungeFusion loads Surreal2.xmp, and
    /// Original, equal to MonochromeNatural at 2, loads FusionBW.xmp.
    /// </summary>
    public enum EFusionAdjustBuiltinPreset
    {
      FusionAdjusted,
      Surreal2, GrungeFusion = Surreal2,
      MonochromeNatural, Original = MonochromeNatural,
      Painterly5, Vibrancy = Painterly5,
      Soft4, Neutral = Soft4,
    }

    public static readonly string[] BuiltinPresetFilesAdjustShortList = { "FusionAdjusted.xmp"};
    

    /// <summary>
    /// Indexed by EFusionRealisticBuiltinPreset; Interior is an alias of Interior2 at index 0.
    /// </summary>
    public static readonly string[] BuiltinPresetFilesRealistic = { "Interior2.xmp" };
    public enum EFusionRealisticBuiltinPreset
    {
      Interior2, Interior = Interior2,
    }
        
    /// <summary>
    /// Returns a new instance built by the copy constructor from this one.
    /// </summary>
    public override object Clone()
    {
      Hashtable o = (Hashtable)base.Clone();
      return new BlendingSettings(this);
    }

    public BlendingSettings() { }
    /// <summary>
    /// BlendingType is set before loading because SetDefault asks for the defaults of that type and
    /// SetSticky derives the sticky file name from it. Any setting type other than Default or
    /// Sticky, including None, falls back to defaults.
    /// </summary>
    public BlendingSettings(EBlendingType method, ESettingsType settingType)
      : this()
    {
      BlendingType = method;
      
      if (settingType == ESettingsType.Default)
        SetDefault();
      else if (settingType == ESettingsType.Sticky)
        SetSticky();
      else
        SetDefault();
        
    }

    /// <summary>
    /// Categories are appended after the values are loaded, adding to whatever list the instance
    /// already holds.
    /// </summary>
    public BlendingSettings(EBlendingType method, ESettingsType settingType, string[] categories) :
      this(method, settingType)
    {
      this.SettingsCategories.AddRange(categories);
    }

    /// <summary>
    /// Loads from the given XMP file without calling SetDefault first, so only what LoadXmpParams
    /// applies through SetParams is set.
    /// </summary>
    public BlendingSettings(EBlendingType method, string initXmpFile):
      this()
    {
      this.BlendingType = method;
      LoadXmpParams(initXmpFile);
    }

    /// <summary>
    /// Passes the source to the base constructor. BlendingType is read from the BlendingType key,
    /// so it follows whatever that constructor places in the table.
    /// </summary>
    public BlendingSettings(XmpSettings baseSettings)
      : base(baseSettings)
    { }

    /// <summary>
    /// The enum value indexes BuiltinPresetFilesAdjust within the built-in settings folder. For
    /// example, Vibrancy is 3 and loads Painterly5.xmp.
    /// </summary>
    public BlendingSettings(EBlendingType method, EFusionAdjustBuiltinPreset preset):
      this(method, Path.Combine(RegistryAccess.BuiltinSettingsPath, BuiltinPresetFilesAdjust[(int)preset]))
    { }

    public BlendingSettings(EBlendingType method, EFusionRealisticBuiltinPreset preset):
      this(method, Path.Combine(RegistryAccess.BuiltinSettingsPath, BuiltinPresetFilesRealistic[(int)preset]))
    { }

    public BlendingSettings(EBlendingType method, EFusionAdjustBuiltinPreset preset, string[] categories) :
      this(method, preset)
    {
      this.SettingsCategories.AddRange(categories);
    }

    public BlendingSettings(EBlendingType method, EFusionRealisticBuiltinPreset preset, string[] categories) :
      this(method, preset)
    {
      this.SettingsCategories.AddRange(categories);
    }

    /// <summary>
    /// Passes ESettingsType.None, which the two-argument constructor treats like Default.
    /// </summary>
    public BlendingSettings(EBlendingType method)
      : this(method, ESettingsType.None) { }

    public BlendingSettings(EBlendingType method, string[] categories) :
      this(method)
    {
      this.SettingsCategories.AddRange(categories);
    }

    /// <summary>
    /// Stored as an int under the BlendingType key through MethodNumber, so both properties always
    /// agree.
    /// </summary>
    public EBlendingType BlendingType
    {
      get { return (EBlendingType)MethodNumber; }
      set { MethodNumber = (int)value; }
    }

    public override int MethodNumber
    {
      get { return GetPropertyInt("BlendingType"); }
      set { this["BlendingType"] = value; }
    }

    /// <summary>
    /// Writes only the vector slots of the active method, under a lock on this instance.
    /// Notifications are muted during the writes so listeners see one change event after all
    /// properties are set. The array must reach the highest slot used: 9 entries for Adjusted, 3
    /// for Intensive, 2 for TwoImages and 11 for Realistic.
    /// </summary>
    public void SetParams(float[] blendingParams)
    {
      lock (this)
      {
        allowFireSettingsChanged = false;

        switch (this.BlendingType)
        {
          case EBlendingType.Adjusted:
            AdjustAccentuation = blendingParams[0];
            AdjustBlendingPoint = blendingParams[1];
            AdjustShadows = blendingParams[2];
            AdjustColorSaturation = blendingParams[3];
            AdjustWhiteClip = blendingParams[4];
            AdjustBlackClip = blendingParams[5];
            AdjustMidtone = blendingParams[6];
            // Any positive value turns the flag on: 1 gives true, while 0 or -1 give false.
            AdjustIs360 = blendingParams[7] > 0;
            AdjustSharpness = blendingParams[8];
            break;

          case EBlendingType.Intensive:
            IntensiveStrength = blendingParams[0];
            IntensiveColorSaturation = blendingParams[1];
            IntensiveRadius = (int)blendingParams[2];
            break;

          case EBlendingType.TwoImages:
            TwoImagesIndexImage1 = (int)blendingParams[0];
            TwoImagesIndexImage2 = (int)blendingParams[1];
            break;

          case EBlendingType.Realistic:
            RealisticStrength = blendingParams[0];
            RealisticHighlights = blendingParams[1];
            RealisticShadows = blendingParams[2];
            RealisticColorSaturation = blendingParams[3];
            RealisticMidtone = blendingParams[6];
            AdjustIs360 = blendingParams[7] > 0;
            RealisticSharpness = blendingParams[8];
            RealisticRadiusFactor = blendingParams[9];
            RealisticInfluence = blendingParams[10];
            break;
        }

        allowFireSettingsChanged = true;
        FireSettingsChangedEvent();
      }
    }
    /// <summary>
    /// Each element is unboxed as float, so every element must be a boxed float. A boxed int or
    /// double throws InvalidCastException before any property is set.
    /// </summary>
    public override void SetParams(object[] tmParamsO)
    {
      float[] blendingParamsF = new float[tmParamsO.Length];
      for (int i = 0; i < tmParamsO.Length; i++)
        blendingParamsF[i] = (float)tmParamsO[i];

      SetParams(blendingParamsF);
    }

    /// <summary>
    /// Builds a vector of length BlendingParamsLength with the active method's values in the slots
    /// SetParams reads. Slots a method does not use stay 0, and the 360 flag becomes 1 or 0.
    /// </summary>
    public override float[] GetParams()
    {
      float[] blendingParams = new float[QuarevelConstants.BlendingParamsLength];
      switch (BlendingType)
      {
        case EBlendingType.Adjusted:
          blendingParams[0] = AdjustAccentuation;
          blendingParams[1] = AdjustBlendingPoint;
          blendingParams[2] = AdjustShadows;
          blendingParams[3] = AdjustColorSaturation;
          blendingParams[4] = AdjustWhiteClip;
          blendingParams[5] = AdjustBlackClip;
          blendingParams[6] = AdjustMidtone;
          if (AdjustIs360)
            blendingParams[7] = 1;
          blendingParams[8] = AdjustSharpness;
          break;

        case EBlendingType.Intensive:
          blendingParams[0] = IntensiveStrength;
          blendingParams[1] = IntensiveColorSaturation;
          blendingParams[2] = IntensiveRadius;
          break;

        case EBlendingType.TwoImages:
          blendingParams[0] = TwoImagesIndexImage1;
          blendingParams[1] = TwoImagesIndexImage2;
          break;

        case EBlendingType.Realistic:
          blendingParams[0] = RealisticStrength;
          blendingParams[1] = RealisticHighlights;
          blendingParams[2] = RealisticShadows;
          blendingParams[3] = RealisticColorSaturation;
          blendingParams[6] = RealisticMidtone;
          if (AdjustIs360)
            blendingParams[7] = 1;
          blendingParams[8] = RealisticSharpness;
          blendingParams[9] = 1;
          break;
      }
      return blendingParams;
    }

    /// <summary>
    /// Instances are equal only when they share a runtime type and a BlendingType; the listed
    /// fields of that method are then compared with exact float equality. For TwoImages or any
    /// other type, a matching BlendingType alone makes them equal.
    /// </summary>
    public override bool Equals(Object obj)
    {
      if (obj == null || obj.GetType() != this.GetType())
        return false;

      BlendingSettings tlsOther = obj as BlendingSettings;
      if (tlsOther == null)
        return false;

      if (tlsOther.BlendingType != this.BlendingType)
        return false;
      
      if (tlsOther.BlendingType == EBlendingType.Adjusted)
        return tlsOther.AdjustAccentuation == this.AdjustAccentuation &&
          tlsOther.AdjustBlendingPoint == this.AdjustBlendingPoint &&
          tlsOther.AdjustShadows == this.AdjustShadows &&
          tlsOther.AdjustColorSaturation == this.AdjustColorSaturation &&
          tlsOther.AdjustWhiteClip == this.AdjustWhiteClip &&
          tlsOther.AdjustBlackClip == this.AdjustBlackClip &&
          tlsOther.AdjustMidtone == this.AdjustMidtone &&
          tlsOther.AdjustSharpness == this.AdjustSharpness;
      else if (tlsOther.BlendingType == EBlendingType.Intensive)
        return tlsOther.IntensiveRadius == this.IntensiveRadius &&
          tlsOther.IntensiveColorSaturation == this.IntensiveColorSaturation &&
          tlsOther.IntensiveStrength == this.IntensiveStrength;
      else if (tlsOther.BlendingType == EBlendingType.Realistic)
        return tlsOther.RealisticStrength == this.RealisticStrength &&
          tlsOther.RealisticBlendingPoint == this.RealisticBlendingPoint &&
          tlsOther.RealisticHighlights == this.RealisticHighlights &&
          tlsOther.RealisticShadows == this.RealisticShadows &&
          tlsOther.RealisticColorSaturation == this.RealisticColorSaturation &&
          tlsOther.RealisticMidtone == this.RealisticMidtone &&
          tlsOther.RealisticSharpness == this.RealisticSharpness;

      return true;
    }

    /// <summary>
    /// Reads an XML file whose root is settings and whose child element names are table keys.
    /// SetDefault runs first, so each known key already holds a value whose type picks the parser.
    /// Unknown names and elements without a leading text node are skipped. Notifications are
    /// re-enabled in finally, but no change event is fired.
    /// </summary>
    public void LoadXmpParamsOld(string xmpFileName)
    {
      allowFireSettingsChanged = false;

      try
      {
        SetDefault();
        XmlDocument doc = new XmlDocument();
        // With no resolver, external resources referenced by the file are not fetched.
        doc.XmlResolver = null;
        doc.Load(xmpFileName);
        XmlNode xnSettings = doc.SelectSingleNode("settings");
        foreach (XmlNode node in xnSettings.ChildNodes)
        {
          string setting = node.Name;
          if (ContainsKey(setting))
          {
            object cur = this[setting];
            Type curType = cur.GetType();
            if (node.FirstChild is XmlText)
            {
              XmlText settingValue = node.FirstChild as XmlText;
              string value = settingValue.Value;
              // float.Parse follows the current culture. Values of any type other than float, int
              // or bool are stored as the raw string.
              if (curType.Equals(typeof(float)))
                this[setting] = float.Parse(value);
              else if (curType.Equals(typeof(int)))
                this[setting] = int.Parse(value);
              else if (curType.Equals(typeof(bool)))
                this[setting] = bool.Parse(value);
              else
                this[setting] = value;
            }
          }
        }
      }
      finally
      {
        allowFireSettingsChanged = true;
      }
    }
    /// <summary>
    /// Asks the base class first, which may return a cached vector. On null, it reads the vector
    /// through the interop wrapper for the active type and caches it under the current SettingsType
    /// and MethodNumber. The vector is then applied to this instance, and null is returned.
    /// </summary>
    public override float[] LoadXmpParams(string xmpFileName)
    {
      float[] blendingParams = base.LoadXmpParams(xmpFileName);
      if (blendingParams == null)
      {
        blendingParams = InteropWrapper.GetXmpParams(xmpFileName, BlendingType);
        XmpSettings.AddSettingsToCache(SettingsType, xmpFileName, blendingParams, MethodNumber);
      }

      SetParams(blendingParams);

      return null;
    }

    /// <summary>
    /// Writes every table key as an element under a settings root. Each element carries a type
    /// attribute with the value's CLR type name and the value's ToString text, the shape
    /// LoadXmpParamsOld reads back.
    /// </summary>
    public void SaveXmpParamsOld(string xmpFileName)
    {
      System.Xml.XmlWriter tw = new System.Xml.XmlTextWriter(xmpFileName, new UTF8Encoding());
      XmlDocument doc = new XmlDocument();
      doc.LoadXml("<settings/>");
      foreach (string key in this.Keys)
      {
        object val = this[key];
        XmlElement ele = doc.CreateElement(key);
        ele.SetAttribute("type", val.GetType().ToString());
        XmlText textNode = doc.CreateTextNode(val.ToString());
        ele.AppendChild(textNode);
        doc.DocumentElement.AppendChild(ele);
      }
      doc.WriteTo(tw);
      tw.Close();
    }

    /// <summary>
    /// Only Intensive, Adjusted and Realistic are written; any other type returns without touching
    /// the file. A negative return code from the interop write becomes a QuarevelException, which
    /// SaveSticky swallows.
    /// </summary>
    public override void SaveXmpParams(string xmpFileName)
    {
      float[] blendingParams = GetParams();
      int rc = 0;

      if (BlendingType != EBlendingType.Intensive && BlendingType != EBlendingType.Adjusted && BlendingType != EBlendingType.Realistic)
        return;

      int methodNumber = (int)BlendingType;
      rc = InteropPM.WriteXmp(xmpFileName, methodNumber, blendingParams);
      if (rc < 0)
        throw new QuarevelException("Couldn't save XMP params, rc=" + rc);

    }

    /// <summary>
    /// Loads the interop defaults for the active type into its vector slots, then forces the 360
    /// flag off, radius to 70, images to 0 and 1, radius factor to 5 and influence to 10. These
    /// assignments overwrite any values the defaults put in those fields, such as the Intensive
    /// radius.
    /// </summary>
    public override void SetDefault()
    {
      float[] blendingParams = InteropWrapper.GetDefaultXmpParams((int)BlendingType);
      SetParams(blendingParams);
      AdjustIs360 = false;
      IntensiveRadius = 70;
      TwoImagesIndexImage1 = 0;
      TwoImagesIndexImage2 = 1;
      RealisticRadiusFactor = 5;
      RealisticInfluence = 10;
    }

    /// <summary>
    /// SettingsType is set to Sticky before loading, so any cache entry LoadXmpParams adds is filed
    /// as sticky. Any exception during loading falls back to SetDefault, and SettingsType stays
    /// Sticky in that case.
    /// </summary>
    public override void SetSticky()
    {
      try
      {
        SettingsType = ESettingsType.Sticky;
        LoadXmpParams(StickyFileName);

        // default images selection:
        TwoImagesIndexImage1 = 0;
        TwoImagesIndexImage2 = 1;
      }
      catch (Exception)
      {
        SetDefault();
      }
    }

    public override void SaveSticky()
    {
      try
      {
        SaveXmpParams(StickyFileName);
      }
      catch (Exception)
      {
        // if we fail saving sticky settings, it is of no real importance
        // do not throw it further
      }
    }

    /// <summary>
    /// Starts from a fresh instance of the same type, which loads defaults through the None setting
    /// type, then overlays this instance's values with ApplySettings.
    /// </summary>
    public override XmpSettings GetCopy()
    {
      BlendingSettings settings = new BlendingSettings(BlendingType);
      settings.ApplySettings(this);
      return settings;
    }
  }
}
