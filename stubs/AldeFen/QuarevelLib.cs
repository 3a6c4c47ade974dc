// Stand-in for the native image engine's library side (QuarevelLib), which cannot be had here.
// Row strides and buffer sizes, what an image file tells about itself (ImageHeaderReader), and the
// colour profiles of the output colour spaces (made from their primaries, IccProfile) work; binary
// metadata is not in the stand-in.
using System;
using System.IO;
using System.Windows.Forms;

using GarroLio;

namespace AldeFen
{
	public static class QuarevelLib
	{
		/// <summary>
		/// Samples in one row of an image as the engine lays it out in memory (bytes at 8 bits per
		/// sample; callers multiply by the bytes per sample): width * spp, rounded up to a multiple
		/// of 4 as the rows of a Windows DIB are.
		/// </summary>
		public static int CalcRowStride(int width, int spp)
		{
			long samples = (long)width * spp;
			if (samples <= 0)
			{
				return 0;
			}
			return (int)((samples + 3) / 4 * 4);
		}

		/// <summary>
		/// Bytes of an image buffer. A batch buffer holds rows of width * spp samples with no
		/// padding; any other holds rows of rowStride samples. nBytes is the bytes per sample.
		/// </summary>
		public static long GetImageBufferSize(bool isBatch, int width, int height, int rowStride, int spp, int nBytes)
		{
			long rowSamples = isBatch ? (long)width * spp : rowStride;
			return rowSamples * height * nBytes;
		}

		/// <summary>As the six-argument form, with the row stride of CalcRowStride.</summary>
		public static long GetImageBufferSize(bool isBatch, int width, int height, int spp, int nBytes)
		{
			return GetImageBufferSize(isBatch, width, height, CalcRowStride(width, spp), spp, nBytes);
		}

		/// <summary>
		/// What the file tells about the image when read as the given format (see ImageInfo), or
		/// null when the file is not there, cannot be read, or is not of that format. Camera raw
		/// files are identified by the raw converter (dcraw), or when built like TIFF by their
		/// structure. PhotoImage turns null into an unknown format.
		/// </summary>
		public static ImageInfo GetImageFileInfo(string fileName, EImageFormatType format)
		{
			if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
			{
				return null;
			}
			try
			{
				using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					ImageHeaderReader reader = new ImageHeaderReader(fs);
					reader.FileName = fileName;
					if (!reader.Read(format))
					{
						return null;
					}
					return reader.ToImageInfo(format);
				}
			}
			catch (IOException)
			{
				return null;
			}
			catch (UnauthorizedAccessException)
			{
				return null;
			}
		}

		private static readonly byte[][] profiles = new byte[3][];

		/// <summary>
		/// The ICC profile of an output colour space: sRGB, Adobe RGB (1998), or (2) ProPhoto RGB,
		/// made from the space's primaries, white point and gamma. Any other value gives ProPhoto,
		/// as InteropWrapper.ExtractColorProfile picks it.
		/// </summary>
		public static byte[] GetColorProfileBuffer(EColorProfile colorProfile)
		{
			int index = colorProfile == EColorProfile.sRGB ? 0 : colorProfile == EColorProfile.AdobeRGB ? 1 : 2;
			lock (profiles)
			{
				if (profiles[index] == null)
				{
					switch (index)
					{
						case 0:
							profiles[0] = IccProfile.Build("sRGB IEC61966-2.1", new[] { 0.64, 0.33, 0.30, 0.60, 0.15, 0.06 }, new[] { 0.3127, 0.3290 }, 2.2);
							break;
						case 1:
							profiles[1] = IccProfile.Build("Adobe RGB (1998)", new[] { 0.64, 0.33, 0.21, 0.71, 0.15, 0.06 }, new[] { 0.3127, 0.3290 }, 563 / 256.0);
							break;
						default:
							profiles[2] = IccProfile.Build("ProPhoto RGB", new[] { 0.7347, 0.2653, 0.1596, 0.8404, 0.0366, 0.0001 }, new[] { 0.3457, 0.3585 }, 1.8);
							break;
					}
				}
				return (byte[])profiles[index].Clone();
			}
		}

		public static byte[] GetBinaryMetadata(int[] exif, int[] gps, int orientation)
		{
			throw new NotSupportedException("GetBinaryMetadata: not in the engine stand-in yet");
		}

		/// <summary>
		/// The name of the colour profile the system assigns to the screen, null when it assigns
		/// none. This platform tells the stand-in of no display profile, so the answer is null for
		/// every screen, and images are drawn without a display profile.
		/// </summary>
		public static string GetDefaultDisplayProfileName(Screen screen)
		{
			return null;
		}
	}
}
