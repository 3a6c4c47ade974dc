using System;

using GarroLio;

namespace AldeFen
{
	/// <summary>
	/// What the image engine tells about an image file without decoding its pixels: size, depth,
	/// resolution, orientation and the metadata blocks that are carried over when the image is
	/// saved. The engine fills one array of 72 ints (InfoBuffer); the properties read that array
	/// live, so values the engine writes into it later (the raw converter does) are seen at once.
	/// <para>Layout of the info array (slot numbers counted from the offset given to the
	/// constructor):</para>
	/// <list type="table">
	/// <item><term>0, 1</term><description>Width, Height in pixels.</description></item>
	/// <item><term>2, 3</term><description>Width and height the raw converter is asked to
	/// produce; 0 means full size.</description></item>
	/// <item><term>4 - 8</term><description>Working values of the raw converter; callers set them
	/// to 0 before a conversion.</description></item>
	/// <item><term>9</term><description>SamplesPerPixel.</description></item>
	/// <item><term>10</term><description>RawDataMarker (45) when the file holds camera raw data,
	/// else 0 (PhotoImage.TifIsRaw).</description></item>
	/// <item><term>11</term><description>BitsPerSample.</description></item>
	/// <item><term>12, 13</term><description>XResolution, YResolution in dots per inch (0 when the
	/// file gives none). For camera raw data: the sensor width and height in pixels, which
	/// PhotoProcessor uses to size the 4-channel raw buffer.</description></item>
	/// <item><term>14</term><description>Orientation: the EXIF orientation 1 - 8, 0 when the file
	/// has none.</description></item>
	/// <item><term>15</term><description>Flip: the same orientation as a turn code: 0 none, 3 half
	/// turn, 5 quarter turn to the left (EOrientation.Rotate270CW), 6 quarter turn to the right
	/// (EOrientation.Rotate90CW); 1, 2, 4 and 7 are the mirrored ones (EXIF 2, 4, 5, 7).</description></item>
	/// <item><term>16</term><description>RawColorScalingNoHL as the bit pattern of a float; 0 is
	/// 0.0, no scaling.</description></item>
	/// <item><term>17, 18</term><description>Byte offset and length of the XMP packet embedded in
	/// the file (ExifInfo.EmbeddedXmpOffset/Length); 0 when there is none.</description></item>
	/// <item><term>19</term><description>The EImageFormatType the file was read as.</description></item>
	/// <item><term>20 - 71</term><description>Reserved, 0.</description></item>
	/// </list>
	/// <para>Layout of ExifBuffer (ExifLength ints, all 0 when the file has no EXIF data): 0, 1
	/// exposure time in seconds as numerator, denominator; 2, 3 f-number as numerator,
	/// denominator; 4 exposure bias numerator (EV, signed); 5 ISO speed; 6 exposure bias
	/// denominator; 7, 8 focal length in mm as numerator, denominator; 9 flash; 16, 17 byte offset
	/// in the file and length of the embedded JPEG thumbnail; the other slots are 0. Slots 0 - 6
	/// are the exposure values GetEV works from (PhotoProcessor.EVDataSize).</para>
	/// <para>Layout of GpsBuffer (GpsLength ints; null when the file has no GPS data): 0 latitude
	/// reference as a character code ('N' or 'S'); 1 - 6 latitude degrees, minutes, seconds as
	/// numerator, denominator pairs; 7 longitude reference ('E' or 'W'); 8 - 13 longitude like
	/// 1 - 6; 14 altitude reference (0 above, 1 below sea level); 15, 16 altitude in metres as
	/// numerator, denominator.</para>
	/// </summary>
	public class ImageInfo : IDisposable
	{
		internal const int InfoLength = 72;
		internal const int ExifLength = 60;
		internal const int GpsLength = 17;
		/// <summary>Value of slot 10 for a file that holds camera raw data.</summary>
		internal const int RawDataMarker = 45;

		internal const int SlotWidth = 0;
		internal const int SlotHeight = 1;
		internal const int SlotOutputWidth = 2;
		internal const int SlotOutputHeight = 3;
		internal const int SlotSamplesPerPixel = 9;
		internal const int SlotRawMarker = 10;
		internal const int SlotBitsPerSample = 11;
		internal const int SlotXResolution = 12;
		internal const int SlotYResolution = 13;
		internal const int SlotOrientation = 14;
		internal const int SlotFlip = 15;
		internal const int SlotRawColorScalingNoHL = 16;
		internal const int SlotXmpOffset = 17;
		internal const int SlotXmpLength = 18;
		internal const int SlotFormat = 19;

