// Stand-in for the native image engine, which cannot be had here: how it reads what an image file
// tells about itself without decoding pixels. Headers and metadata blocks are read from the file:
// JPEG markers (frame, JFIF, EXIF, XMP, ICC, IPTC), TIFF directories (also the EXIF, GPS and
// thumbnail directories), PSD image resources, Radiance and OpenEXR headers. When a JPEG or TIFF
// header cannot be walked, System.Drawing is asked for size and resolution instead. Camera raw files are also identified by the raw converter (dcraw).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

using GarroLio;

namespace AldeFen
{
	internal sealed class ImageHeaderReader
	{
		/// <summary>No metadata block bigger than this is loaded (the ICC or IPTC data of a file).</summary>
		private const int MaxBlockLength = 16 << 20;

		public int Width;
		public int Height;
		public int SamplesPerPixel;
		public int BitsPerSample;
		public int XResolution;
		public int YResolution;
		public int Orientation;
		public long XmpOffset;
		public int XmpLength;
		/// <summary>The file holds camera raw data (a colour filter array or linear raw image).</summary>
		public bool RawData;
		public int RawWidth;
		public int RawHeight;
		public float[] RgbwCoords;
		public bool HasExif;
		public readonly int[] Exif = new int[ImageInfo.ExifLength];
		public int[] Gps;
		public byte[] Icc;
		public byte[] Iptc;
		public byte[] LensInfo;

		/// <summary>The file the stream reads, for a camera raw file, which the raw converter identifies.</summary>
		public string FileName;

		private readonly Stream stream;

		public ImageHeaderReader(Stream stream)
		{
			this.stream = stream;
		}

		/// <summary>
		/// Reads the file as the given format. False when the file is not of that format or its
		/// header is broken.
		/// </summary>
		public bool Read(EImageFormatType format)
		{
			bool ok;
			try
			{
				switch (format)
				{
					case EImageFormatType.Jpeg:
						ok = ReadJpeg();
						break;
					case EImageFormatType.Tiff:
						ok = ReadTiffFile();
						break;
					case EImageFormatType.Raw:
						return ReadRaw();
					case EImageFormatType.Psd8:
						ok = ReadPsd();
						break;
					case EImageFormatType.Hdr:
						return ReadRadiance();
					case EImageFormatType.Exr:
						return ReadExr();
					default:
						return false;
				}
			}
			catch (EndOfStreamException)
			{
				ok = false;
			}
			catch (InvalidDataException)
			{
				ok = false;
			}
			if (!ok && format != EImageFormatType.Psd8)
			{
				ok = ReadThroughSystemDrawing(format);
			}
			return ok && Width > 0 && Height > 0;
		}

		/// <summary>Reads the file as a TIFF structure only, with no other way tried.</summary>
		public bool ReadTiffStructure()
		{
			try
			{
				return ReadTiffFile() && Width > 0 && Height > 0;
			}
			catch (EndOfStreamException)
			{
				return false;
			}
			catch (InvalidDataException)
			{
				return false;
			}
		}

		/// <summary>The info array of ImageInfo (layout there) for what was read.</summary>
		public int[] ToInfoArray(EImageFormatType format)
		{
			int[] info = new int[ImageInfo.InfoLength];
			info[ImageInfo.SlotWidth] = Width;
			info[ImageInfo.SlotHeight] = Height;
			info[ImageInfo.SlotSamplesPerPixel] = SamplesPerPixel;
			info[ImageInfo.SlotRawMarker] = RawData ? ImageInfo.RawDataMarker : 0;
			info[ImageInfo.SlotBitsPerSample] = BitsPerSample;
			info[ImageInfo.SlotXResolution] = XResolution;
			info[ImageInfo.SlotYResolution] = YResolution;
			info[ImageInfo.SlotOrientation] = Orientation;
			info[ImageInfo.SlotFlip] = FlipOfOrientation(Orientation);
			if (XmpLength > 0 && XmpOffset > 0 && XmpOffset <= int.MaxValue)
			{
				info[ImageInfo.SlotXmpOffset] = (int)XmpOffset;
				info[ImageInfo.SlotXmpLength] = XmpLength;
			}
			info[ImageInfo.SlotFormat] = (int)format;
			return info;
		}

		public ImageInfo ToImageInfo(EImageFormatType format)
		{
			ImageInfo info = new ImageInfo(ToInfoArray(format), 0, format, RgbwCoords);
			info.ExifBuffer = Exif;
			info.GpsBuffer = Gps;
			info.IccProfile = Icc;
			info.IptcBuffer = Iptc;
			info.ExifInfo.LensInfo = LensInfo;
			return info;
		}

