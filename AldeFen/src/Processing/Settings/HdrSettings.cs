/*
 * Holds HDR processing options as typed accessors over the inherited key/value table, with enum
 * values stored as their int codes. The XMP-related overrides do nothing useful: loading returns
 * null, and saving, defaults and sticky loading leave the table unchanged. DetermineFileMethod
 * returns -1 and GetCopy returns null, so values exist only as set through the properties or the
 * table.
 */
using GarroLio;

namespace AldeFen.Processing.Settings
{
  public class HdrSettings : XmpSettings
  {
    public HdrSettings() { }

    public override void SetParams(object[] tmParams)
    {
    }

    public override float[] LoadXmpParams(string xmpFileName)
    {
      return null;
    }

    public override void SaveXmpParams(string xmpFileName)
    {
    }

    public override void SetDefault()
    {
    }

    public override void SetSticky()
    {
    }

    public override int DetermineFileMethod(string xmpFileName)
    {
      return -1;
    }

    /// <summary>
    /// Returns no copy, so code that copies settings through GetCopy gets null for this type.
    /// </summary>
    public override XmpSettings GetCopy()
    {
      return null;
    }

    /// <summary>
    /// CurveType and CurveTypeInt read and write the same CurveType key, one as an enum and one as
    /// a raw int.
    /// </summary>
    public ECurveType CurveType
    {
      get { return (ECurveType)GetPropertyInt("CurveType"); }
      set { this["CurveType"] = (int)value; }
    }
    
    public int CurveTypeInt
    {
      get { return GetPropertyInt("CurveType"); }
      set { this["CurveType"] = value; }
    }

    /// <summary>
    /// The stored int is cast to the enum without a check, so a code outside the defined members
    /// comes back as an undefined enum value.
    /// </summary>
    public EGhostingType GhostingType
    {
      get { return (EGhostingType) GetPropertyInt("Ghosting"); }
      set { this["Ghosting"] = (int) value; }
    }

    /// <summary>
    /// Stored under the GhostingStrength key rather than a key named after the property. ReduceCA
    /// and PropertySaveAlignedOutput are other keys that differ from their property names.
    /// </summary>
    public EGhostingDetection GhostingDetection
    {
      get { return (EGhostingDetection) GetPropertyInt("GhostingStrength"); }
      set { this["GhostingStrength"] = (int) value; }
    }

    public bool DeghostingEnabled
    {
      get { return GetPropertyBool("DeghostingEnabled"); }
      set { this["DeghostingEnabled"] = value; }
    }
    
    public int DeghostingStrength
    {
      get { return GetPropertyInt("DeghostingStrength"); }
      set { this["DeghostingStrength"] = value; }
    }

    public float DeghostingBaseExposure
    {
      get { return GetPropertyFloat("DeghostingBaseExposure"); }
      set { this["DeghostingBaseExposure"] = value; }
    }

    public int OutputColorSpace
    {
      get { return GetPropertyInt("OutputColorSpace"); }
      set { this["OutputColorSpace"] = value; }
    }

    public int ColorTemperature
    {
      get { return GetPropertyInt("ColorTemperature"); }
      set { this["ColorTemperature"] = value; }
    }

    public bool StripByStrip
    {
      get { return GetPropertyBool("StripByStrip"); }
      set { this["StripByStrip"] = value; }
    }

    public float DefaultEV
    {
      get { return GetPropertyFloat("DefaultEV"); }
      set { this["DefaultEV"] = value; }
    }

    public int ForceEvSpacing
    {
      get { return GetPropertyInt("ForceEvSpacing"); }
      set { this["ForceEvSpacing"] = value; }
    }

    public bool ReduceChromaticAberrations
    {
      get { return GetPropertyBool("ReduceCA"); }
      set { this["ReduceCA"] = value; }
    }

    public ENoiseReductionType ReduceNoise
    {
      get { return (ENoiseReductionType) GetPropertyInt("ReduceNoise"); }
      set { this["ReduceNoise"] = (int) value; }
    }

    public int NoiseReductionStrength
    {
      get { return GetPropertyInt("NoiseReductionStrength"); }
      set { this["NoiseReductionStrength"] = value; }
    }

    public bool SaveAlignedOutput
    {
      get { return GetPropertyBool("PropertySaveAlignedOutput"); }
      set { this["PropertySaveAlignedOutput"] = value; }
    }
  }
}
