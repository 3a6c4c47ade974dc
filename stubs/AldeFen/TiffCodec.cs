// Stand-in for the native image engine's TIFF reader and writer, which cannot be had here.
// Reads baseline TIFF with 8 or 16-bit integer or 32-bit float samples (gray, RGB, palette, with
// or without alpha; strips or tiles; none, LZW, Deflate or PackBits compression; the horizontal
// and floating-point predictors). Writes uncompressed chunky TIFF with the metadata the engine
// carries over (resolution, ICC profile, EXIF, GPS, IPTC, XMP).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace AldeFen
{
	internal static class TiffCodec
	{
		private sealed class Field
		{
			public int Type;
			public long Count;
			public long Offset;
		}

		private sealed class Reader
		{
			public readonly byte[] Data;
			public readonly bool Little;

			public Reader(byte[] data)
			{
				Data = data;
				if (data.Length < 8)
				{
					throw new InvalidDataException("Not a TIFF file");
				}
				if (data[0] == 'I' && data[1] == 'I')
				{
					Little = true;
				}
				else if (data[0] != 'M' || data[1] != 'M')
				{
					throw new InvalidDataException("Not a TIFF file");
				}
				if (U16(2) != 42)
				{
					throw new InvalidDataException("Not a TIFF file");
				}
			}

			public void Need(long offset, long count)
			{
				if (offset < 0 || count < 0 || offset + count > Data.Length)
				{
					throw new EndOfStreamException("The TIFF file is cut short");
				}
			}

			public int U16(long i)
			{
				Need(i, 2);
				return Little ? Data[i] | (Data[i + 1] << 8) : (Data[i] << 8) | Data[i + 1];
			}

			public uint U32(long i)
			{
				Need(i, 4);
				return Little
					? (uint)(Data[i] | (Data[i + 1] << 8) | (Data[i + 2] << 16) | (Data[i + 3] << 24))
					: (uint)((Data[i] << 24) | (Data[i + 1] << 16) | (Data[i + 2] << 8) | Data[i + 3]);
			}

			public Dictionary<int, Field> Directory(long offset, out long next)
			{
				int count = U16(offset);
				Dictionary<int, Field> fields = new Dictionary<int, Field>();
				for (int i = 0; i < count; i++)
				{
					long at = offset + 2 + 12 * i;
					Field f = new Field();
					int tag = U16(at);
					f.Type = U16(at + 2);
					f.Count = U32(at + 4);
					int size = f.Type == 3 || f.Type == 8 ? 2 : f.Type == 4 || f.Type == 9 || f.Type == 11 || f.Type == 13 ? 4 : f.Type == 5 || f.Type == 10 || f.Type == 12 ? 8 : 1;
					f.Offset = size * f.Count <= 4 ? at + 8 : U32(at + 8);
					fields[tag] = f;
				}
				next = U32(offset + 2 + 12 * count);
				return fields;
			}

			public long[] Values(Dictionary<int, Field> ifd, int tag)
			{
				Field f;
				if (!ifd.TryGetValue(tag, out f))
				{
					return null;
				}
				if (f.Count > Data.Length)
				{
					throw new InvalidDataException("Broken TIFF directory");
				}
				long[] values = new long[f.Count];
				for (long i = 0; i < f.Count; i++)
				{
					switch (f.Type)
					{
						case 1: case 7:
							Need(f.Offset + i, 1);
							values[i] = Data[f.Offset + i];
							break;
						case 3:
							values[i] = U16(f.Offset + 2 * i);
							break;
						case 4: case 13:
							values[i] = U32(f.Offset + 4 * i);
							break;
						default:
							throw new NotSupportedException("TIFF field type " + f.Type);
					}
				}
				return values;
			}

			public long Value(Dictionary<int, Field> ifd, int tag, long missing)
			{
				long[] v = Values(ifd, tag);
				return v == null || v.Length == 0 ? missing : v[0];
			}
		}

		/// <summary>
		/// The image of the given page. A file that is not TIFF or is cut short throws
		/// InvalidDataException or EndOfStreamException; a kind of TIFF this reader does not
		/// decode throws NotSupportedException.
		/// </summary>
		public static Raster Read(string fileName, int page)
		{
			Reader r = new Reader(File.ReadAllBytes(fileName));
			long next;
			Dictionary<int, Field> ifd = r.Directory(r.U32(4), out next);
			for (int p = 0; p < page; p++)
			{
				if (next == 0)
				{
					throw new InvalidDataException("The TIFF file has no page " + page);
				}
				ifd = r.Directory(next, out next);
			}

			int width = (int)r.Value(ifd, 256, 0);
			int height = (int)r.Value(ifd, 257, 0);
			int spp = (int)r.Value(ifd, 277, 1);
			long[] bitsList = r.Values(ifd, 258);
			int bits = bitsList == null ? 1 : (int)bitsList[0];
			int compression = (int)r.Value(ifd, 259, 1);
			int photometric = (int)r.Value(ifd, 262, spp >= 3 ? 2 : 1);
			int planar = (int)r.Value(ifd, 284, 1);
			int predictor = (int)r.Value(ifd, 317, 1);
			int format = (int)r.Value(ifd, 339, 1);
			if (width <= 0 || height <= 0 || spp <= 0)
			{
				throw new InvalidDataException("Broken TIFF directory");
			}
			if (bitsList != null)
			{
				foreach (long b in bitsList)
				{
					if (b != bits)
					{
						throw new NotSupportedException("Samples of different sizes");
					}
				}
			}
			bool isFloat = format == 3;
			if (!(bits == 8 && !isFloat || bits == 16 && format == 1 || bits == 32 && isFloat))
			{
				throw new NotSupportedException(string.Format("{0}-bit samples of format {1}", bits, format));
			}
			if (photometric != 0 && photometric != 1 && photometric != 2 && !(photometric == 3 && bits == 8 && spp == 1))
			{
				throw new NotSupportedException("Photometric interpretation " + photometric);
			}
			if (compression != 1 && compression != 5 && compression != 8 && compression != 32946 && compression != 32773)
			{
				throw new NotSupportedException("TIFF compression " + compression);
			}

			int bytesPerSample = bits / 8;
			bool tiled = ifd.ContainsKey(322);
			int blockWidth = tiled ? (int)r.Value(ifd, 322, 0) : width;
			int blockHeight = tiled ? (int)r.Value(ifd, 323, 0) : (int)Math.Min(r.Value(ifd, 278, height), height);
			long[] offsets = r.Values(ifd, tiled ? 324 : 273);
			long[] counts = r.Values(ifd, tiled ? 325 : 279);
			if (blockWidth <= 0 || blockHeight <= 0 || offsets == null)
			{
				throw new InvalidDataException("Broken TIFF directory");
			}
			int across = (width + blockWidth - 1) / blockWidth;
			int down = (height + blockHeight - 1) / blockHeight;
			int planes = planar == 2 ? spp : 1;
			int samplesInBlockRow = blockWidth * (planar == 2 ? 1 : spp);
			int blockRowBytes = samplesInBlockRow * bytesPerSample;
			if ((long)across * down * planes > offsets.Length)
			{
				throw new InvalidDataException("Broken TIFF directory");
			}

			// Samples as they come, in the file's byte order, then turned into the raster.
			Raster raster = new Raster(width, height, spp, bits);
			byte[] block = new byte[(long)blockRowBytes * blockHeight];
			for (int plane = 0; plane < planes; plane++)
			{
				for (int by = 0; by < down; by++)
				{
					for (int bx = 0; bx < across; bx++)
					{
						int index = (plane * down + by) * across + bx;
						long count = counts != null && index < counts.Length ? counts[index] : (long)block.Length;
						r.Need(offsets[index], count);
						Array.Clear(block, 0, block.Length);
						int rows = tiled ? blockHeight : Math.Min(blockHeight, height - by * blockHeight);
						Decompress(compression, r.Data, offsets[index], count, block, (long)rows * blockRowBytes);
						Unpredict(predictor, block, rows, samplesInBlockRow, planar == 2 ? 1 : spp, bytesPerSample, r.Little);
						Place(raster, block, r.Little, plane, planar == 2, bx * blockWidth, by * blockHeight, blockWidth, rows, samplesInBlockRow, predictor == 3);
					}
				}
			}

			if (photometric == 0)
			{
				Invert(raster);
			}
			if (photometric == 3)
			{
				long[] map = r.Values(ifd, 320);
				if (map == null || map.Length < 3 * 256)
				{
					throw new InvalidDataException("Palette image without a colour map");
				}
				Raster rgb = new Raster(width, height, 3, 8);
				for (long i = 0; i < raster.Bytes.Length; i++)
				{
					int c = raster.Bytes[i];
					rgb.Bytes[3 * i] = (byte)(map[c] >> 8);
					rgb.Bytes[3 * i + 1] = (byte)(map[256 + c] >> 8);
					rgb.Bytes[3 * i + 2] = (byte)(map[512 + c] >> 8);
				}
				raster = rgb;
			}
			return raster;
		}

		private static void Decompress(int compression, byte[] data, long offset, long count, byte[] block, long expected)
		{
			switch (compression)
			{
				case 1:
					if (count < expected)
					{
						throw new EndOfStreamException("The TIFF file is cut short");
					}
					Array.Copy(data, offset, block, 0, expected);
					break;
				case 5:
					Lzw(data, offset, count, block, expected);
					break;
				case 8:
				case 32946:
					// A zlib stream: two header bytes, then deflate data.
					using (DeflateStream inflate = new DeflateStream(new MemoryStream(data, (int)offset + 2, (int)count - 2), CompressionMode.Decompress))
					{
						long done = 0;
						while (done < expected)
						{
							int n = inflate.Read(block, (int)done, (int)Math.Min(expected - done, 1 << 20));
							if (n <= 0)
							{
								throw new EndOfStreamException("The TIFF data is cut short");
							}
							done += n;
						}
					}
					break;
				case 32773:
					PackBits(data, offset, count, block, expected);
					break;
			}
		}

		private static void PackBits(byte[] data, long offset, long count, byte[] block, long expected)
		{
			long i = offset, end = offset + count, o = 0;
			while (o < expected)
			{
				if (i >= end)
				{
					throw new EndOfStreamException("The TIFF data is cut short");
				}
				int n = (sbyte)data[i++];
				if (n >= 0)
				{
					if (i + n + 1 > end)
					{
						throw new EndOfStreamException("The TIFF data is cut short");
					}
					for (int k = 0; k <= n && o < expected; k++)
					{
						block[o++] = data[i++];
					}
				}
				else if (n != -128)
				{
					if (i >= end)
					{
						throw new EndOfStreamException("The TIFF data is cut short");
					}
					byte b = data[i++];
					for (int k = 0; k <= -n && o < expected; k++)
					{
						block[o++] = b;
					}
				}
			}
		}

		private static void Lzw(byte[] data, long offset, long count, byte[] block, long expected)
		{
			int[] prefix = new int[4096];
			byte[] suffix = new byte[4096];
			byte[] first = new byte[4096];
			int[] length = new int[4096];
			for (int c = 0; c < 256; c++)
			{
				suffix[c] = first[c] = (byte)c;
				length[c] = 1;
				prefix[c] = -1;
			}
			long bitPos = offset * 8, bitEnd = (offset + count) * 8;
			int codeLength = 9, next = 258, old = -1;
			long o = 0;
			while (o < expected)
			{
				if (bitPos + codeLength > bitEnd)
				{
					throw new EndOfStreamException("The TIFF data is cut short");
				}
				int code = 0;
				for (int k = 0; k < codeLength; k++, bitPos++)
				{
					code = (code << 1) | ((data[bitPos >> 3] >> (7 - (int)(bitPos & 7))) & 1);
				}
				if (code == 257)
				{
					break;
				}
				if (code == 256)
				{
					codeLength = 9;
					next = 258;
					old = -1;
					continue;
				}
				int emit;
				if (old < 0)
				{
					if (code > 255)
					{
						throw new InvalidDataException("Broken LZW data");
					}
					emit = code;
				}
				else if (code < next)
				{
					emit = code;
					if (next < 4096)
					{
						prefix[next] = old;
						suffix[next] = first[code];
						first[next] = first[old];
						length[next] = length[old] + 1;
						next++;
					}
				}
				else if (code == next && next < 4096)
				{
					prefix[next] = old;
					suffix[next] = first[old];
					first[next] = first[old];
					length[next] = length[old] + 1;
					next++;
					emit = code;
				}
				else
				{
					throw new InvalidDataException("Broken LZW data");
				}
				// Written from its last byte back to its first.
				int len = length[emit];
				long at = o + len - 1;
				for (int c = emit; c >= 0; c = prefix[c], at--)
				{
					if (at < expected)
					{
						block[at] = suffix[c];
					}
				}
				o += len;
				old = code;
				if (next >= (1 << codeLength) - 1 && codeLength < 12)
				{
					codeLength++;
				}
			}
		}

		private static void Unpredict(int predictor, byte[] block, int rows, int rowSamples, int stride, int bytesPerSample, bool little)
		{
			if (predictor == 2)
			{
				for (int y = 0; y < rows; y++)
				{
					long row = (long)y * rowSamples * bytesPerSample;
					if (bytesPerSample == 1)
					{
						for (int i = stride; i < rowSamples; i++)
						{
							block[row + i] += block[row + i - stride];
						}
					}
					else if (bytesPerSample == 2)
					{
						for (int i = stride; i < rowSamples; i++)
						{
							long a = row + 2 * i, b = row + 2 * (i - stride);
							int sum = Get16(block, a, little) + Get16(block, b, little);
							Put16(block, a, sum, little);
						}
					}
					else
					{
						throw new NotSupportedException("Horizontal predictor on float samples");
					}
				}
			}
			else if (predictor == 3)
			{
				// Bytes differenced along the row, stored by significance: every sample's most
				// significant byte first. Put back as big-endian samples.
				int rowBytes = rowSamples * bytesPerSample;
				byte[] tmp = new byte[rowBytes];
				for (int y = 0; y < rows; y++)
				{
					long row = (long)y * rowBytes;
					for (int i = stride; i < rowBytes; i++)
					{
						block[row + i] += block[row + i - stride];
					}
					Array.Copy(block, row, tmp, 0, rowBytes);
					for (int s = 0; s < rowSamples; s++)
					{
						for (int k = 0; k < bytesPerSample; k++)
						{
							block[row + s * bytesPerSample + k] = tmp[k * rowSamples + s];
						}
					}
				}
			}
			else if (predictor != 1)
			{
				throw new NotSupportedException("TIFF predictor " + predictor);
			}
		}

		private static int Get16(byte[] b, long i, bool little)
		{
			return little ? b[i] | (b[i + 1] << 8) : (b[i] << 8) | b[i + 1];
		}

		private static void Put16(byte[] b, long i, int v, bool little)
		{
			if (little)
			{
				b[i] = (byte)v;
				b[i + 1] = (byte)(v >> 8);
			}
			else
			{
				b[i] = (byte)(v >> 8);
				b[i + 1] = (byte)v;
			}
		}

		private static unsafe void Place(Raster raster, byte[] block, bool little, int plane, bool planar, int x0, int y0, int blockWidth, int rows, int rowSamples, bool floatBigEndian)
		{
			int spp = raster.Channels;
			int bytes = raster.Bits / 8;
			int columns = Math.Min(blockWidth, raster.Width - x0);
			for (int y = 0; y < rows && y0 + y < raster.Height; y++)
			{
				long src = (long)y * rowSamples;
				long dst = ((long)(y0 + y) * raster.Width + x0) * spp;
				for (int x = 0; x < columns; x++)
				{
					for (int c = 0; c < (planar ? 1 : spp); c++)
					{
						long s = planar ? src + x : src + (long)x * spp + c;
						long d = planar ? dst + (long)x * spp + plane : dst + (long)x * spp + c;
						if (bytes == 1)
						{
							raster.Bytes[d] = block[s];
						}
						else if (bytes == 2)
						{
							raster.Words[d] = (ushort)Get16(block, 2 * s, little);
						}
						else
						{
							long i = 4 * s;
							bool big = floatBigEndian || !little;
							uint u = big
								? (uint)((block[i] << 24) | (block[i + 1] << 16) | (block[i + 2] << 8) | block[i + 3])
								: (uint)(block[i] | (block[i + 1] << 8) | (block[i + 2] << 16) | (block[i + 3] << 24));
							raster.Floats[d] = *(float*)&u;
						}
					}
				}
			}
		}

		private static void Invert(Raster raster)
		{
			if (raster.Bytes != null)
			{
				for (long i = 0; i < raster.Bytes.Length; i++)
				{
					raster.Bytes[i] = (byte)(255 - raster.Bytes[i]);
				}
			}
			else if (raster.Words != null)
			{
				for (long i = 0; i < raster.Words.Length; i++)
				{
					raster.Words[i] = (ushort)(65535 - raster.Words[i]);
				}
			}
			else
			{
				for (long i = 0; i < raster.Floats.Length; i++)
				{
					raster.Floats[i] = 1 - raster.Floats[i];
				}
			}
		}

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