		internal const int ExifThumbnailOffset = 16;
		internal const int ExifThumbnailLength = 17;

		/// <summary>
		/// Values of the EXIF buffer that are not numbers of the info array.
		/// </summary>
		public class ExifDetails
		{
			private readonly ImageInfo owner;

			internal ExifDetails(ImageInfo owner)
			{
				this.owner = owner;
			}

			public int EmbeddedXmpOffset
			{
				get { return owner.Slot(SlotXmpOffset); }
			}

			public int EmbeddedXmpLength
			{
				get { return owner.Slot(SlotXmpLength); }
			}

			/// <summary>The lens description as 8-bit characters ending with 0, null when the file names no lens.</summary>
			public byte[] LensInfo { get; internal set; }
		}

		private int[] info;
		private readonly int offset;
		private bool disposed;

		/// <param name="info">The info array the engine filled (layout above); null gives an empty one.</param>
		/// <param name="infoOffset">Index in the array where this image's 72 values start; 0 when
		/// the array holds one image.</param>
		/// <param name="format">The format the values belong to; for EImageFormatType.Raw slots 12
		/// and 13 hold the sensor size instead of a resolution.</param>
		/// <param name="rgbwCoords">Chromaticities of the red, green, blue primaries and white
		/// point (x, y each), null when the file gives none.</param>
		public ImageInfo(int[] info, int infoOffset, EImageFormatType format, float[] rgbwCoords)
		{
			if (info == null)
			{
				info = new int[infoOffset + InfoLength];
			}
			if (infoOffset < 0 || infoOffset + InfoLength > info.Length)
			{
				throw new ArgumentException(string.Format("The info array must hold {0} values from index {1}", InfoLength, infoOffset), "info");
			}
			this.info = info;
			this.offset = infoOffset;
			this.RgbwCoords = rgbwCoords;
			this.ExifInfo = new ExifDetails(this);
		}

		private int Slot(int index)
		{
			return info[offset + index];
		}

		public int Width
		{
			get { return Slot(SlotWidth); }
		}

		public int Height
		{
			get { return Slot(SlotHeight); }
		}

		public int SamplesPerPixel
		{
			get { return Slot(SlotSamplesPerPixel); }
		}

		public int BitsPerSample
		{
			get { return Slot(SlotBitsPerSample); }
		}

		public int XResolution
		{
			get { return Slot(SlotXResolution); }
		}

		public int YResolution
		{
			get { return Slot(SlotYResolution); }
		}

		public int Orientation
		{
			get { return Slot(SlotOrientation); }
		}

		public int Flip
		{
			get { return Slot(SlotFlip); }
		}

		public float RawColorScalingNoHL
		{
			get { return BitConverter.ToSingle(BitConverter.GetBytes(Slot(SlotRawColorScalingNoHL)), 0); }
			set { info[offset + SlotRawColorScalingNoHL] = BitConverter.ToInt32(BitConverter.GetBytes(value), 0); }
		}

		/// <summary>The engine's info array itself (not a copy), as the engine's readers and the raw converter take it.</summary>
		public int[] InfoBuffer
		{
			get { return info; }
		}

		public float[] RgbwCoords { get; private set; }

		public int[] ExifBuffer { get; internal set; }

		public int[] GpsBuffer { get; internal set; }

		/// <summary>The ICC profile embedded in the file, null when there is none.</summary>
		public byte[] IccProfile { get; internal set; }

		public int IccProfileLength
		{
			get { return IccProfile == null ? 0 : IccProfile.Length; }
		}

		/// <summary>The IPTC-IIM records embedded in the file, null when there are none.</summary>
		public byte[] IptcBuffer { get; internal set; }

		public int IptcLen
		{
			get { return IptcBuffer == null ? 0 : IptcBuffer.Length; }
		}

		public ExifDetails ExifInfo { get; private set; }

		public void Dispose()
		{
			if (disposed)
			{
				return;
			}
			disposed = true;
			ExifBuffer = null;
			GpsBuffer = null;
			IccProfile = null;
			IptcBuffer = null;
			ExifInfo.LensInfo = null;
		}
	}
}
