// Stand-in for the native image engine (InteropPM), which cannot be had here: the raw file
// information. It fills the same info array as QuarevelLib.GetImageFileInfo (layout in ImageInfo).
using System;
using System.IO;

using GarroLio;

namespace AldeFen
{
	public static partial class InteropPM
	{
		/// <summary>
		/// Fills info (72 ints, the ImageInfo layout) for a file built like TIFF: size, depth,
		/// resolution, orientation; slot 10 is ImageInfo.RawDataMarker when the file holds camera
		/// raw data, and then slots 12, 13 hold the sensor size. A file that cannot be read, or is
		/// not built like TIFF, leaves info as it is. values (the camera's colour values) is left
		/// as it is.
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
					EImageFormatType format = EImageFormatType.Tiff;
					if (!reader.ReadTiffStructure())
					{
						return;
					}
					if (reader.RawData)
					{
						reader.XResolution = reader.RawWidth;
						reader.YResolution = reader.RawHeight;
						format = EImageFormatType.Raw;
					}
					int[] read = reader.ToInfoArray(format);
					Array.Copy(read, info, read.Length);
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
