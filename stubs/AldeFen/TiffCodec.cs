// Stand-in for the native image engine's TIFF writer, which cannot be had here (TIFF is read
// through ImageMagick). Writes uncompressed chunky TIFF with the metadata the engine carries over
// (resolution, ICC profile, EXIF, GPS, IPTC, XMP).
using System;
using System.IO;

namespace AldeFen
{
	/// <summary>
	/// Writes the raster as an uncompressed little-endian TIFF, 32-bit samples as floats: directory
	/// 0 is filled first with zero offsets so its size is known, then the EXIF, GPS and strip
	/// offsets are worked out from that size and added, the pixel data starts on an even offset,
	/// and rows go out in strips of at most 1 MiB, or one row when a row is longer.
	/// </summary>
	internal static class TiffCodec
	{
		/// <summary>
		/// Writes the raster as an uncompressed little-endian TIFF. dpi of 0 or less writes no
		/// resolution; null metadata is left out.
		/// </summary>
		public static void Write(string fileName, Raster image, int dpi, byte[] icc, int[] exif, int[] gps, byte[] iptc, byte[] xmp)
		{
			int spp = image.Channels;
			int bytes = image.Bits / 8;
			long rowBytes = (long)image.Width * spp * bytes;
			int rowsPerStrip = (int)Math.Max(1, Math.Min(image.Height, (1 << 20) / Math.Max(1, rowBytes)));
			int strips = (image.Height + rowsPerStrip - 1) / rowsPerStrip;

			TiffDirectory ifd = new TiffDirectory();
			ifd.AddLongs(254, 0);
			ifd.AddLongs(256, image.Width);
			ifd.AddLongs(257, image.Height);
			int[] bitsPerSample = new int[spp];
			int[] sampleFormat = new int[spp];
			for (int i = 0; i < spp; i++)
			{
				bitsPerSample[i] = image.Bits;
				sampleFormat[i] = image.Bits == 32 ? 3 : 1;
			}
			ifd.AddShorts(258, bitsPerSample);
			ifd.AddShorts(259, 1);
			ifd.AddShorts(262, spp >= 3 ? 2 : 1);
			long[] stripOffsets = new long[strips];
			long[] stripCounts = new long[strips];
			ifd.AddLongs(273, stripOffsets);
			ifd.AddShorts(277, spp);
			ifd.AddLongs(278, rowsPerStrip);
			ifd.AddLongs(279, stripCounts);
			if (dpi > 0)
			{
				ifd.AddRationals(282, false, dpi, 1);
				ifd.AddRationals(283, false, dpi, 1);
				ifd.AddShorts(296, 2);
			}
			ifd.AddShorts(284, 1);
			if (spp == 2 || spp == 4)
			{
				ifd.AddShorts(338, 2);
			}
			ifd.AddShorts(339, sampleFormat);
			if (xmp != null && xmp.Length > 0)
			{
				ifd.Add(700, TiffDirectory.Byte, xmp.Length, xmp);
			}
			if (iptc != null && iptc.Length > 0)
			{
				ifd.Add(33723, TiffDirectory.Undefined, iptc.Length, iptc);
			}
			if (icc != null && icc.Length > 0)
			{
				ifd.Add(34675, TiffDirectory.Undefined, icc.Length, icc);
			}
			TiffDirectory exifDir = TiffDirectory.Exif(exif);
			TiffDirectory gpsDir = TiffDirectory.Gps(gps);
			if (exifDir != null)
			{
				ifd.AddLongs(34665, 0);
			}
			if (gpsDir != null)
			{
				ifd.AddLongs(34853, 0);
			}

			// Header, directory 0 and its values, the EXIF and GPS directories, then the pixels.
			long at = 8 + ifd.Size;
			if (exifDir != null)
			{
				ifd.AddLongs(34665, at);
				at += exifDir.Size;
			}
			if (gpsDir != null)
			{
				ifd.AddLongs(34853, at);
				at += gpsDir.Size;
			}
			at += at & 1;
			for (int s = 0; s < strips; s++)
			{
				int rows = Math.Min(rowsPerStrip, image.Height - s * rowsPerStrip);
				stripOffsets[s] = at;
				stripCounts[s] = rows * rowBytes;
				at += stripCounts[s];
			}
			if (at > uint.MaxValue)
			{
				throw new NotSupportedException("Image too large for a TIFF file");
			}
			ifd.AddLongs(273, stripOffsets);
			ifd.AddLongs(279, stripCounts);

			using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
			{
				fs.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 }, 0, 8);
				byte[] b = ifd.ToBytes(8, 0);
				fs.Write(b, 0, b.Length);
				if (exifDir != null)
				{
					b = exifDir.ToBytes(fs.Position, 0);
					fs.Write(b, 0, b.Length);
				}
				if (gpsDir != null)
				{
					b = gpsDir.ToBytes(fs.Position, 0);
					fs.Write(b, 0, b.Length);
				}
				if ((fs.Position & 1) != 0)
				{
					fs.WriteByte(0);
				}
				byte[] row = new byte[rowBytes];
				for (int y = 0; y < image.Height; y++)
				{
					long start = (long)y * image.Width * spp;
					if (bytes == 1)
					{
						Array.Copy(image.Bytes, start, row, 0, rowBytes);
					}
					else if (bytes == 2)
					{
						Buffer.BlockCopy(image.Words, (int)(start * 2), row, 0, (int)rowBytes);
					}
					else
					{
						Buffer.BlockCopy(image.Floats, (int)(start * 4), row, 0, (int)rowBytes);
					}
					fs.Write(row, 0, row.Length);
				}
			}
		}
	}
}
