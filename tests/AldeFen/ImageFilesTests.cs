/*
 * Checks that images survive a save and reopen across file formats. The helpers build 8 and 16-bit
 * BGR images and packed RGBE 32-bit images from known patterns, save them through MainForm.SaveAs
 * with the filter entry found by extension, and compare the reopened samples with the pattern. For
 * formats the program only opens, PSD and DNG bytes are written by hand, the DNG through a small
 * TIFF writer. Other tests cover EXIF orientation, metadata copied through the exiftool process,
 * resizing, a failed save, and the exceptions for broken or misnamed files. Each test works in the
 * temporary folder that FileTests creates and deletes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using AldeFen;
using GarroLio;
using GarroLio.Exceptions;
using QuarevelPro;
using Xunit;

namespace Quarevel.Tests.AldeFen
{
	/// <summary>
	/// Images saved by the program (MainForm.SaveAs, PhotoImage.Save*) and opened again as PhotoImage, for each
	/// family of formats; files made here for the formats the program only opens (PSD, camera raw).
	/// </summary>
	[Collection("Registry and memory")]
	public class ImageFilesTests : FileTests
	{
		// An odd width, so rows carry padding (63 * 3 = 189 samples in rows of 192).
		private const int W = 63, H = 47;

		/// <summary>
		/// This method hides System.IO.File inside the class, which is why the file system class is
		/// written out in full elsewhere.
		/// </summary>
		private string File(string name)
		{
			return Path.Combine(folder, name);
		}

		private static int Filter(int bps, string extension, string description = null)
		{
			QuarevelConstants.SaveFilterElement[] filter = QuarevelConstants.GetSaveFilter(bps);
			// Returns the index of the first non-null entry whose extension matches and, when a
			// description is given, whose description contains it. Returns -1 when none matches.
			return Array.FindIndex(filter, f => f != null && f.Extension == extension && (description == null || f.Description.Contains(description)));
		}

		/// <summary>Sample c (0 B, 1 G, 2 R) of pixel x, y of the test pictures, full scale 65535.</summary>
		private static int Pattern(int x, int y, int c, bool smooth)
		{
			if (smooth)
				return c == 2 ? x * 65535 / (W - 1) : c == 1 ? y * 65535 / (H - 1) : 32768;
			// The non-smooth pattern mixes the coordinates into a 16-bit value, so every channel
			// and neighbour differs and a shifted or swapped sample shows. Example: x = 0, y = 0,
			// c = 1 gives 101 * 331 = 33431.
			return ((x * 37 + y * 11 + c * 101) * 331) & 0xFFFF;
		}

		/// <summary>An image in the program's layout: BGR rows of RowStride samples.</summary>
		private static PhotoImage Ldr(int bps, bool smooth)
		{
			PhotoImage photo = new PhotoImage(W, H, 3, bps);
			photo.ImageBuffer = MemoryManager.AllocManaged(typeof(byte), photo.GetImageBufferSize(false));
			byte[] b = photo.ImageBuffer.GetByteArray();
			for (int y = 0; y < H; y++)
				for (int x = 0; x < W; x++)
					for (int c = 0; c < 3; c++)
					{
						int v = Pattern(x, y, c, smooth);
						// Byte offset of the sample: samples per row times bytes per sample.
						long i = ((long)y * photo.RowStride + x * 3 + c) * (bps / 8);
						if (bps == 8)
							b[i] = (byte)(v >> 8);
						else
						{
							// 16-bit samples are stored little-endian.
							b[i] = (byte)v;
							b[i + 1] = (byte)(v >> 8);
						}
					}
			return photo;
		}

		/// <summary>An 8-bit image of the smooth pattern, off by at most 3 levels on average (JPEG's loss).</summary>
		private static void AssertNearPattern(PhotoImage opened)
		{
			double error = 0;
			for (int y = 0; y < H; y++)
				for (int x = 0; x < W; x++)
					for (int c = 0; c < 3; c++)
						error += Math.Abs(Sample(opened, x, y, c) - (Pattern(x, y, c, true) >> 8));
			Assert.InRange(error / (W * H * 3), 0, 3);
		}

		private static int Sample(PhotoImage photo, int x, int y, int c)
		{
			long i = (long)y * photo.RowStride + x * photo.SamplesPerPixel + c;
			if (photo.BitsPerSample == 8)
				return photo.ImageBuffer.GetByte(i);
			// 16-bit samples are read as a little-endian pair at twice the sample index.
			return photo.ImageBuffer.GetByte(2 * i) | (photo.ImageBuffer.GetByte(2 * i + 1) << 8);
		}

		[Fact]
		public void JpegSavedAndOpenedAgainKeepsSizeDepthAndPixels()
		{
			PhotoImage photo = Ldr(8, true);
			string path = File("smooth.jpg");
			MainForm.SaveAs(photo, path, Filter(8, "jpg"));

			using (PhotoImage opened = new PhotoImage(path))
			{
				Assert.Equal(EImageFormatType.Jpeg, opened.ImageFormat);
				Assert.Equal(new Size(W, H), opened.Size);
				Assert.Equal(8, opened.BitsPerSample);
				Assert.Equal(3, opened.SamplesPerPixel);
				AssertNearPattern(opened);
			}
		}

		[Fact]
		public void AGreyJpegOpensWithItsGreyInThreeChannels()
		{
			string path = File("grey.jpg");
			// An external command-line converter writes a grey gradient running from white at the
			// top to black at the bottom. The wait ensures the file exists before it is opened.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("convert-im6.q16hdri", "-size 63x47 gradient: -colorspace Gray " + path) { UseShellExecute = false }).WaitForExit();

			using (PhotoImage opened = new PhotoImage(path))
			{
				Assert.Equal(3, opened.SamplesPerPixel);
				// The grey value must be copied into blue and red alike.
				Assert.Equal(Sample(opened, W - 1, H - 1, 0), Sample(opened, W - 1, H - 1, 2));
				// At the right edge, the top row's green must lie 200 to 255 levels above the
				// bottom row's.
				Assert.InRange(Sample(opened, W - 1, 0, 1) - Sample(opened, W - 1, H - 1, 1), 200, 255);
			}
		}

		/// <summary>An EXIF block holding only an orientation, as a camera writes it into a JPEG.</summary>
		private static byte[] OrientationSegment(int orientation)
		{
			// A little-endian TIFF header, then a directory of one entry: tag 0x0112, type 3,
			// count 1, the orientation value, and a zero offset to the next directory.
			byte[] tiff = { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, (byte)orientation, 0, 0, 0, 0, 0, 0, 0 };
			byte[] payload = new byte[6 + tiff.Length];
			Encoding.ASCII.GetBytes("Exif\0\0").CopyTo(payload, 0);
			tiff.CopyTo(payload, 6);
			byte[] segment = new byte[4 + payload.Length];
			segment[0] = 0xFF;
			segment[1] = 0xE1;
			// A JPEG segment length is big-endian and counts its own two bytes, hence payload + 2.
			segment[2] = (byte)((payload.Length + 2) >> 8);
			segment[3] = (byte)(payload.Length + 2);
			payload.CopyTo(segment, 4);
			return segment;
		}

		[Fact]
		public void JpegOpensUprightAsItsExifOrientationTells()
		{
			// Quadrants: red top left, green top right, blue bottom left, white bottom right.
			PhotoImage photo = new PhotoImage(64, 48, 3, 8);
			photo.ImageBuffer = MemoryManager.AllocManaged(typeof(byte), photo.GetImageBufferSize(false));
			byte[] b = photo.ImageBuffer.GetByteArray();
			for (int y = 0; y < 48; y++)
				for (int x = 0; x < 64; x++)
				{
					Color q = y < 24 ? (x < 32 ? Color.Red : Color.Lime) : (x < 32 ? Color.Blue : Color.White);
					// Pixels are laid out in BGR order.
					long i = y * photo.RowStride + x * 3;
					b[i] = q.B;
					b[i + 1] = q.G;
					b[i + 2] = q.R;
				}
			string plain = File("quadrants.jpg");
			MainForm.SaveAs(photo, plain, Filter(8, "jpg"));
			byte[] jpeg = System.IO.File.ReadAllBytes(plain);

			// Orientation 6: turned a quarter to the right to show; 3: a half turn.
			foreach (int orientation in new[] { 6, 3 })
			{
				string path = File("turned" + orientation + ".jpg");
				using (FileStream f = System.IO.File.Create(path))
				{
					// The segment goes right after the JPEG's first two bytes, ahead of everything
					// the encoder wrote.
					f.Write(jpeg, 0, 2);
					byte[] segment = OrientationSegment(orientation);
					f.Write(segment, 0, segment.Length);
					f.Write(jpeg, 2, jpeg.Length - 2);
				}
				using (PhotoImage opened = new PhotoImage(path))
				{
					bool quarter = orientation == 6;
					// A quarter turn swaps width and height.
					Assert.Equal(quarter ? new Size(48, 64) : new Size(64, 48), opened.Size);
					// The pixels are sampled 4 pixels in from the corners, away from the quadrant
					// edges where JPEG blurs colours.
					Color topLeft = opened.GetPixel(4, 4), topRight = opened.GetPixel(opened.Width - 5, 4);
					// A quarter turn to the right brings the bottom-left blue to the top left and
					// the top-left red to the top right. A half turn brings white to the top left
					// and blue to the top right.
					Color expectedLeft = quarter ? Color.Blue : Color.White, expectedRight = quarter ? Color.Red : Color.Blue;
					// A summed channel difference under 40 allows for JPEG's loss.
					Assert.True(Math.Abs(topLeft.R - expectedLeft.R) + Math.Abs(topLeft.G - expectedLeft.G) + Math.Abs(topLeft.B - expectedLeft.B) < 40, orientation + ": top left " + topLeft);
					Assert.True(Math.Abs(topRight.R - expectedRight.R) + Math.Abs(topRight.G - expectedRight.G) + Math.Abs(topRight.B - expectedRight.B) < 40, orientation + ": top right " + topRight);
				}
			}
		}

		[Fact]
		public void TiffSavedAt8And16BitsOpensWithTheSamePixels()
		{
			foreach (int bps in new[] { 8, 16 })
			{
				PhotoImage photo = Ldr(bps, false);
				string path = File("exact" + bps + ".tif");
				// Saved as JPEG first, a 16-bit image keeps its 16 bits for the next save.
				if (bps == 16)
					MainForm.SaveAs(photo, File("first.jpg"), Filter(16, "jpg"));
				// 16-bit images choose the filter entry whose description contains "16".
				MainForm.SaveAs(photo, path, Filter(bps, "tif", bps == 16 ? "16" : null));
				using (PhotoImage opened = new PhotoImage(path))
				{
					Assert.Equal(EImageFormatType.Tiff, opened.ImageFormat);
					Assert.Equal(new Size(W, H), opened.Size);
					Assert.Equal(bps, opened.BitsPerSample);
					for (int y = 0; y < H; y++)
						for (int x = 0; x < W; x++)
							for (int c = 0; c < 3; c++)
								Assert.Equal(Pattern(x, y, c, false) >> (16 - bps), Sample(opened, x, y, c));
				}
			}

			// A 16-bit image saved as JPEG is narrowed to 8 bits first.
			PhotoImage deep = Ldr(16, true);
			string jpeg = File("from16.jpg");
			MainForm.SaveAs(deep, jpeg, Filter(16, "jpg"));
			using (PhotoImage opened = new PhotoImage(jpeg))
			{
				Assert.Equal(8, opened.BitsPerSample);
				AssertNearPattern(opened);
			}
		}

		[Fact]
		public void A16BitTiffLoadedAs8BitsKeepsItsPixels()
		{
			PhotoImage photo = Ldr(16, false);
			string path = File("narrowed.tif");
			MainForm.SaveAs(photo, path, Filter(16, "tif", "16"));
			// The image is opened without its pixels, so Load16As8 can take effect before
			// LoadBuffer reads them.
			using (PhotoImage opened = new PhotoImage(path, false))
			{
				opened.Load16As8 = true;
				opened.LoadBuffer();
				Assert.Equal(8, opened.BitsPerSample);
				for (int y = 0; y < H; y++)
					for (int x = 0; x < W; x++)
						for (int c = 0; c < 3; c++)
							Assert.Equal(Pattern(x, y, c, false) >> 8, Sample(opened, x, y, c));
			}
		}

		private static float HdrValue(int x, int y, int c)
		{
			// Six decades from left to right in red, a ramp in green, a constant blue.
			return c == 0 ? (float)(0.001 * Math.Pow(10, 6.0 * x / (W - 1))) : c == 1 ? 5f * y / (H - 1) : 0.5f;
		}

		private static void ToRgbe(float r, float g, float b, byte[] to, long at)
		{
			float v = Math.Max(r, Math.Max(g, b));
			// Near-black pixels are left untouched, and their exponent byte is never written here.
			if (v < 1e-32)
				return;
			// e is one more than the whole binary exponent of the largest channel, so that channel
			// maps into 128 to 255. Example: v = 1000 gives log2 = 9.97, e = 10, m = 0.25, a byte
			// of 250 and an exponent byte of 138.
			int e = (int)Math.Floor(Math.Log(v, 2)) + 1;
			double m = 256 * Math.Pow(2, -e);
			to[at] = (byte)Math.Min(255, r * m);
			to[at + 1] = (byte)Math.Min(255, g * m);
			to[at + 2] = (byte)Math.Min(255, b * m);
			to[at + 3] = (byte)(e + 128);
		}

		private static double MaxChannel(byte[] rgbe, long at)
		{
			return Math.Max(FromRgbe(rgbe, at, 0), Math.Max(FromRgbe(rgbe, at, 1), FromRgbe(rgbe, at, 2)));
		}

		private static double FromRgbe(byte[] rgbe, long at, int c)
		{
			// An exponent byte of 0 reads as black. Otherwise the value is (byte + 0.5) *
			// 2^(exponent - 136), which is the mid-point of the byte times 2^(exponent - 128) /
			// 256. From the example above: 250.5 * 2^2 = 1002.
			return rgbe[at + 3] == 0 ? 0 : (rgbe[at + c] + 0.5) * Math.Pow(2, rgbe[at + 3] - 136);
		}

		/// <summary>A 32-bit image in the program's layout: packed RGBE pixels.</summary>
		private static PhotoImage Hdr()
		{
			PhotoImage hdr = new PhotoImage(W, H, 3, 32, EImageFormatType.Hdr, EPhotoImageType.Normal);
			// Packed 4 bytes a pixel with no row padding, so pixel (x, y) starts at (y * W + x) *
			// 4.
			hdr.ImageBuffer = MemoryManager.AllocManaged(typeof(byte), W * H * 4);
			byte[] b = hdr.ImageBuffer.GetByteArray();
			for (int y = 0; y < H; y++)
				for (int x = 0; x < W; x++)
					ToRgbe(HdrValue(x, y, 0), HdrValue(x, y, 1), HdrValue(x, y, 2), b, (y * W + x) * 4);
			hdr.SetHdrPixelDimensions();
			return hdr;
		}

		[Fact]
		public void HdrSavedAsRadianceOpenExrAndFloatTiffOpensWithTheSamePixels()
		{
			PhotoImage hdr = Hdr();
			byte[] original = hdr.ImageBuffer.GetByteArray();
			string[] names = { "scene.hdr", "zip.exr", "piz.exr", "float.tif" };
			EImageFormatType[] formats = { EImageFormatType.Hdr, EImageFormatType.Exr, EImageFormatType.Exr, EImageFormatType.Tif32 };
			for (int k = 0; k < names.Length; k++)
			{
				string path = File(names[k]);
				// This relies on the 32-bit save filter listing Radiance, OpenEXR ZIP, OpenEXR PIZ
				// and float TIFF as entries 1 to 4, in that order.
				MainForm.SaveAs(hdr, path, k + 1);
				using (PhotoImage opened = new PhotoImage(path))
				{
					Assert.Equal(formats[k], opened.ImageFormat);
					Assert.Equal(new Size(W, H), opened.Size);
					Assert.Equal(32, opened.BitsPerSample);
					byte[] pixels = opened.ImageBuffer.GetByteArray();
					for (int i = 0; i < W * H; i++)
						for (int c = 0; c < 3; c++)
						{
							double expected = FromRgbe(original, i * 4L, c), got = FromRgbe(pixels, i * 4L, c);
							// Radiance and float TIFF keep the RGBE values; OpenEXR's half floats round them.
							Assert.True(Math.Abs(got - expected) <= (k == 1 || k == 2 ? 0.01 : 1e-6) * MaxChannel(original, i * 4L) + 1e-6, names[k] + " pixel " + i);
						}
					// The luminance range is measured on what was read: red reaches 1000.
					Assert.InRange(opened.PixelMax, 200, 235);
					Assert.InRange(opened.PixelMin, 0.03, 0.045);
				}
			}
			// The ZIP entry writes ZIP compression, the PIZ entry PIZ.
			Assert.Equal(3, ExrCompression(File("zip.exr")));
			Assert.Equal(4, ExrCompression(File("piz.exr")));
		}

		/// <summary>The value of an OpenEXR file's compression attribute (3 ZIP, 4 PIZ).</summary>
		private static int ExrCompression(string path)
		{
			byte[] bytes = System.IO.File.ReadAllBytes(path);
			byte[] name = Encoding.ASCII.GetBytes("compression\0compression\0");
			// In the header, an attribute is stored as its name, its type name (both terminated by
			// a zero byte), a 4-byte size and then its value, so the compression byte sits 4 bytes
			// past the matched text. The loop bound keeps that byte inside the file. Returns -1
			// when the attribute is not found.
			for (int i = 8; i + name.Length + 5 <= bytes.Length; i++)
				if (bytes.Skip(i).Take(name.Length).SequenceEqual(name))
					return bytes[i + name.Length + 4];
			return -1;
		}

		/// <summary>A Photoshop file of one RGB composite image, uncompressed, channel after channel.</summary>
		private static byte[] Psd(int depth, Func<int, int, int, double> value)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			// PSD integers are big-endian, so both helpers write the high part first.
			Action<int> u16 = v => { w.Write((byte)(v >> 8)); w.Write((byte)v); };
			Action<long> u32 = v => { u16((int)(v >> 16)); u16((int)(v & 0xFFFF)); };
			w.Write(Encoding.ASCII.GetBytes("8BPS"));
			// Version 1, six reserved bytes, 3 channels, height before width, depth, and colour
			// mode 3.
			u16(1);
			w.Write(new byte[6]);
			u16(3);
			u32(H);
			u32(W);
			u16(depth);
			u16(3);
			// Three empty sections, each with a zero length, then compression 0 for raw channel
			// data.
			u32(0);
			u32(0);
			u32(0);
			u16(0);
			// Channels are written one whole plane at a time, in R, G, B order.
			for (int c = 0; c < 3; c++)
				for (int y = 0; y < H; y++)
					for (int x = 0; x < W; x++)
					{
						double v = value(x, y, c);
						if (depth == 8)
							w.Write((byte)v);
						else
						{
							byte[] f = BitConverter.GetBytes((float)v);
							// BitConverter gives the machine's byte order. Reversing it yields
							// big-endian floats on a little-endian machine.
							Array.Reverse(f);
							w.Write(f);
						}
					}
			return ms.ToArray();
		}

		[Fact]
		public void PhotoshopFilesOpenWithTheirCompositeImage()
		{
			string path8 = File("eight.psd");
			// File channel c is red, green, blue, while Pattern indexes B, G, R, hence 2 - c. The
			// values are the pattern's high bytes, 0 to 255.
			System.IO.File.WriteAllBytes(path8, Psd(8, (x, y, c) => Pattern(x, y, 2 - c, false) >> 8));
			using (PhotoImage opened = new PhotoImage(path8))
			{
				Assert.Equal(EImageFormatType.Psd8, opened.ImageFormat);
				Assert.Equal(new Size(W, H), opened.Size);
				Assert.Equal(8, opened.BitsPerSample);
				for (int y = 0; y < H; y++)
					for (int x = 0; x < W; x++)
						for (int c = 0; c < 3; c++)
							Assert.Equal(Pattern(x, y, c, false) >> 8, Sample(opened, x, y, c));
			}

			string path32 = File("float.psd");
			System.IO.File.WriteAllBytes(path32, Psd(32, (x, y, c) => HdrValue(x, y, c)));
			using (PhotoImage opened = new PhotoImage(path32))
			{
				Assert.Equal(EImageFormatType.Psd32, opened.ImageFormat);
				Assert.Equal(32, opened.BitsPerSample);
				byte[] pixels = opened.ImageBuffer.GetByteArray();
				for (int i = 0; i < W * H; i++)
					for (int c = 0; c < 3; c++)
					{
						double expected = HdrValue(i % W, i / W, c);
						// The 32-bit composite opens as packed RGBE and must match the floats
						// within 1% of the pixel's brightest channel.
						Assert.True(Math.Abs(FromRgbe(pixels, i * 4L, c) - expected) <= 0.01 * MaxChannel(pixels, i * 4L) + 1e-6, "pixel " + i);
					}
			}
		}

		/// <summary>
		/// A DNG of a 64 x 48 sensor behind an RGGB colour filter, the left half lit red, the right half blue, with
		/// the given EXIF orientation.
		/// </summary>
		private static byte[] Dng(int orientation)
		{
			const int w = 64, h = 48;
			MemoryStream pixels = new MemoryStream();
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					// Left-half photosites read high under red and low under blue; the right half
					// is the reverse. Green is level throughout.
					int r = x < w / 2 ? 3000 : 500, g = 1200, b = x < w / 2 ? 500 : 3000;
					// RGGB layout: even rows alternate red and green, odd rows green and blue,
					// each starting at column 0.
					int v = y % 2 == 0 ? (x % 2 == 0 ? r : g) : (x % 2 == 0 ? g : b);
					pixels.WriteByte((byte)v);
					pixels.WriteByte((byte)(v >> 8));
				}
			TiffWriter t = new TiffWriter();
			t.Add(254, 4, 0);
			t.Add(256, 4, w);
			t.Add(257, 4, h);
			t.Add(258, 3, 16);
			t.Add(259, 3, 1);
			t.Add(262, 3, 32803);
			t.AddBytes(272, 2, Encoding.ASCII.GetBytes("Synthetic\0"));
			// A placeholder for the data offset, filled in by ToBytes.
			t.Add(273, 4, 0);
			t.Add(274, 3, orientation);
			t.Add(277, 3, 1);
			t.Add(278, 4, h);
			t.Add(279, 4, (int)pixels.Length);
			t.Add(33421, 3, 2, 2);
			t.AddBytes(33422, 1, new byte[] { 0, 1, 1, 2 });
			t.AddBytes(50706, 1, new byte[] { 1, 4, 0, 0 });
			t.AddBytes(50708, 2, Encoding.ASCII.GetBytes("Synthetic\0"));
			t.Add(50717, 4, 4095);
			t.AddRationals(50721, 10, 1, 1, 0, 1, 0, 1, 0, 1, 1, 1, 0, 1, 0, 1, 0, 1, 1, 1);
			t.AddRationals(50728, 5, 1, 1, 1, 1, 1, 1);
			t.Add(50778, 3, 21);
			return t.ToBytes(273, pixels.ToArray());
		}

		/// <summary>Just enough of a little-endian TIFF writer for a test file: one directory, then the data.</summary>
		private class TiffWriter
		{
			/// <summary>
			/// SortedDictionary keeps the entries in ascending tag order, the order a TIFF
			/// directory lists them in. Adding a tag again replaces its entry. Each tuple holds
			/// type, count and value bytes.
			/// </summary>
			private readonly System.Collections.Generic.SortedDictionary<int, Tuple<int, int, byte[]>> entries = new System.Collections.Generic.SortedDictionary<int, Tuple<int, int, byte[]>>();

			public void Add(int tag, int type, params int[] values)
			{
				MemoryStream ms = new MemoryStream();
				foreach (int v in values)
					ms.Write(BitConverter.GetBytes(v), 0, type == 3 ? 2 : 4);
				entries[tag] = Tuple.Create(type, values.Length, ms.ToArray());
			}

			public void AddBytes(int tag, int type, byte[] bytes)
			{
				entries[tag] = Tuple.Create(type, bytes.Length, bytes);
			}

			public void AddRationals(int tag, int type, params int[] pairs)
			{
				MemoryStream ms = new MemoryStream();
				foreach (int v in pairs)
					ms.Write(BitConverter.GetBytes(v), 0, 4);
				// Each rational is two ints, so the count is half the number of values.
				entries[tag] = Tuple.Create(type, pairs.Length / 2, ms.ToArray());
			}

			/// <summary>The file, with the value of dataTag set to where data starts.</summary>
			public byte[] ToBytes(int dataTag, byte[] data)
			{
				// extra is where out-of-line values begin: an 8-byte header, a 2-byte entry count,
				// 12 bytes per entry and a 4-byte next-directory offset. dataTag must already have
				// an entry, since replacing it below must not change the count used here. For the
				// DNG's 20 entries this is 8 + 2 + 240 + 4 = 254.
				int extra = 8 + 2 + 12 * entries.Count + 4;
				int extraSize = 0;
				foreach (var e in entries.Values)
					if (e.Item3.Length > 4) extraSize += e.Item3.Length + (e.Item3.Length & 1);
				int dataOffset = extra + extraSize;
				entries[dataTag] = Tuple.Create(4, 1, BitConverter.GetBytes(dataOffset));
				MemoryStream head = new MemoryStream(), values = new MemoryStream();
				head.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 }, 0, 8);
				head.Write(BitConverter.GetBytes((short)entries.Count), 0, 2);
				foreach (var pair in entries)
				{
					head.Write(BitConverter.GetBytes((short)pair.Key), 0, 2);
					head.Write(BitConverter.GetBytes((short)pair.Value.Item1), 0, 2);
					head.Write(BitConverter.GetBytes(pair.Value.Item2), 0, 4);
					byte[] v = pair.Value.Item3;
					if (v.Length <= 4)
					{
						// Values of up to 4 bytes sit in the entry itself, zero-padded to 4.
						head.Write(v, 0, v.Length);
						head.Write(new byte[4 - v.Length], 0, 4 - v.Length);
					}
					else
					{
						// The offset is computed from the bytes written so far, padding included,
						// which matches the sizes added up above.
						head.Write(BitConverter.GetBytes(extra + (int)values.Length), 0, 4);
						values.Write(v, 0, v.Length);
						if ((v.Length & 1) != 0) values.WriteByte(0);
					}
				}
				// A zero next-directory offset marks this as the only directory.
				head.Write(new byte[4], 0, 4);
				values.WriteTo(head);
				head.Write(data, 0, data.Length);
				return head.ToArray();
			}
		}

		[Fact]
		public void CameraRawOpensThroughTheRawConverterUpright()
		{
			string path = File("portrait.dng");
			System.IO.File.WriteAllBytes(path, Dng(6));
			using (PhotoImage opened = new PhotoImage(path))
			{
				Assert.Equal(EImageFormatType.Raw, opened.ImageFormat);
				Assert.Equal(16, opened.BitsPerSample);
				// Turned a quarter to the right: the sensor's left (red) half is now on top.
				Assert.Equal(new Size(48, 64), opened.Size);
				// Channel 2 is red and 0 is blue. Rows 8 and 56 lie well inside the top and bottom
				// halves of the turned 48 x 64 image.
				int topRed = Sample(opened, 24, 8, 2), topBlue = Sample(opened, 24, 8, 0);
				int bottomRed = Sample(opened, 24, 56, 2), bottomBlue = Sample(opened, 24, 56, 0);
				Assert.True(topRed > 2 * topBlue, string.Format("top: red {0}, blue {1}", topRed, topBlue));
				Assert.True(bottomBlue > 2 * bottomRed, string.Format("bottom: red {0}, blue {1}", bottomRed, bottomBlue));
			}
		}

		[Fact]
		public void CameraRawLoadedAs8BitsKeepsItsColours()
		{
			string path = File("landscape.dng");
			System.IO.File.WriteAllBytes(path, Dng(1));
			bool correctCA = RegistryAccess.RawCorrectCA;
			// A static registry setting is changed, so the finally block restores it for the tests
			// that follow.
			RegistryAccess.RawCorrectCA = true;
			try
			{
				using (PhotoImage opened = new PhotoImage(path, false))
				{
					opened.Load16As8 = true;
					opened.LoadBuffer();
					Assert.Equal(8, opened.BitsPerSample);
					int leftRed = Sample(opened, 8, 24, 2), leftBlue = Sample(opened, 8, 24, 0);
					int rightRed = Sample(opened, 56, 24, 2), rightBlue = Sample(opened, 56, 24, 0);
					Assert.True(leftRed > 2 * leftBlue, string.Format("left: red {0}, blue {1}", leftRed, leftBlue));
					Assert.True(rightBlue > 2 * rightRed, string.Format("right: red {0}, blue {1}", rightRed, rightBlue));
				}
			}
			finally
			{
				RegistryAccess.RawCorrectCA = correctCA;
			}
		}

		/// <summary>Exposure time, f-number, ISO, exposure bias and focal length of an EXIF buffer.</summary>
		private static double[] Exposure(int[] exif)
		{
			// Example with this test's values: 1/125 = 0.008 s, 80/10 = f/8, ISO 200, a bias of
			// -1/3 and 50/1 = 50 mm.
			return new[] { (double)exif[0] / exif[1], (double)exif[2] / exif[3], exif[5], (double)exif[4] / exif[6], (double)exif[7] / exif[8] };
		}

		[Fact]
		public void SavedFilesCarryTheirMetadataAndTheSourceFilesMetadata()
		{
			// Exposure 1/125 s, f/8, ISO 200, bias -1/3 EV, 50 mm; an Adobe RGB profile.
			int[] exif = new int[60];
			// The first ten values are written in the buffer order that Exposure reads; the rest
			// stay zero.
			new[] { 1, 125, 80, 10, -1, 200, 3, 50, 1, 0 }.CopyTo(exif, 0);
			byte[] profile = QuarevelLib.GetColorProfileBuffer(EColorProfile.AdobeRGB);
			foreach (string name in new[] { "meta.jpg", "meta.tif" })
			{
				PhotoImage photo = Ldr(8, true);
				photo.ExifBuffer = exif;
				photo.IccProfile = profile;
				photo.ProfileLen = profile.Length;
				string path = File(name);
				// "meta.jpg".Substring(5) gives "jpg", the filter's extension.
				MainForm.SaveAs(photo, path, Filter(8, name.Substring(5)));
				using (PhotoImage opened = new PhotoImage(path, false))
				{
					Assert.Equal(Exposure(exif), Exposure(opened.ExifBuffer));
					Assert.Equal(profile, opened.IccProfile);
				}
			}

			// The source file's metadata is copied into what is saved from it, through exiftool.
			PhotoImage result = Ldr(8, true);
			result.SourceImageFileForMetaData = File("meta.jpg");
			string target = File("result.jpg");
			// The metadata must come from the source file named above, not from the fresh image's
			// own EXIF.
			MainForm.SaveAs(result, target, Filter(8, "jpg"));
			using (PhotoImage opened = new PhotoImage(target, false))
				Assert.Equal(Exposure(exif), Exposure(opened.ExifBuffer));
		}

		[Fact]
		public void AnOpenedJpegSavedAsTiffAndJpegKeepsItsCameraMakeAndModel()
		{
			string source = File("camera.jpg");
			MainForm.SaveAs(Ldr(8, true), source, Filter(8, "jpg"));
			// exiftool stamps a maker and model into the saved JPEG in place.
			Exiftool("-overwrite_original -Make=Maker -Model=Box " + source);
			using (PhotoImage opened = new PhotoImage(source))
				foreach (string name in new[] { "camera.tif", "camera2.jpg" })
				{
					// The filter is chosen by the name's extension without its dot.
					MainForm.SaveAs(opened, File(name), Filter(8, Path.GetExtension(name).Substring(1)));
					// -s3 prints only the values, one per line.
					Assert.Equal("Maker\nBox\n", Exiftool("-s3 -Make -Model " + File(name)));
				}
		}

		private static string Exiftool(string arguments)
		{
			// Shell execution must be off to redirect the output, which is read to its end before
			// the process is disposed.
			System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo("exiftool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			using (System.Diagnostics.Process exiftool = System.Diagnostics.Process.Start(start))
				return exiftool.StandardOutput.ReadToEnd();
		}

		[Fact]
		public void AFailedSaveIsReportedAndLeavesTheColoursAsTheyWere()
		{
			PhotoImage photo = Ldr(8, false);
			// Enumerable.ToArray makes a copy, so later changes to the live buffer cannot touch
			// it.
			byte[] before = photo.ImageBuffer.GetByteArray().ToArray();
			// Saved once, the image has a file to copy metadata from; none goes into the files of the folder.
			string saved = File("saved.jpg");
			MainForm.SaveAs(photo, saved, Filter(8, "jpg"));
			foreach (string extension in new[] { "jpg", "tif" })
			{
				string path = File("dirx." + extension);
				// A directory stands at the target path, so the save there must fail.
				Directory.CreateDirectory(path);
				System.IO.File.Copy(saved, Path.Combine(path, "inside.jpg"));
				QuarevelException e = Assert.Throws<QuarevelException>(() => MainForm.SaveAs(photo, path, Filter(8, extension)));
				Assert.Equal(string.Format(LocalText.TextMsgErrSave, path), e.Message);
				// The JPEG inside the directory must come out byte for byte unchanged.
				Assert.Equal(System.IO.File.ReadAllBytes(saved), System.IO.File.ReadAllBytes(Path.Combine(path, "inside.jpg")));
			}
			Assert.Equal(before, photo.ImageBuffer.GetByteArray());
		}

		[Fact]
		public void ResizedImagesKeepTheirPicture()
		{
			PhotoImage photo = Ldr(8, true);
			photo.Rescale(new Size(21, 21));
			// Rescale keeps the aspect ratio inside the 21 x 21 box: 63 x 47 shrinks by 3 to 21 x
			// 15.
			Assert.Equal(new Size(21, 15), photo.Size);
			// The smooth pattern: red grows to the right, green downwards.
			Color topLeft = photo.GetPixel(1, 1), bottomRight = photo.GetPixel(19, 13);
			// Pixels (1, 1) and (19, 13) sit near opposite corners of the smooth pattern, low and
			// high in both red and green.
			Assert.True(topLeft.R < 40 && topLeft.G < 40 && bottomRight.R > 215 && bottomRight.G > 215, topLeft + " " + bottomRight);

			string path = File("big.hdr");
			PhotoImage hdr = Hdr();
			MainForm.SaveAs(hdr, path, 1);
			using (PhotoImage opened = new PhotoImage(path, false))
			{
				// Read straight from the file at the smaller size, each pixel the mean of those it covers.
				opened.Resize(new Size(21, 15));
				byte[] pixels = opened.ImageBuffer.GetByteArray();
				// Pixel (10, 7) is near the middle row, where the green ramp of 0 to 5 is about
				// 2.5. Blue is 0.5 everywhere.
				double green = FromRgbe(pixels, (7 * 21 + 10) * 4, 1), blue = FromRgbe(pixels, (7 * 21 + 10) * 4, 2);
				Assert.InRange(green, 2.2, 2.8);
				Assert.InRange(blue, 0.49, 0.51);
			}
		}

		[Fact]
		public void AnOpenExrImageNotYetLoadedIsResizedFromItsLoadedBuffer()
		{
			string path = File("big.exr");
			// Entry 2 of the 32-bit save filter is the ZIP OpenEXR entry.
			MainForm.SaveAs(Hdr(), path, 2);
			using (PhotoImage opened = new PhotoImage(path, false))
			{
				opened.Resize(new Size(21, 15));
				byte[] pixels = opened.ImageBuffer.GetByteArray();
				Assert.InRange(FromRgbe(pixels, (7 * 21 + 10) * 4, 1), 2.2, 2.8);
			}
		}

		[Fact]
		public void BrokenFilesAndWrongExtensionsRaiseTheirExceptions()
		{
			PhotoImage photo = Ldr(8, false);
			string jpeg = File("good.jpg"), tiff = File("good.tif"), hdrFile = File("good.hdr");
			MainForm.SaveAs(photo, jpeg, Filter(8, "jpg"));
			MainForm.SaveAs(Ldr(8, false), tiff, Filter(8, "tif"));
			MainForm.SaveAs(Hdr(), hdrFile, 1);

			// A JPEG named as a TIFF, and text named as a JPEG, are of no format the program opens.
			string wrong = File("jpeg.tif"), text = File("text.jpg");
			System.IO.File.Copy(jpeg, wrong);
			System.IO.File.WriteAllText(text, "not an image");
			foreach (string path in new[] { wrong, text })
			{
				UknownFileTypeException e = Assert.Throws<UknownFileTypeException>(() => new PhotoImage(path));
				Assert.Equal(LocalText.TextMsgErrBadFileType, e.Message);
			}

			// Cut short after their headers.
			foreach (string path in new[] { jpeg, tiff })
			{
				string cut = File("cut" + Path.GetExtension(path));
				byte[] bytes = System.IO.File.ReadAllBytes(path);
				// The first two thirds of the file are kept, so the header reads but the pixel
				// data ends early.
				System.IO.File.WriteAllBytes(cut, new ArraySegment<byte>(bytes, 0, bytes.Length * 2 / 3).ToArray());
				CantOpenImageException e = Assert.Throws<CantOpenImageException>(() => new PhotoImage(cut));
				Assert.Equal(string.Format(LocalText.TextMsgErrOpen, cut), e.Message);
			}
			string cutHdr = File("cut.hdr");
			byte[] hdrBytes = System.IO.File.ReadAllBytes(hdrFile);
			// The Radiance file is cut at half and must raise its own HDR exception.
			System.IO.File.WriteAllBytes(cutHdr, new ArraySegment<byte>(hdrBytes, 0, hdrBytes.Length / 2).ToArray());
			Assert.Throws<CantOpenHdrException>(() => new PhotoImage(cutHdr));
		}
	}

}