		/// <summary>
		/// The turn code (ImageInfo slot 15) of an EXIF orientation: 1 - 8 give 0, 1, 3, 2, 4, 6,
		/// 7, 5; anything else 0.
		/// </summary>
		public static int FlipOfOrientation(int orientation)
		{
			if (orientation < 1 || orientation > 8)
			{
				return 0;
			}
			return "50132467"[orientation & 7] - '0';
		}

		#region Reading bytes

		private byte[] ReadAt(long offset, int count)
		{
			if (offset < 0 || count < 0 || offset + count > stream.Length)
			{
				throw new EndOfStreamException();
			}
			byte[] buffer = new byte[count];
			stream.Seek(offset, SeekOrigin.Begin);
			int done = 0;
			while (done < count)
			{
				int n = stream.Read(buffer, done, count - done);
				if (n <= 0)
				{
					throw new EndOfStreamException();
				}
				done += n;
			}
			return buffer;
		}

		private static int U16BE(byte[] b, int i)
		{
			return (b[i] << 8) | b[i + 1];
		}

		private static uint U32BE(byte[] b, int i)
		{
			return ((uint)b[i] << 24) | ((uint)b[i + 1] << 16) | ((uint)b[i + 2] << 8) | b[i + 3];
		}

		private static int U16LE(byte[] b, int i)
		{
			return b[i] | (b[i + 1] << 8);
		}

		private static int S32LE(byte[] b, int i)
		{
			return b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24);
		}

		private static bool StartsWith(byte[] b, string text)
		{
			if (b.Length < text.Length)
			{
				return false;
			}
			for (int i = 0; i < text.Length; i++)
			{
				if (b[i] != (byte)text[i])
				{
					return false;
				}
			}
			return true;
		}

		private static int DotsPerInch(double value, bool perCentimetre)
		{
			return (int)Math.Round(perCentimetre ? value * 2.54 : value);
		}

		#endregion

		#region JPEG

