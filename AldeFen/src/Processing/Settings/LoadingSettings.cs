/*
 * Declares no properties of its own. Every XmpSettings override is empty or returns a fixed value:
 * DetermineFileMethod gives 0, while LoadXmpParams and GetCopy give null.
 */
using GarroLio;
using GarroLio.Exceptions;

namespace AldeFen.Processing.Settings
{
  #region LoadingSettings
  public class LoadingSettings : XmpSettings
  {
    public LoadingSettings() { }

    public override int DetermineFileMethod(string xmpFileName)
    {
      return 0;
    }

    public override XmpSettings GetCopy()
    {
      return null;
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

    public override void SetParams(object[] tmParams)
    {

    }

    public override void SetSticky()
    {
    }
  }
  #endregion


}
