// Stand-in for the native image engine's Radiance reader and writer, which cannot be had here:
// .hdr files of RGBE pixels, header lines, a resolution line, then flat or run-length encoded
// scanlines.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace AldeFen
{
	internal static class RadianceCodec
	{
		/// <summary>
		/// The pixels of a Radiance file as RGBE bytes, rows from the top, turned upright from the
		/// order its resolution line gives. A file that is not Radiance or is cut short throws
		/// InvalidDataException or EndOfStreamException.
		/// </summary>
		public static byte[] Read(string fileName, out int width, out int height)
		{
			byte[] data = File.ReadAllBytes(fileName);
			int pos = 0;
			string first = Line(data, ref pos);
			if (!first.StartsWith("#?RADIANCE") && !first.StartsWith("#?RGBE"))
			{
				throw new InvalidDataException("Not a Radiance file");
			}
			string line;
			while ((line = Line(data, ref pos)).Length > 0)
			{
				if (line.StartsWith("FORMAT=") && line != "FORMAT=32-bit_rle_rgbe" && line != "FORMAT=32-bit_rle_xyze")
				{
					throw new InvalidDataException("Radiance format " + line.Substring(7));
				}
			}
			string[] t = Line(data, ref pos).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			int outer, inner;
			if (t.Length != 4 || t[0].Length != 2 || t[2].Length != 2
				|| !int.TryParse(t[1], NumberStyles.None, CultureInfo.InvariantCulture, out outer)
				|| !int.TryParse(t[3], NumberStyles.None, CultureInfo.InvariantCulture, out inner)
				|| outer <= 0 || inner <= 0 || char.ToUpperInvariant(t[0][1]) == char.ToUpperInvariant(t[2][1]))
			{
				throw new InvalidDataException("Broken Radiance resolution line");
			}
			bool yOuter = t[0][1] == 'Y';
			width = yOuter ? inner : outer;
			height = yOuter ? outer : inner;
			// "-Y" runs from the top down, "+X" from the left: the usual order.
			bool outerReversed = yOuter ? t[0][0] == '+' : t[0][0] == '-';
			bool innerReversed = yOuter ? t[2][0] == '-' : t[2][0] == '+';

			byte[] image = new byte[(long)width * height * 4];
			byte[] scanline = new byte[inner * 4];
			for (int i = 0; i < outer; i++)
			{
				ReadScanline(data, ref pos, scanline, inner);
				int a = outerReversed ? outer - 1 - i : i;
				for (int j = 0; j < inner; j++)
				{
					int b = innerReversed ? inner - 1 - j : j;
					int x = yOuter ? b : a;
					int y = yOuter ? a : b;
					Array.Copy(scanline, j * 4, image, ((long)y * width + x) * 4, 4);
				}
			}
			return image;
		}

		private static string Line(byte[] data, ref int pos)
		{
			int start = pos;
			while (pos < data.Length && data[pos] != '\n')
			{
				pos++;
			}
			if (pos >= data.Length)
			{
				throw new EndOfStreamException("The Radiance header is cut short");
			}
			string line = Encoding.GetEncoding("ISO-8859-1").GetString(data, start, pos - start).Trim();
			pos++;
			return line;
		}

		private static void ReadScanline(byte[] data, ref int pos, byte[] scanline, int length)
		{
			Need(data, pos, 4);
			bool rle = length >= 8 && length < 32768 && data[pos] == 2 && data[pos + 1] == 2 && ((data[pos + 2] << 8) | data[pos + 3]) == length && (data[pos + 2] & 0x80) == 0;
			if (rle)
			{
				pos += 4;
				for (int c = 0; c < 4; c++)
				{
					int x = 0;
					while (x < length)
					{
						Need(data, pos, 1);
						int n = data[pos++];
						if (n > 128)
						{
							n -= 128;
							Need(data, pos, 1);
							if (x + n > length)
							{
								throw new InvalidDataException("Broken Radiance scanline");
							}
							byte v = data[pos++];
							for (int k = 0; k < n; k++, x++)
							{
								scanline[x * 4 + c] = v;
							}
						}
						else
						{
							if (n == 0 || x + n > length)
							{
								throw new InvalidDataException("Broken Radiance scanline");
							}
							Need(data, pos, n);
							for (int k = 0; k < n; k++, x++)
							{
								scanline[x * 4 + c] = data[pos++];
							}
						}
					}
				}
				return;
			}
			// Flat pixels, where (1, 1, 1, n) repeats the previous pixel n times (shifted by 8 for
			// each repeat marker in a row).
			int shift = 0;
			int p = 0;
			while (p < length)
			{
				Need(data, pos, 4);
				if (data[pos] == 1 && data[pos + 1] == 1 && data[pos + 2] == 1)
				{
					if (p == 0)
					{
						throw new InvalidDataException("Broken Radiance scanline");
					}
					int count = data[pos + 3] << shift;
					for (int k = 0; k < count && p < length; k++, p++)
					{
						Array.Copy(scanline, (p - 1) * 4, scanline, p * 4, 4);
					}
					shift += 8;
				}
				else
				{
					Array.Copy(data, pos, scanline, p * 4, 4);
					p++;
					shift = 0;
				}
				pos += 4;
			}
		}

		private static void Need(byte[] data, int pos, int count)
		{
			if (pos + count > data.Length)
			{
				throw new EndOfStreamException("The Radiance file is cut short");
			}
		}

		/// <summary>
		/// Writes RGBE pixels (rows from the top) as a Radiance file with run-length encoded
		/// scanlines. primaries (xR, yR, xG, yG, xB, yB, xW, yW) are written when given.
		/// </summary>
		public static void Write(string fileName, int width, int height, byte[] rgbe, float[] primaries, string comment)
		{
			using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
			using (BufferedStream bs = new BufferedStream(fs, 1 << 16))
			{
				StringBuilder header = new StringBuilder("#?RADIANCE\n");
				if (!string.IsNullOrEmpty(comment))
				{
					header.Append("# ").Append(comment.Replace('\n', ' ')).Append('\n');
				}
				header.Append("FORMAT=32-bit_rle_rgbe\n");
				if (primaries != null && primaries.Length >= 8 && primaries[0] > 0)
				{
					header.Append("PRIMARIES=");
					for (int i = 0; i < 8; i++)
					{
						header.Append(primaries[i].ToString("0.####", CultureInfo.InvariantCulture)).Append(i < 7 ? " " : "\n");
					}
				}
				header.Append('\n').AppendFormat(CultureInfo.InvariantCulture, "-Y {0} +X {1}\n", height, width);
				byte[] h = Encoding.ASCII.GetBytes(header.ToString());
				bs.Write(h, 0, h.Length);

				bool rle = width >= 8 && width < 32768;
				byte[] component = new byte[width];
				for (int y = 0; y < height; y++)
				{
					long row = (long)y * width * 4;
					if (!rle)
					{
						bs.Write(rgbe, (int)row, width * 4);
						continue;
					}
					bs.WriteByte(2);
					bs.WriteByte(2);
					bs.WriteByte((byte)(width >> 8));
					bs.WriteByte((byte)width);
					for (int c = 0; c < 4; c++)
					{
						for (int x = 0; x < width; x++)
						{
							component[x] = rgbe[row + x * 4 + c];
						}
						WriteComponent(bs, component);
					}
				}
			}
		}

		/// <summary>Runs of 4 or more equal bytes as (128 + count, byte), the rest as (count, bytes).</summary>
		private static void WriteComponent(Stream s, byte[] data)
		{
			int n = data.Length;
			int x = 0;
			while (x < n)
			{
				// Find the next run of at least 4.
				int runStart = x;
				int runLength = 0;
				while (runStart < n)
				{
					runLength = 1;
					while (runStart + runLength < n && runLength < 127 && data[runStart + runLength] == data[runStart])
					{
						runLength++;
					}
					if (runLength >= 4)
					{
						break;
					}
					runStart += runLength;
				}
				if (runStart >= n)
				{
					runLength = 0;
				}
				// Bytes before the run go out as literals, 128 at most at a time.
				while (x < runStart)
				{
					int count = Math.Min(128, runStart - x);
					s.WriteByte((byte)count);
					s.Write(data, x, count);
					x += count;
				}
				if (runLength >= 4)
				{
					s.WriteByte((byte)(128 + runLength));
					s.WriteByte(data[runStart]);
					x = runStart + runLength;
				}
			}
		}
	}
}