		private bool ReadJpeg()
		{
			byte[] soi = ReadAt(0, 2);
			if (soi[0] != 0xFF || soi[1] != 0xD8)
			{
				return false;
			}
			bool haveFrame = false;
			int jfifUnits = 0, jfifX = 0, jfifY = 0;
			SortedDictionary<int, byte[]> iccChunks = new SortedDictionary<int, byte[]>();
			long pos = 2;
			while (pos + 4 <= stream.Length)
			{
				byte[] m = ReadAt(pos, 2);
				if (m[0] != 0xFF)
				{
					break;
				}
				int marker = m[1];
				if (marker == 0xFF)
				{
					pos++;
					continue;
				}
				if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8))
				{
					pos += 2;
					continue;
				}
				if (marker == 0xD9 || marker == 0xDA)
				{
					break;
				}
				int segmentLength = U16BE(ReadAt(pos + 2, 2), 0);
				if (segmentLength < 2)
				{
					break;
				}
				long data = pos + 4;
				int dataLength = segmentLength - 2;
				bool isFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
				if (isFrame && !haveFrame && dataLength >= 6)
				{
					byte[] f = ReadAt(data, 6);
					BitsPerSample = f[0];
					Height = U16BE(f, 1);
					Width = U16BE(f, 3);
					SamplesPerPixel = f[5];
					haveFrame = true;
				}
				else if (marker == 0xE0 && dataLength >= 12)
				{
					byte[] j = ReadAt(data, 12);
					if (StartsWith(j, "JFIF\0"))
					{
						jfifUnits = j[7];
						jfifX = U16BE(j, 8);
						jfifY = U16BE(j, 10);
					}
				}
				else if (marker == 0xE1 && dataLength > 6)
				{
					const string xmpSignature = "http://ns.adobe.com/xap/1.0/\0";
					byte[] head = ReadAt(data, Math.Min(dataLength, xmpSignature.Length));
					if (StartsWith(head, "Exif\0\0"))
					{
						ReadEmbeddedExif(data + 6, data + dataLength);
					}
					else if (StartsWith(head, xmpSignature) && XmpLength == 0)
					{
						XmpOffset = data + xmpSignature.Length;
						XmpLength = dataLength - xmpSignature.Length;
					}
				}
				else if (marker == 0xE2 && dataLength > 14)
				{
					byte[] head = ReadAt(data, 14);
					if (StartsWith(head, "ICC_PROFILE\0"))
					{
						iccChunks[head[12]] = ReadAt(data + 14, dataLength - 14);
					}
				}
				else if (marker == 0xED && dataLength > 14)
				{
					if (StartsWith(ReadAt(data, 14), "Photoshop 3.0\0"))
					{
						ReadPhotoshopResources(data + 14, dataLength - 14);
					}
				}
				pos = data + dataLength;
			}
			if (!haveFrame)
			{
				return false;
			}
			if (jfifUnits == 1 || jfifUnits == 2)
			{
				XResolution = DotsPerInch(jfifX, jfifUnits == 2);
				YResolution = DotsPerInch(jfifY, jfifUnits == 2);
			}
			if (iccChunks.Count > 0)
			{
				MemoryStream icc = new MemoryStream();
				foreach (byte[] chunk in iccChunks.Values)
				{
					icc.Write(chunk, 0, chunk.Length);
				}
				Icc = icc.ToArray();
			}
			return true;
		}

		#endregion

		#region TIFF directories

		private sealed class TiffEntry
		{
			public int Tag;
			public int Type;
			public long Count;
			/// <summary>Where the value is in the file.</summary>
			public long ValueOffset;
		}

		private bool littleEndian;

		private static int TypeSize(int type)
		{
			switch (type)
			{
				case 1: case 2: case 6: case 7:
					return 1;
				case 3: case 8:
					return 2;
				case 4: case 9: case 11: case 13:
					return 4;
				case 5: case 10: case 12:
					return 8;
				default:
					return 0;
			}
		}

		private uint U32(byte[] b, int i)
		{
			return littleEndian ? (uint)S32LE(b, i) : U32BE(b, i);
		}

		private int U16(byte[] b, int i)
		{
			return littleEndian ? U16LE(b, i) : U16BE(b, i);
		}

		/// <summary>The entries of the directory at ifdOffset (file offset) and the offset of the next one.</summary>
		private Dictionary<int, TiffEntry> ReadDirectory(long tiffBase, long ifdOffset, long limit, out long nextIfd)
		{
			Dictionary<int, TiffEntry> entries = new Dictionary<int, TiffEntry>();
			nextIfd = 0;
			if (ifdOffset <= tiffBase || ifdOffset + 2 > limit)
			{
				return entries;
			}
			int count = U16(ReadAt(ifdOffset, 2), 0);
			if (ifdOffset + 2 + count * 12L + 4 > limit)
			{
				count = (int)Math.Max(0, (limit - ifdOffset - 2) / 12);
			}
			byte[] table = ReadAt(ifdOffset + 2, count * 12);
			for (int i = 0; i < count; i++)
			{
				int at = i * 12;
				TiffEntry e = new TiffEntry();
				e.Tag = U16(table, at);
				e.Type = U16(table, at + 2);
				e.Count = U32(table, at + 4);
				int size = TypeSize(e.Type);
				if (size == 0)
				{
					continue;
				}
				e.ValueOffset = size * e.Count <= 4 ? ifdOffset + 2 + at + 8 : tiffBase + U32(table, at + 8);
				if (e.ValueOffset + size * e.Count > limit)
				{
					continue;
				}
				entries[e.Tag] = e;
			}
			if (ifdOffset + 2 + count * 12L + 4 <= limit)
			{
				uint next = U32(ReadAt(ifdOffset + 2 + count * 12L, 4), 0);
				nextIfd = next == 0 ? 0 : tiffBase + next;
			}
			return entries;
		}

		private long UInt(Dictionary<int, TiffEntry> ifd, int tag, int index, long missing)
		{
			TiffEntry e;
			if (!ifd.TryGetValue(tag, out e) || index >= e.Count)
			{
				return missing;
			}
			int size = TypeSize(e.Type);
			byte[] b = ReadAt(e.ValueOffset + index * size, size);
			switch (e.Type)
			{
				case 1: case 7:
					return b[0];
				case 6:
					return (sbyte)b[0];
				case 3:
					return U16(b, 0);
				case 8:
					return (short)U16(b, 0);
				case 4: case 13:
					return U32(b, 0);
				case 9:
					return (int)U32(b, 0);
				default:
					return missing;
			}
		}

		/// <summary>A rational value as numerator and denominator (signed for SRATIONAL).</summary>
		private bool Rational(Dictionary<int, TiffEntry> ifd, int tag, int index, out long numerator, out long denominator)
		{
			TiffEntry e;
			numerator = denominator = 0;
			if (!ifd.TryGetValue(tag, out e) || index >= e.Count)
			{
				return false;
			}
			if (e.Type != TiffDirectory.Rational && e.Type != TiffDirectory.SRational)
			{
				long value = UInt(ifd, tag, index, long.MinValue);
				if (value == long.MinValue)
				{
					return false;
				}
				numerator = value;
				denominator = 1;
				return true;
			}
			byte[] b = ReadAt(e.ValueOffset + index * 8, 8);
			numerator = e.Type == TiffDirectory.SRational ? (long)(int)U32(b, 0) : U32(b, 0);
			denominator = e.Type == TiffDirectory.SRational ? (long)(int)U32(b, 4) : U32(b, 4);
			return true;
		}

		private double RationalValue(Dictionary<int, TiffEntry> ifd, int tag)
		{
			long n, d;
			if (!Rational(ifd, tag, 0, out n, out d) || d == 0)
			{
				return 0;
			}
			return (double)n / d;
		}

		private byte[] Block(Dictionary<int, TiffEntry> ifd, int tag)
		{
			TiffEntry e;
			if (!ifd.TryGetValue(tag, out e))
			{
				return null;
			}
			long length = TypeSize(e.Type) * e.Count;
			if (length <= 0 || length > MaxBlockLength)
			{
				return null;
			}
			return ReadAt(e.ValueOffset, (int)length);
		}

		private string Ascii(Dictionary<int, TiffEntry> ifd, int tag)
		{
			byte[] b = Block(ifd, tag);
			if (b == null)
			{
				return null;
			}
			int end = Array.IndexOf(b, (byte)0);
			string s = Encoding.GetEncoding("ISO-8859-1").GetString(b, 0, end < 0 ? b.Length : end).Trim();
			return s.Length == 0 ? null : s;
		}

		private bool ReadTiffFile()
		{
			return ReadTiffMetadata(0, stream.Length, true);
		}

		/// <summary>
		/// Reads a TIFF structure starting at tiffBase: a TIFF file (isImageFile) or the EXIF block
		/// of another format.
		/// </summary>
		private bool ReadTiffMetadata(long tiffBase, long limit, bool isImageFile)
		{
			byte[] header = ReadAt(tiffBase, 8);
			if (header[0] == 'I' && header[1] == 'I')
			{
				littleEndian = true;
			}
			else if (header[0] == 'M' && header[1] == 'M')
			{
				littleEndian = false;
			}
			else
			{
				return false;
			}
			int magic = U16(header, 2);
			// 42 is TIFF; camera raw files built like TIFF use their own numbers (Olympus, Panasonic).
			if (magic != 42 && !(isImageFile && (magic == 0x4F52 || magic == 0x5352 || magic == 0x55)))
			{
				return false;
			}
			long next;
			Dictionary<int, TiffEntry> ifd0 = ReadDirectory(tiffBase, tiffBase + U32(header, 4), limit, out next);
			if (ifd0.Count == 0)
			{
				return false;
			}

			int orientation = (int)UInt(ifd0, 274, 0, 0);
			if (orientation >= 1 && orientation <= 8)
			{
				Orientation = orientation;
			}
			bool perCentimetre = UInt(ifd0, 296, 0, 2) == 3;
			double xResolution = RationalValue(ifd0, 282);
			double yResolution = RationalValue(ifd0, 283);
			if (xResolution > 0 && XResolution == 0)
			{
				XResolution = DotsPerInch(xResolution, perCentimetre);
				YResolution = DotsPerInch(yResolution > 0 ? yResolution : xResolution, perCentimetre);
			}

			if (isImageFile)
			{
				Width = (int)UInt(ifd0, 256, 0, 0);
				Height = (int)UInt(ifd0, 257, 0, 0);
				SamplesPerPixel = (int)UInt(ifd0, 277, 0, 1);
				BitsPerSample = (int)UInt(ifd0, 258, 0, 1);
				TiffEntry xmp;
				if (ifd0.TryGetValue(700, out xmp) && xmp.Count > 0 && xmp.Count <= int.MaxValue)
				{
					XmpOffset = xmp.ValueOffset;
					XmpLength = (int)xmp.Count;
				}
				byte[] iptc = Block(ifd0, 33723);
				if (iptc != null)
				{
					Iptc = iptc;
				}
				byte[] icc = Block(ifd0, 34675);
				if (icc != null)
				{
					Icc = icc;
				}
				FindRawData(tiffBase, limit, ifd0, next);
			}

			long exifOffset = UInt(ifd0, 34665, 0, 0);
			if (exifOffset > 0)
			{
				long unused;
				ReadExifDirectory(ReadDirectory(tiffBase, tiffBase + exifOffset, limit, out unused));
			}
			long gpsOffset = UInt(ifd0, 34853, 0, 0);
			if (gpsOffset > 0)
			{
				long unused;
				ReadGpsDirectory(ReadDirectory(tiffBase, tiffBase + gpsOffset, limit, out unused));
			}
			if (next > 0)
			{
				long unused;
				Dictionary<int, TiffEntry> ifd1 = ReadDirectory(tiffBase, next, limit, out unused);
				long thumbOffset = UInt(ifd1, 513, 0, 0);
				long thumbLength = UInt(ifd1, 514, 0, 0);
				if (thumbOffset > 0 && thumbLength > 0 && tiffBase + thumbOffset + thumbLength <= limit && tiffBase + thumbOffset <= int.MaxValue)
				{
					Exif[ImageInfo.ExifThumbnailOffset] = (int)(tiffBase + thumbOffset);
					Exif[ImageInfo.ExifThumbnailLength] = (int)thumbLength;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads the EXIF block of another format; a broken block is passed over, so the image
		/// itself is still read.
		/// </summary>
		private void ReadEmbeddedExif(long tiffBase, long limit)
		{
			try
			{
				ReadTiffMetadata(tiffBase, limit, false);
			}
			catch (EndOfStreamException)
			{
			}
			catch (InvalidDataException)
			{
			}
		}

		private void ReadExifDirectory(Dictionary<int, TiffEntry> exif)
		{
			if (exif.Count == 0)
			{
				return;
			}
			HasExif = true;
			long n, d;
			if (Rational(exif, 33434, 0, out n, out d))
			{
				Exif[0] = unchecked((int)n);
				Exif[1] = unchecked((int)d);
			}
			if (Rational(exif, 33437, 0, out n, out d))
			{
				Exif[2] = unchecked((int)n);
				Exif[3] = unchecked((int)d);
			}
			if (Rational(exif, 37380, 0, out n, out d))
			{
				Exif[4] = unchecked((int)n);
				Exif[6] = unchecked((int)d);
			}
			Exif[5] = (int)UInt(exif, 34855, 0, 0);
			if (Rational(exif, 37386, 0, out n, out d))
			{
				Exif[7] = unchecked((int)n);
				Exif[8] = unchecked((int)d);
			}
			Exif[9] = (int)UInt(exif, 37385, 0, 0);
			string lens = Ascii(exif, 42036);
			if (lens != null)
			{
				byte[] chars = Encoding.GetEncoding("ISO-8859-1").GetBytes(lens);
				LensInfo = new byte[Math.Min(chars.Length, 63) + 1];
				Array.Copy(chars, LensInfo, LensInfo.Length - 1);
			}
		}

		private void ReadGpsDirectory(Dictionary<int, TiffEntry> gps)
		{
			if (!gps.ContainsKey(2) && !gps.ContainsKey(4))
			{
				return;
			}
			int[] g = new int[ImageInfo.GpsLength];
			string latitudeRef = Ascii(gps, 1);
			string longitudeRef = Ascii(gps, 3);
			g[0] = latitudeRef != null ? latitudeRef[0] : 0;
			g[7] = longitudeRef != null ? longitudeRef[0] : 0;
			for (int i = 0; i < 3; i++)
			{
				long n, d;
				if (Rational(gps, 2, i, out n, out d))
				{
					g[1 + 2 * i] = unchecked((int)n);
					g[2 + 2 * i] = unchecked((int)d);
				}
				if (Rational(gps, 4, i, out n, out d))
				{
					g[8 + 2 * i] = unchecked((int)n);
					g[9 + 2 * i] = unchecked((int)d);
				}
			}
			g[14] = (int)UInt(gps, 5, 0, 0);
			long an, ad;
			if (Rational(gps, 6, 0, out an, out ad))
			{
				g[15] = unchecked((int)an);
				g[16] = unchecked((int)ad);
			}
			Gps = g;
		}

		/// <summary>
		/// Looks through the image directories and their sub-directories for camera raw data: a
		/// DNG version tag, or an image whose photometric interpretation is a colour filter array
		/// (32803) or linear raw (34892). The largest such image gives the sensor size.
		/// </summary>
		private void FindRawData(long tiffBase, long limit, Dictionary<int, TiffEntry> ifd0, long next)
		{
			if (ifd0.ContainsKey(50706))
			{
				RawData = true;
			}
			Queue<Dictionary<int, TiffEntry>> pending = new Queue<Dictionary<int, TiffEntry>>();
			HashSet<long> seen = new HashSet<long>();
			pending.Enqueue(ifd0);
			while (next > 0 && seen.Add(next) && seen.Count < 16)
			{
				pending.Enqueue(ReadDirectory(tiffBase, next, limit, out next));
			}
			while (pending.Count > 0 && seen.Count < 64)
			{
				Dictionary<int, TiffEntry> ifd = pending.Dequeue();
				long photometric = UInt(ifd, 262, 0, -1);
				if (photometric == 32803 || photometric == 34892)
				{
					RawData = true;
					int w = (int)UInt(ifd, 256, 0, 0);
					int h = (int)UInt(ifd, 257, 0, 0);
					if ((long)w * h > (long)RawWidth * RawHeight)
					{
						RawWidth = w;
						RawHeight = h;
					}
				}
				TiffEntry sub;
				if (ifd.TryGetValue(330, out sub))
				{
					for (int i = 0; i < sub.Count && i < 8; i++)
					{
						long offset = tiffBase + UInt(ifd, 330, i, 0);
						long unused;
						if (seen.Add(offset))
						{
							pending.Enqueue(ReadDirectory(tiffBase, offset, limit, out unused));
						}
					}
				}
			}
			if (RawData && RawWidth == 0)
			{
				RawWidth = Width;
				RawHeight = Height;
			}
		}

		#endregion

		/// <summary>
		/// Camera raw: metadata from the file's TIFF structure where it has one; the size from the
		/// raw converter (dcraw, which converts it; else the largest raw image of the TIFF
		/// structure), which also gives exposure values when the file has no EXIF block it can
		/// read. The converter gives 16-bit RGB at the sensor size; width and height are told as
		/// shown, swapped for a quarter turn (flip 5, 6), which PhotoImage undoes before converting.
		/// </summary>
		private bool ReadRaw()
		{
			bool tiff = false;
			try
			{
				tiff = ReadTiffFile() && RawData;
			}
			catch (EndOfStreamException)
			{
			}
			catch (InvalidDataException)
			{
			}
			if (IdentifyRaw())
			{
				RawData = true;
			}
			else if (!tiff)
			{
				return false;
			}
			int flip = FlipOfOrientation(Orientation);
			bool quarter = flip == EOrientation.Rotate270CW || flip == EOrientation.Rotate90CW;
			Width = quarter ? RawHeight : RawWidth;
			Height = quarter ? RawWidth : RawHeight;
			SamplesPerPixel = 3;
			BitsPerSample = 16;
			XResolution = RawWidth;
			YResolution = RawHeight;
			return Width > 0 && Height > 0;
		}

		/// <summary>What dcraw -i -v tells of the file: its image size, and its exposure when no EXIF was read. False when dcraw is missing or does not know the file.</summary>
		private bool IdentifyRaw()
		{
			if (string.IsNullOrEmpty(FileName))
			{
				return false;
			}
			byte[] output;
			string errors;
			try
			{
				if (ExternalTool.Run(ExternalTool.RawConverter, new[] { "-i", "-v", ExternalTool.LocalPath(FileName) }, null, out output, out errors) != 0)
				{
					return false;
				}
			}
			catch (FileNotFoundException)
			{
				return false;
			}
			bool haveSize = false;
			int[] exif = new int[10];
			foreach (string line in Encoding.ASCII.GetString(output).Split('\n'))
			{
				int colon = line.IndexOf(':');
				if (colon < 0)
				{
					continue;
				}
				string key = line.Substring(0, colon).Trim();
				string value = line.Substring(colon + 1).Trim();
				double number;
				switch (key)
				{
					case "Image size":
						string[] size = value.Split('x');
						int w, h;
						if (size.Length == 2 && int.TryParse(size[0].Trim(), out w) && int.TryParse(size[1].Trim(), out h) && w > 0 && h > 0)
						{
							RawWidth = w;
							RawHeight = h;
							haveSize = true;
						}
						break;
					case "ISO speed":
						if (Number(value, out number))
						{
							exif[5] = (int)Math.Round(number);
						}
						break;
					case "Shutter":
						bool inverse = value.StartsWith("1/");
						if (Number(inverse ? value.Substring(2) : value, out number) && number > 0)
						{
							exif[0] = inverse ? 10 : (int)Math.Round(number * 10);
							exif[1] = inverse ? (int)Math.Round(number * 10) : 10;
						}
						break;
					case "Aperture":
						if (Number(value.TrimStart('f', '/'), out number) && number > 0)
						{
							exif[2] = (int)Math.Round(number * 10);
							exif[3] = 10;
						}
						break;
					case "Focal length":
						if (Number(value, out number) && number > 0)
						{
							exif[7] = (int)Math.Round(number * 10);
							exif[8] = 10;
						}
						break;
				}
			}
			if (haveSize && !HasExif && (exif[1] > 0 || exif[3] > 0 || exif[5] > 0))
			{
				HasExif = true;
				Array.Copy(exif, Exif, exif.Length);
			}
			return haveSize;
		}

		/// <summary>The number a value of dcraw starts with ("125.0 sec", "8.0").</summary>
		private static bool Number(string text, out double number)
		{
			int end = 0;
			while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.'))
			{
				end++;
			}
			return double.TryParse(text.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
		}

		#region Photoshop

		private bool ReadPsd()
		{
			byte[] h = ReadAt(0, 26);
			int version = U16BE(h, 4);
			if (!StartsWith(h, "8BPS") || (version != 1 && version != 2))
			{
				return false;
			}
			SamplesPerPixel = U16BE(h, 12);
			Height = (int)U32BE(h, 14);
			Width = (int)U32BE(h, 18);
			BitsPerSample = U16BE(h, 22);
			long pos = 26;
			pos += 4 + U32BE(ReadAt(pos, 4), 0);
			long resourcesLength = U32BE(ReadAt(pos, 4), 0);
			ReadPhotoshopResources(pos + 4, resourcesLength);
			return true;
		}

		/// <summary>Reads the image resource blocks ("8BIM") of a PSD file or a JPEG APP13 segment.</summary>
		private void ReadPhotoshopResources(long start, long length)
		{
			long end = Math.Min(start + length, stream.Length);
			long pos = start;
			while (pos + 12 <= end)
			{
				byte[] head = ReadAt(pos, 7);
				if (!StartsWith(head, "8BIM"))
				{
					break;
				}
				int id = U16BE(head, 4);
				int nameLength = 1 + head[6];
				if (nameLength % 2 != 0)
				{
					nameLength++;
				}
				long sizeAt = pos + 6 + nameLength;
				if (sizeAt + 4 > end)
				{
					break;
				}
				long size = U32BE(ReadAt(sizeAt, 4), 0);
				long data = sizeAt + 4;
				if (data + size > end)
				{
					break;
				}
				switch (id)
				{
					case 0x03ED:
						if (size >= 16)
						{
							byte[] r = ReadAt(data, 16);
							XResolution = DotsPerInch(U32BE(r, 0) / 65536.0, U16BE(r, 4) == 2);
							YResolution = DotsPerInch(U32BE(r, 8) / 65536.0, U16BE(r, 12) == 2);
						}
						break;
					case 0x0404:
						if (size > 0 && size <= MaxBlockLength)
						{
							Iptc = ReadAt(data, (int)size);
						}
						break;
					case 0x040F:
						if (size > 0 && size <= MaxBlockLength)
						{
							Icc = ReadAt(data, (int)size);
						}
						break;
					case 0x0422:
						if (size > 8)
						{
							ReadEmbeddedExif(data, data + size);
						}
						break;
					case 0x0424:
						if (size > 0 && size <= int.MaxValue)
						{
							XmpOffset = data;
							XmpLength = (int)size;
						}
						break;
				}
				pos = data + size + (size % 2);
			}
		}

		#endregion

		#region System.Drawing

		private bool ReadThroughSystemDrawing(EImageFormatType format)
		{
			try
			{
				stream.Seek(0, SeekOrigin.Begin);
				using (Image image = Image.FromStream(stream, false, false))
				{
					// A file of another format than the one asked for is not taken.
					ImageFormat expected = format == EImageFormatType.Jpeg ? ImageFormat.Jpeg : ImageFormat.Tiff;
					if (!image.RawFormat.Equals(expected))
					{
						return false;
					}
					Width = image.Width;
					Height = image.Height;
					XResolution = (int)Math.Round(image.HorizontalResolution);
					YResolution = (int)Math.Round(image.VerticalResolution);
					PixelFormat pf = image.PixelFormat;
					int bits = Image.GetPixelFormatSize(pf);
					if ((pf & PixelFormat.Indexed) != 0)
					{
						SamplesPerPixel = 3;
						BitsPerSample = 8;
					}
					else if (pf == PixelFormat.Format16bppGrayScale)
					{
						SamplesPerPixel = 1;
						BitsPerSample = 16;
					}
					else
					{
						SamplesPerPixel = Image.IsAlphaPixelFormat(pf) ? 4 : 3;
						BitsPerSample = bits >= 48 ? 16 : 8;
					}
					return true;
				}
			}
			catch (ArgumentException)
			{
				return false;
			}
			catch (OutOfMemoryException)
			{
				// GDI+ reports a format it cannot read as out of memory.
				return false;
			}
			catch (System.Runtime.InteropServices.ExternalException)
			{
				return false;
			}
		}

		#endregion

		#region Radiance and OpenEXR

		private bool ReadRadiance()
		{
			int headerLength = (int)Math.Min(stream.Length, 65536);
			byte[] bytes = ReadAt(0, headerLength);
			string text = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
			if (!text.StartsWith("#?RADIANCE") && !text.StartsWith("#?RGBE"))
			{
				return false;
			}
			string[] lines = text.Split('\n');
			int i = 1;
			for (; i < lines.Length && lines[i].Trim().Length > 0; i++)
			{
				string line = lines[i].Trim();
				if (line.StartsWith("PRIMARIES="))
				{
					string[] values = line.Substring(10).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (values.Length == 8)
					{
						float[] coords = new float[8];
						bool ok = true;
						for (int k = 0; k < 8 && ok; k++)
						{
							ok = float.TryParse(values[k], NumberStyles.Float, CultureInfo.InvariantCulture, out coords[k]);
						}
						if (ok)
						{
							RgbwCoords = coords;
						}
					}
				}
				else if (line.StartsWith("FORMAT=") && line != "FORMAT=32-bit_rle_rgbe" && line != "FORMAT=32-bit_rle_xyze")
				{
					return false;
				}
			}
			// The line after the empty one is the resolution, e.g. "-Y 768 +X 512".
			if (i + 1 >= lines.Length)
			{
				return false;
			}
			string[] t = lines[i + 1].Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			int first, second;
			if (t.Length != 4 || t[0].Length != 2 || t[2].Length != 2
				|| !int.TryParse(t[1], NumberStyles.None, CultureInfo.InvariantCulture, out first)
				|| !int.TryParse(t[3], NumberStyles.None, CultureInfo.InvariantCulture, out second))
			{
				return false;
			}
			string axes = t[0] + t[2];
			// Orientation as EXIF numbers it: "-Y +X" is the standard top-down, left-to-right one.
			string[] orders = { "-Y+X", "-Y-X", "+Y-X", "+Y+X", "+X-Y", "-X-Y", "-X+Y", "+X+Y" };
			int order = Array.IndexOf(orders, axes);
			if (order < 0)
			{
				return false;
			}
			bool yFirst = axes[1] == 'Y';
			Height = yFirst ? first : second;
			Width = yFirst ? second : first;
			Orientation = order + 1;
			SamplesPerPixel = 3;
			BitsPerSample = 32;
			return true;
		}

		private bool ReadExr()
		{
			byte[] h = ReadAt(0, 8);
			if (S32LE(h, 0) != 20000630)
			{
				return false;
			}
			long pos = 8;
			int channels = 0;
			bool hasRgb = false;
			int colourChannels = 0;
			while (true)
			{
				string name = ReadCString(ref pos);
				if (name.Length == 0)
				{
					break;
				}
				string type = ReadCString(ref pos);
				int size = S32LE(ReadAt(pos, 4), 0);
				pos += 4;
				if (size < 0 || pos + size > stream.Length)
				{
					return false;
				}
				if (name == "dataWindow" && type == "box2i" && size == 16)
				{
					byte[] box = ReadAt(pos, 16);
					Width = S32LE(box, 8) - S32LE(box, 0) + 1;
					Height = S32LE(box, 12) - S32LE(box, 4) + 1;
				}
				else if (name == "channels" && type == "chlist")
				{
					long at = pos;
					while (at < pos + size)
					{
						string channel = ReadCString(ref at);
						if (channel.Length == 0)
						{
							break;
						}
						at += 16;
						channels++;
						string last = channel.Substring(channel.LastIndexOf('.') + 1);
						if (last == "R" || last == "G" || last == "B")
						{
							colourChannels++;
						}
					}
					hasRgb = colourChannels >= 3;
				}
				pos += size;
			}
			SamplesPerPixel = hasRgb ? 3 : channels;
			BitsPerSample = 32;
			return channels > 0;
		}

		private string ReadCString(ref long pos)
		{
			StringBuilder sb = new StringBuilder();
			while (sb.Length < 256)
			{
				byte b = ReadAt(pos, 1)[0];
				pos++;
				if (b == 0)
				{
					return sb.ToString();
				}
				sb.Append((char)b);
			}
			throw new InvalidDataException("Attribute name too long");
		}

		#endregion
	}
}
