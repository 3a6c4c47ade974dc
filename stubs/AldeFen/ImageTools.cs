// Stand-in for parts of the native image engine, which cannot be had here: the pixels of a decoded
// image (Raster), RGBE pixel encoding, the outside programs the engine hands work on to
// (ImageMagick for PSD and OpenEXR, dcraw for camera raw files, exiftool for metadata), ICC colour
// profiles made from primaries, and the metadata blocks (EXIF, GPS, IPTC, ICC) written into JPEG
// and TIFF files.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace AldeFen
{
	/// <summary>
	/// A decoded image: rows from the top, samples of a pixel side by side in file order (RGB),
	/// no padding. 8-bit samples are bytes, 16-bit ushorts, 32-bit floats.
	/// </summary>
	internal sealed class Raster
	{
		public readonly int Width;
		public readonly int Height;
		public readonly int Channels;
		public readonly int Bits;
		public readonly byte[] Bytes;
		public readonly ushort[] Words;
		public readonly float[] Floats;

		public Raster(int width, int height, int channels, int bits)
		{
			if (width <= 0 || height <= 0 || channels <= 0)
			{
				throw new InvalidDataException(string.Format("Image of {0} x {1} pixels and {2} samples", width, height, channels));
			}
			Width = width;
			Height = height;
			Channels = channels;
			Bits = bits;
			long count = (long)width * height * channels;
			switch (bits)
			{
				case 8:
					Bytes = new byte[count];
					break;
				case 16:
					Words = new ushort[count];
					break;
				case 32:
					Floats = new float[count];
					break;
				default:
					throw new NotSupportedException(bits + " bits per sample");
			}
		}
	}

	/// <summary>Radiance RGBE pixels: three 8-bit mantissas sharing one exponent byte.</summary>
	internal static class Rgbe
	{
		/// <summary>Encodes one pixel into 4 bytes R, G, B, E.</summary>
		public static unsafe void FromFloat(float r, float g, float b, byte* rgbe)
		{
			float v = r > g ? r : g;
			if (b > v)
			{
				v = b;
			}
			if (float.IsNaN(v) || v < 1e-32f)
			{
				rgbe[0] = rgbe[1] = rgbe[2] = rgbe[3] = 0;
				return;
			}
			if (float.IsInfinity(v))
			{
				rgbe[0] = rgbe[1] = rgbe[2] = rgbe[3] = 255;
				return;
			}
			// v = mantissa * 2^e with the mantissa in [0.5, 1), read from the float's own exponent.
			int e = ((*(int*)&v >> 23) & 0xFF) - 126;
			int scaleBits = (8 - e + 127) << 23;
			float m = *(float*)&scaleBits;
			rgbe[0] = Clamp(r * m);
			rgbe[1] = Clamp(g * m);
			rgbe[2] = Clamp(b * m);
			rgbe[3] = (byte)(e + 128);
		}

		private static byte Clamp(float value)
		{
			return value <= 0 ? (byte)0 : value >= 255 ? (byte)255 : (byte)value;
		}

		/// <summary>2^(e - 136) for each exponent byte e; 0 for e = 0, which stands for black.</summary>
		public static readonly float[] Scale = MakeScale();

		private static float[] MakeScale()
		{
			float[] scale = new float[256];
			for (int e = 1; e < 256; e++)
			{
				scale[e] = (float)Math.Pow(2, e - (128 + 8));
			}
			return scale;
		}

		/// <summary>The value of one mantissa byte under an exponent byte (0 for a zero exponent).</summary>
		public static float ToFloat(byte mantissa, byte exponent)
		{
			return exponent == 0 ? 0 : (mantissa + 0.5f) * Scale[exponent];
		}

		/// <summary>Decodes the pixel at p into rgb[0..2].</summary>
		public static unsafe void ToFloat(byte* p, float[] rgb)
		{
			for (int c = 0; c < 3; c++)
			{
				rgb[c] = ToFloat(p[c], p[3]);
			}
		}

		/// <summary>Luminance (Rec. 709 weights) of the RGBE pixel at p.</summary>
		public static unsafe float Luminance(byte* p)
		{
			if (p[3] == 0)
			{
				return 0;
			}
			return ((p[0] + 0.5f) * 0.2126f + (p[1] + 0.5f) * 0.7152f + (p[2] + 0.5f) * 0.0722f) * Scale[p[3]];
		}
	}

	/// <summary>Runs the outside programs the engine hands work on to.</summary>
	public static class ExternalTool
	{
		/// <summary>ImageMagick with high dynamic range samples, so float values pass unclipped.</summary>
		public const string ImageMagick = "convert-im6.q16hdri";
		public const string RawConverter = "dcraw";
		public const string Exiftool = "exiftool";

		/// <summary>
		/// A path as the program writes it (folders joined with backslashes), for this system: what is handed to an
		/// outside program, which sees no mapping of the program's own file calls.
		/// </summary>
		public static string LocalPath(string path)
		{
			return path.Replace('\\', Path.DirectorySeparatorChar);
		}

		/// <summary>The full path of a program on PATH, or null.</summary>
		public static string Find(string name)
		{
			if (Path.IsPathRooted(name))
			{
				return File.Exists(name) ? name : null;
			}
			string path = Environment.GetEnvironmentVariable("PATH") ?? "";
			foreach (string dir in path.Split(Path.PathSeparator))
			{
				if (dir.Length == 0)
				{
					continue;
				}
				string candidate = Path.Combine(dir, name);
				if (File.Exists(candidate))
				{
					return candidate;
				}
			}
			return null;
		}

		/// <summary>
		/// Runs a program with the arguments, feeds it input (when not null) and gathers what it
		/// prints. Returns the exit code. A program that is not installed throws
		/// FileNotFoundException.
		/// </summary>
		public static int Run(string program, IList<string> args, byte[] input, out byte[] output, out string errors)
		{
			string exe = Find(program);
			if (exe == null)
			{
				throw new FileNotFoundException(program + " is not installed", program);
			}
			StringBuilder line = new StringBuilder();
			foreach (string arg in args)
			{
				if (line.Length > 0)
				{
					line.Append(' ');
				}
				line.Append(Quote(arg));
			}
			ProcessStartInfo start = new ProcessStartInfo(exe, line.ToString());
			start.UseShellExecute = false;
			start.CreateNoWindow = true;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using (Process process = Process.Start(start))
			{
				MemoryStream stdout = new MemoryStream();
				StringBuilder stderr = new StringBuilder();
				Thread readOut = new Thread(delegate() { process.StandardOutput.BaseStream.CopyTo(stdout); });
				Thread readErr = new Thread(delegate() { stderr.Append(process.StandardError.ReadToEnd()); });
				readOut.Start();
				readErr.Start();
				try
				{
					if (input != null)
					{
						process.StandardInput.BaseStream.Write(input, 0, input.Length);
					}
					process.StandardInput.Close();
				}
				catch (IOException)
				{
					// The program stopped reading; its exit code tells why.
				}
				readOut.Join();
				readErr.Join();
				process.WaitForExit();
				output = stdout.ToArray();
				errors = stderr.ToString();
				return process.ExitCode;
			}
		}

		/// <summary>One argument as the runtime splits a command line back into arguments.</summary>
		private static string Quote(string arg)
		{
			if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"', '\\', '\'' }) < 0)
			{
				return arg;
			}
			StringBuilder sb = new StringBuilder("\"");
			int slashes = 0;
			foreach (char c in arg)
			{
				if (c == '\\')
				{
					slashes++;
					continue;
				}
				if (c == '"')
				{
					sb.Append('\\', slashes * 2 + 1);
				}
				else
				{
					sb.Append('\\', slashes);
				}
				slashes = 0;
				sb.Append(c);
			}
			sb.Append('\\', slashes * 2);
			sb.Append('"');
			return sb.ToString();
		}
	}

	/// <summary>
	/// ICC colour profiles of the matrix/TRC kind, made from the primaries of a colour space, and
	/// what the engine reads back from a profile: its name and the gamma of its tone curve.
	/// </summary>
	internal static class IccProfile
	{
		/// <summary>
		/// A monitor-class RGB profile (ICC version 2) with the colorants of the given primaries and
		/// white point (x, y each) adapted to D50, and one gamma curve for all three channels.
		/// </summary>
		public static byte[] Build(string description, double[] primaries, double[] white, double gamma)
		{
			double[,] toXyz = RgbToXyz(primaries, white);
			double[,] adapt = Bradford(XyzOf(white[0], white[1]), new[] { 0.9642, 1.0, 0.8249 });
			double[,] d50 = Multiply(adapt, toXyz);

			List<KeyValuePair<string, byte[]>> tags = new List<KeyValuePair<string, byte[]>>();
			tags.Add(new KeyValuePair<string, byte[]>("desc", TextDescription(description)));
			tags.Add(new KeyValuePair<string, byte[]>("cprt", Text("No copyright, use freely")));
			tags.Add(new KeyValuePair<string, byte[]>("wtpt", Xyz(0.9642, 1.0, 0.8249)));
			tags.Add(new KeyValuePair<string, byte[]>("rXYZ", Xyz(d50[0, 0], d50[1, 0], d50[2, 0])));
			tags.Add(new KeyValuePair<string, byte[]>("gXYZ", Xyz(d50[0, 1], d50[1, 1], d50[2, 1])));
			tags.Add(new KeyValuePair<string, byte[]>("bXYZ", Xyz(d50[0, 2], d50[1, 2], d50[2, 2])));
			byte[] curve = Curve(gamma);
			tags.Add(new KeyValuePair<string, byte[]>("rTRC", curve));
			tags.Add(new KeyValuePair<string, byte[]>("gTRC", curve));
			tags.Add(new KeyValuePair<string, byte[]>("bTRC", curve));

			MemoryStream data = new MemoryStream();
			int tableEnd = 128 + 4 + 12 * tags.Count;
			List<int[]> table = new List<int[]>();
			Dictionary<byte[], int> placed = new Dictionary<byte[], int>();
			foreach (KeyValuePair<string, byte[]> tag in tags)
			{
				int offset;
				if (!placed.TryGetValue(tag.Value, out offset))
				{
					offset = tableEnd + (int)data.Length;
					placed[tag.Value] = offset;
					data.Write(tag.Value, 0, tag.Value.Length);
					while (data.Length % 4 != 0)
					{
						data.WriteByte(0);
					}
				}
				table.Add(new[] { offset, tag.Value.Length });
			}
			int size = tableEnd + (int)data.Length;
			byte[] profile = new byte[size];
			PutU32(profile, 0, (uint)size);
			PutU32(profile, 8, 0x02100000);
			PutAscii(profile, 12, "mntr");
			PutAscii(profile, 16, "RGB ");
			PutAscii(profile, 20, "XYZ ");
			// Date: 2000-01-01 00:00:00.
			PutU16(profile, 24, 2000);
			PutU16(profile, 26, 1);
			PutU16(profile, 28, 1);
			PutAscii(profile, 36, "acsp");
			PutS15(profile, 68, 0.9642);
			PutS15(profile, 72, 1.0);
			PutS15(profile, 76, 0.8249);
			PutU32(profile, 128, (uint)tags.Count);
			for (int i = 0; i < tags.Count; i++)
			{
				PutAscii(profile, 132 + 12 * i, tags[i].Key);
				PutU32(profile, 136 + 12 * i, (uint)table[i][0]);
				PutU32(profile, 140 + 12 * i, (uint)table[i][1]);
			}
			data.ToArray().CopyTo(profile, tableEnd);
			return profile;
		}

		/// <summary>The profile's description, or null when it has none that can be read.</summary>
		public static string Name(byte[] profile, int length)
		{
			byte[] tag = Tag(profile, length, "desc");
			if (tag == null || tag.Length < 12)
			{
				return null;
			}
			string type = Encoding.ASCII.GetString(tag, 0, 4);
			if (type == "desc")
			{
				int count = (int)Math.Min(U32(tag, 8), (uint)(tag.Length - 12));
				string text = Encoding.GetEncoding("ISO-8859-1").GetString(tag, 12, count);
				int end = text.IndexOf('\0');
				return end >= 0 ? text.Substring(0, end) : text;
			}
			if (type == "mluc" && tag.Length >= 28 && U32(tag, 8) > 0)
			{
				int textLength = (int)U32(tag, 20);
				int textOffset = (int)U32(tag, 24);
				if (textOffset >= 0 && textLength >= 0 && textOffset + textLength <= tag.Length)
				{
					return Encoding.BigEndianUnicode.GetString(tag, textOffset, textLength).TrimEnd('\0');
				}
			}
			return null;
		}

		/// <summary>The gamma of the red tone curve, or 0 when the profile has none.</summary>
		public static double Gamma(byte[] profile, int length)
		{
			byte[] tag = Tag(profile, length, "rTRC") ?? Tag(profile, length, "kTRC");
			if (tag == null || tag.Length < 12)
			{
				return 0;
			}
			string type = Encoding.ASCII.GetString(tag, 0, 4);
			if (type == "curv")
			{
				uint count = U32(tag, 8);
				if (count == 0)
				{
					return 1;
				}
				if (count == 1 && tag.Length >= 14)
				{
					return ((tag[12] << 8) | tag[13]) / 256.0;
				}
				if (tag.Length >= 12 + 2 * count)
				{
					// The exponent that takes the middle of the input to the curve's middle value.
					int middle = (int)(count - 1) / 2;
					double x = middle / (double)(count - 1);
					double y = ((tag[12 + 2 * middle] << 8) | tag[13 + 2 * middle]) / 65535.0;
					return y > 0 && y < 1 ? Math.Log(y) / Math.Log(x) : 0;
				}
			}
			else if (type == "para" && tag.Length >= 16)
			{
				return (int)U32(tag, 12) / 65536.0;
			}
			return 0;
		}

		private static byte[] Tag(byte[] profile, int length, string signature)
		{
			if (profile == null)
			{
				return null;
			}
			length = Math.Min(length, profile.Length);
			if (length < 132)
			{
				return null;
			}
			uint count = U32(profile, 128);
			for (uint i = 0; i < count && 132 + 12 * (i + 1) <= length; i++)
			{
				int at = (int)(132 + 12 * i);
				if (Encoding.ASCII.GetString(profile, at, 4) != signature)
				{
					continue;
				}
				uint offset = U32(profile, at + 4);
				uint size = U32(profile, at + 8);
				if (offset + (long)size > length)
				{
					return null;
				}
				byte[] tag = new byte[size];
				Array.Copy(profile, offset, tag, 0, size);
				return tag;
			}
			return null;
		}

		/// <summary>The RGB to XYZ matrix of the primaries (xR, yR, xG, yG, xB, yB) and white (x, y).</summary>
		public static double[,] RgbToXyz(double[] primaries, double[] white)
		{
			double[,] m = new double[3, 3];
			for (int c = 0; c < 3; c++)
			{
				double[] xyz = XyzOf(primaries[2 * c], primaries[2 * c + 1]);
				for (int r = 0; r < 3; r++)
				{
					m[r, c] = xyz[r];
				}
			}
			double[] w = XyzOf(white[0], white[1]);
			double[] s = Multiply(Invert(m), w);
			for (int r = 0; r < 3; r++)
			{
				for (int c = 0; c < 3; c++)
				{
					m[r, c] *= s[c];
				}
			}
			return m;
		}

		private static double[] XyzOf(double x, double y)
		{
			return new[] { x / y, 1.0, (1 - x - y) / y };
		}

		private static double[,] Bradford(double[] source, double[] dest)
		{
			double[,] b = { { 0.8951, 0.2664, -0.1614 }, { -0.7502, 1.7135, 0.0367 }, { 0.0389, -0.0685, 1.0296 } };
			double[] s = Multiply(b, source);
			double[] d = Multiply(b, dest);
			double[,] scale = new double[3, 3];
			for (int i = 0; i < 3; i++)
			{
				scale[i, i] = d[i] / s[i];
			}
			return Multiply(Invert(b), Multiply(scale, b));
		}

		public static double[,] Multiply(double[,] a, double[,] b)
		{
			double[,] m = new double[3, 3];
			for (int r = 0; r < 3; r++)
			{
				for (int c = 0; c < 3; c++)
				{
					m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c];
				}
			}
			return m;
		}

		private static double[] Multiply(double[,] a, double[] v)
		{
			return new[]
			{
				a[0, 0] * v[0] + a[0, 1] * v[1] + a[0, 2] * v[2],
				a[1, 0] * v[0] + a[1, 1] * v[1] + a[1, 2] * v[2],
				a[2, 0] * v[0] + a[2, 1] * v[1] + a[2, 2] * v[2]
			};
		}

		public static double[,] Invert(double[,] m)
		{
			double det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
				- m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
				+ m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
			double[,] inv = new double[3, 3];
			inv[0, 0] = (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) / det;
			inv[0, 1] = (m[0, 2] * m[2, 1] - m[0, 1] * m[2, 2]) / det;
			inv[0, 2] = (m[0, 1] * m[1, 2] - m[0, 2] * m[1, 1]) / det;
			inv[1, 0] = (m[1, 2] * m[2, 0] - m[1, 0] * m[2, 2]) / det;
			inv[1, 1] = (m[0, 0] * m[2, 2] - m[0, 2] * m[2, 0]) / det;
			inv[1, 2] = (m[0, 2] * m[1, 0] - m[0, 0] * m[1, 2]) / det;
			inv[2, 0] = (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]) / det;
			inv[2, 1] = (m[0, 1] * m[2, 0] - m[0, 0] * m[2, 1]) / det;
			inv[2, 2] = (m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0]) / det;
			return inv;
		}

		private static byte[] TextDescription(string text)
		{
			byte[] ascii = Encoding.ASCII.GetBytes(text + "\0");
			byte[] tag = new byte[12 + ascii.Length + 4 + 4 + 2 + 1 + 67];
			PutAscii(tag, 0, "desc");
			PutU32(tag, 8, (uint)ascii.Length);
			ascii.CopyTo(tag, 12);
			return tag;
		}

		private static byte[] Text(string text)
		{
			byte[] ascii = Encoding.ASCII.GetBytes(text + "\0");
			byte[] tag = new byte[8 + ascii.Length];
			PutAscii(tag, 0, "text");
			ascii.CopyTo(tag, 8);
			return tag;
		}

		private static byte[] Xyz(double x, double y, double z)
		{
			byte[] tag = new byte[20];
			PutAscii(tag, 0, "XYZ ");
			PutS15(tag, 8, x);
			PutS15(tag, 12, y);
			PutS15(tag, 16, z);
			return tag;
		}

		private static byte[] Curve(double gamma)
		{
			byte[] tag = new byte[14];
			PutAscii(tag, 0, "curv");
			PutU32(tag, 8, 1);
			PutU16(tag, 12, (int)Math.Round(gamma * 256));
			return tag;
		}

		private static uint U32(byte[] b, int i)
		{
			return ((uint)b[i] << 24) | ((uint)b[i + 1] << 16) | ((uint)b[i + 2] << 8) | b[i + 3];
		}

		private static void PutU32(byte[] b, int i, uint v)
		{
			b[i] = (byte)(v >> 24);
			b[i + 1] = (byte)(v >> 16);
			b[i + 2] = (byte)(v >> 8);
			b[i + 3] = (byte)v;
		}

		private static void PutU16(byte[] b, int i, int v)
		{
			b[i] = (byte)(v >> 8);
			b[i + 1] = (byte)v;
		}

		private static void PutS15(byte[] b, int i, double v)
		{
			PutU32(b, i, unchecked((uint)(int)Math.Round(v * 65536)));
		}

		private static void PutAscii(byte[] b, int i, string s)
		{
			Encoding.ASCII.GetBytes(s).CopyTo(b, i);
		}
	}

	/// <summary>
	/// One TIFF image file directory as it is written: entries by tag, each with its type, count
	/// and value bytes (little-endian). Also the EXIF and GPS directories of ImageInfo's buffers.
	/// </summary>
	internal sealed class TiffDirectory
	{
		public const int Byte = 1, Ascii = 2, Short = 3, Long = 4, Rational = 5, Undefined = 7, SRational = 10;

		private sealed class Entry
		{
			public int Type;
			public int Count;
			public byte[] Value;
		}

		private readonly SortedDictionary<int, Entry> entries = new SortedDictionary<int, Entry>();

		public int Count
		{
			get { return entries.Count; }
		}

		public void Add(int tag, int type, int count, byte[] value)
		{
			entries[tag] = new Entry { Type = type, Count = count, Value = value };
		}

		public void AddShorts(int tag, params int[] values)
		{
			byte[] b = new byte[2 * values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				b[2 * i] = (byte)values[i];
				b[2 * i + 1] = (byte)(values[i] >> 8);
			}
			Add(tag, Short, values.Length, b);
		}

		public void AddLongs(int tag, params long[] values)
		{
			byte[] b = new byte[4 * values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				BitConverter.GetBytes((uint)values[i]).CopyTo(b, 4 * i);
			}
			Add(tag, Long, values.Length, b);
		}

		/// <summary>Numerator, denominator pairs.</summary>
		public void AddRationals(int tag, bool signed, params int[] pairs)
		{
			byte[] b = new byte[4 * pairs.Length];
			for (int i = 0; i < pairs.Length; i++)
			{
				BitConverter.GetBytes(pairs[i]).CopyTo(b, 4 * i);
			}
			Add(tag, signed ? SRational : Rational, pairs.Length / 2, b);
		}

		public void AddAscii(int tag, string text)
		{
			byte[] b = Encoding.GetEncoding("ISO-8859-1").GetBytes(text + "\0");
			Add(tag, Ascii, b.Length, b);
		}

		/// <summary>Bytes of the directory and of its values that do not fit in an entry.</summary>
		public int Size
		{
			get
			{
				int size = 2 + 12 * entries.Count + 4;
				foreach (Entry e in entries.Values)
				{
					if (e.Value.Length > 4)
					{
						size += e.Value.Length + (e.Value.Length & 1);
					}
				}
				return size;
			}
		}

		/// <summary>The directory laid out at offset (counted from the TIFF header), its long values after it.</summary>
		public byte[] ToBytes(long offset, long next)
		{
			byte[] b = new byte[Size];
			b[0] = (byte)entries.Count;
			b[1] = (byte)(entries.Count >> 8);
			int at = 2;
			int data = 2 + 12 * entries.Count + 4;
			foreach (KeyValuePair<int, Entry> pair in entries)
			{
				Entry e = pair.Value;
				b[at] = (byte)pair.Key;
				b[at + 1] = (byte)(pair.Key >> 8);
				b[at + 2] = (byte)e.Type;
				b[at + 3] = (byte)(e.Type >> 8);
				BitConverter.GetBytes((uint)e.Count).CopyTo(b, at + 4);
				if (e.Value.Length <= 4)
				{
					e.Value.CopyTo(b, at + 8);
				}
				else
				{
					BitConverter.GetBytes((uint)(offset + data)).CopyTo(b, at + 8);
					e.Value.CopyTo(b, data);
					data += e.Value.Length + (e.Value.Length & 1);
				}
				at += 12;
			}
			BitConverter.GetBytes((uint)next).CopyTo(b, at);
			return b;
		}

		/// <summary>
		/// The EXIF directory of an ImageInfo EXIF buffer (layout in ImageInfo), or null when the
		/// buffer holds no value.
		/// </summary>
		public static TiffDirectory Exif(int[] exif)
		{
			if (exif == null || exif.Length < 10)
			{
				return null;
			}
			TiffDirectory d = new TiffDirectory();
			if (exif[1] != 0)
			{
				d.AddRationals(33434, false, exif[0], exif[1]);
			}
			if (exif[3] != 0)
			{
				d.AddRationals(33437, false, exif[2], exif[3]);
			}
			if (exif[5] != 0)
			{
				d.AddShorts(34855, exif[5]);
			}
			if (exif[6] != 0)
			{
				d.AddRationals(37380, true, exif[4], exif[6]);
			}
			if (exif[9] != 0)
			{
				d.AddShorts(37385, exif[9]);
			}
			if (exif[8] != 0)
			{
				d.AddRationals(37386, false, exif[7], exif[8]);
			}
			if (d.Count == 0)
			{
				return null;
			}
			d.Add(36864, Undefined, 4, Encoding.ASCII.GetBytes("0230"));
			return d;
		}

		/// <summary>The GPS directory of an ImageInfo GPS buffer, or null when there is none.</summary>
		public static TiffDirectory Gps(int[] gps)
		{
			if (gps == null || gps.Length < 17)
			{
				return null;
			}
			TiffDirectory d = new TiffDirectory();
			d.Add(0, Byte, 4, new byte[] { 2, 2, 0, 0 });
			if (gps[0] != 0)
			{
				d.AddAscii(1, ((char)gps[0]).ToString());
			}
			d.AddRationals(2, false, gps[1], gps[2], gps[3], gps[4], gps[5], gps[6]);
			if (gps[7] != 0)
			{
				d.AddAscii(3, ((char)gps[7]).ToString());
			}
			d.AddRationals(4, false, gps[8], gps[9], gps[10], gps[11], gps[12], gps[13]);
			d.Add(5, Byte, 1, new byte[] { (byte)gps[14] });
			if (gps[16] != 0)
			{
				d.AddRationals(6, false, gps[15], gps[16]);
			}
			return d;
		}

		/// <summary>
		/// A little-endian TIFF structure holding only metadata: directory 0 points to the EXIF and
		/// GPS directories. Null when there is neither.
		/// </summary>
		public static byte[] MetadataBlock(int[] exif, int[] gps)
		{
			TiffDirectory exifDir = Exif(exif);
			TiffDirectory gpsDir = Gps(gps);
			if (exifDir == null && gpsDir == null)
			{
				return null;
			}
			TiffDirectory ifd0 = new TiffDirectory();
			if (exifDir != null)
			{
				ifd0.AddLongs(34665, 0);
			}
			if (gpsDir != null)
			{
				ifd0.AddLongs(34853, 0);
			}
			MemoryStream ms = new MemoryStream();
			ms.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 }, 0, 8);
			long at = 8 + ifd0.Size;
			if (exifDir != null)
			{
				ifd0.AddLongs(34665, at);
				at += exifDir.Size;
			}
			if (gpsDir != null)
			{
				ifd0.AddLongs(34853, at);
			}
			byte[] b = ifd0.ToBytes(8, 0);
			ms.Write(b, 0, b.Length);
			at = 8 + b.Length;
			if (exifDir != null)
			{
				b = exifDir.ToBytes(at, 0);
				ms.Write(b, 0, b.Length);
				at += b.Length;
			}
			if (gpsDir != null)
			{
				b = gpsDir.ToBytes(at, 0);
				ms.Write(b, 0, b.Length);
			}
			return ms.ToArray();
		}
	}
}
