// Stand-in for the native image engine (InteropPM), which cannot be had here: the raw file
// information, in the info array of QuarevelLib.GetImageFileInfo (layout in ImageInfo).
using System;
using System.IO;

namespace AldeFen
{
	public static partial class InteropPM
	{
		/// <summary>
		/// Sets slot 10 of info (72 ints, the ImageInfo layout), the one its caller (PhotoImage.TifIsRaw)
		/// reads, to ImageInfo.RawDataMarker when a file built like TIFF holds camera raw data. A file
		/// that cannot be read, or is not built like TIFF, leaves info as it is. values (the camera's
		/// colour values) is left as it is.
		/// </summary>
		public static void GetRawInfo(string fileName, float[] values, int[] info)
		{
			if (info == null || info.Length < ImageInfo.InfoLength || string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
			{
				return;
			}
			try
			{
				using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					ImageHeaderReader reader = new ImageHeaderReader(fs);
					if (reader.ReadTiffStructure())
					{
						info[ImageInfo.SlotRawMarker] = reader.RawData ? ImageInfo.RawDataMarker : 0;
					}
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}
}
