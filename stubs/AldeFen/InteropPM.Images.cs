// Stand-in for the native image engine (InteropPM), which cannot be had here: reading and writing image files, colour profiles, pixel conversions, display, HDR statistics.
// Buffers as the engine lays them out: LDR images are rows from the top of rowStride samples (8-bit
// bytes or 16-bit ushorts), pixels in BGR order for the "Dib" readers and the display, RGB for the
// batch readers and the writers (PhotoImage swaps with BgrToRgb around saving). HDR images are
// packed RGBE: 4 bytes a pixel (R, G, B mantissas and a shared exponent, Radiance's encoding), no
// row padding, w * h * 4 bytes as their callers allocate them.
// Work handed on: JPEG and BMP go through System.Drawing (libgdiplus); TIFF is written here
// (TiffCodec) and read through ImageMagick; Radiance is read and written here (RadianceCodec); PSD
// and OpenEXR go through ImageMagick, camera raw files through dcraw, metadata copies through exiftool (ExternalTool).
// Readers turn mirrored and half-turned images (EXIF orientations 2 - 4) upright; quarter turns are
// left to the callers, which rotate those buffers themselves. Writers write upright pixels and no
// orientation. Colour profiles are carried, not applied: the display and profile transforms keep
// the pixels as they are.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using GarroLio;
using GarroLio.Exceptions;

namespace AldeFen
{
	public static partial class InteropPM
	{
		#region Sample conversions

		/// <summary>A source sample (8 or 16 bits) as a 16-bit value.</summary>
		private static int Sample16(Raster r, long i)
		{
			return r.Bytes != null ? r.Bytes[i] * 257 : r.Words[i];
		}

		/// <summary>
		/// Which source channel each output sample takes (RGB order of the source; -1 for the
		/// luminance of a colour source).
		/// </summary>
		private static int[] ChannelMap(int sourceChannels, int spp, bool bgr)
		{
			// -2: no such channel in the source (of 1 or 3 channels), the sample is opaque alpha.
			int[] map = new int[spp];
			for (int c = 0; c < spp; c++)
			{
				if (spp <= 2)
				{
					map[c] = c == 0 ? (sourceChannels >= 3 ? -1 : 0) : -2;
					continue;
				}
				int logical = bgr && c < 3 ? 2 - c : c;
				map[c] = logical >= 3 ? -2 : sourceChannels >= 3 ? logical : 0;
			}
			return map;
		}

		/// <summary>
		/// Writes a decoded image into an engine buffer: rows of rowStride samples from offset,
		/// spp samples of bps bits, BGR when asked; mirrored as flip asks (1 left-right, 2
		/// top-bottom, 3 both). A decoded image of another size than the caller's throws
		/// CantOpenImageException.
		/// </summary>
		private static unsafe void StoreLdr(Raster src, int flip, PBuffer image, long offset, int width, int height, int rowStride, int spp, int bps, bool bgr, string fileName)
		{
			if (src.Width != width || src.Height != height)
			{
				throw new CantOpenImageException(CantOpenImageException.ELoadingImageError.InvalidFile, fileName);
			}
			if (bps != 8 && bps != 16)
			{
				throw new ArgumentException("Bits per sample must be 8 or 16, not " + bps, "bps");
			}
			int bytes = bps / 8;
			int[] map = ChannelMap(src.Channels, spp, bgr);
			using (BufferView to = new BufferView(image, "image"))
			{
				to.Check(offset, ((long)rowStride * (height - 1) + (long)width * spp) * bytes, "image");
				for (int y = 0; y < height; y++)
				{
					int sy = (flip & 2) != 0 && flip < 4 ? height - 1 - y : y;
					byte* row = to.Pointer + offset + (long)y * rowStride * bytes;
					for (int x = 0; x < width; x++)
					{
						int sx = (flip & 1) != 0 && flip < 4 ? width - 1 - x : x;
						long s = ((long)sy * width + sx) * src.Channels;
						for (int c = 0; c < spp; c++)
						{
							int m = map[c];
							int v;
							if (m >= 0)
							{
								v = Sample16(src, s + m);
							}
							else if (m == -1)
							{
								v = (Sample16(src, s) * 299 + Sample16(src, s + 1) * 587 + Sample16(src, s + 2) * 114) / 1000;
							}
							else
							{
								v = 65535;
							}
							long at = (long)x * spp + c;
							if (bytes == 1)
							{
								row[at] = (byte)(v >> 8);
							}
							else
							{
								((ushort*)row)[at] = (ushort)v;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// An engine buffer as a decoded image: rows of rowStride samples of bytesPerSample bytes
		/// each, RGB order (as the writers get it), outBits 8 or 16 (16-bit samples are narrowed to
		/// their high byte for 8).
		/// </summary>
		private static unsafe Raster LoadLdr(PBuffer image, long offset, int width, int height, int rowStride, int spp, int bytesPerSample, int outBits)
		{
			Raster r = new Raster(width, height, spp, outBits);
			using (BufferView from = new BufferView(image, "image"))
			{
				from.Check(offset, ((long)rowStride * (height - 1) + (long)width * spp) * bytesPerSample, "image");
				long n = (long)width * spp;
				for (int y = 0; y < height; y++)
				{
					byte* row = from.Pointer + offset + (long)y * rowStride * bytesPerSample;
					long d = y * n;
					for (long i = 0; i < n; i++)
					{
						int v = bytesPerSample == 1 ? row[i] * 257 : ((ushort*)row)[i];
						if (outBits == 8)
						{
							r.Bytes[d + i] = (byte)(v >> 8);
						}
						else
						{
							r.Words[d + i] = (ushort)v;
						}
					}
				}
			}
			return r;
		}

		/// <summary>RGB floats into packed RGBE at offset.</summary>
		private static unsafe void StoreRgbe(float[] rgb, int width, int height, PBuffer image, long offset)
		{
			long pixels = (long)width * height;
			using (BufferView to = new BufferView(image, "image"))
			{
				to.Check(offset, pixels * 4, "image");
				byte* p = to.Pointer + offset;
				for (long i = 0; i < pixels; i++, p += 4)
				{
					Rgbe.FromFloat(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2], p);
				}
			}
		}

		/// <summary>Packed RGBE at offset as RGB floats.</summary>
		private static unsafe float[] LoadRgbe(PBuffer image, long offset, int width, int height)
		{
			long pixels = (long)width * height;
			float[] rgb = new float[pixels * 3];
			using (BufferView from = new BufferView(image, "image"))
			{
				from.Check(offset, pixels * 4, "image");
				byte* p = from.Pointer + offset;
				for (long i = 0; i < pixels; i++, p += 4)
				{
					float scale = Rgbe.Scale[p[3]];
					rgb[3 * i] = p[3] == 0 ? 0 : (p[0] + 0.5f) * scale;
					rgb[3 * i + 1] = p[3] == 0 ? 0 : (p[1] + 0.5f) * scale;
					rgb[3 * i + 2] = p[3] == 0 ? 0 : (p[2] + 0.5f) * scale;
				}
			}
			return rgb;
		}

		/// <summary>The turn code (ImageInfo.Flip) the file's own orientation gives, 0 when it gives none.</summary>
		private static int FlipOfFile(string fileName, EImageFormatType format)
		{
			try
			{
				using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					ImageHeaderReader reader = new ImageHeaderReader(fs);
					return reader.Read(format) ? ImageHeaderReader.FlipOfOrientation(reader.Orientation) : 0;
				}
			}
			catch (IOException)
			{
				return 0;
			}
		}

		private static CantOpenImageException CantOpen(string fileName)
		{
			return new CantOpenImageException(CantOpenImageException.ELoadingImageError.InvalidFile, fileName);
		}

		#endregion

		#region Reading files

		/// <summary>
		/// Decodes a JPEG file through System.Drawing: 1 channel for a gray JPEG, else 3 (RGB). A
		/// file whose coded data stops before its end marker is cut short and not taken.
		/// </summary>
		private static unsafe Raster ReadJpegRaster(string fileName)
		{
			try
			{
				byte[] data = File.ReadAllBytes(fileName);
				if (!JpegIsComplete(data))
				{
					throw CantOpen(fileName);
				}
				int channels;
				using (MemoryStream ms = new MemoryStream(data))
				{
					ImageHeaderReader header = new ImageHeaderReader(ms);
					channels = header.Read(EImageFormatType.Jpeg) && header.SamplesPerPixel == 1 ? 1 : 3;
				}
				using (MemoryStream ms = new MemoryStream(data))
				using (Image decoded = Image.FromStream(ms, false, true))
				{
					Bitmap bmp = (Bitmap)decoded;
					Raster r = new Raster(bmp.Width, bmp.Height, channels, 8);
					BitmapData locked = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
					try
					{
						for (int y = 0; y < r.Height; y++)
						{
							byte* p = (byte*)locked.Scan0 + (long)y * locked.Stride;
							long d = (long)y * r.Width * channels;
							for (int x = 0; x < r.Width; x++, p += 3)
							{
								if (channels == 1)
								{
									r.Bytes[d++] = p[1];
								}
								else
								{
									r.Bytes[d++] = p[2];
									r.Bytes[d++] = p[1];
									r.Bytes[d++] = p[0];
								}
							}
						}
					}
					finally
					{
						bmp.UnlockBits(locked);
					}
					return r;
				}
			}
			catch (ArgumentException)
			{
				throw CantOpen(fileName);
			}
			catch (OutOfMemoryException)
			{
				// GDI+ reports data it cannot decode as out of memory.
				throw CantOpen(fileName);
			}
			catch (ExternalException)
			{
				throw CantOpen(fileName);
			}
		}

		/// <summary>True when the coded data after the first scan header reaches an end-of-image marker.</summary>
		private static bool JpegIsComplete(byte[] data)
		{
			int pos = 2;
			while (pos + 4 <= data.Length && data[pos] == 0xFF)
			{
				int marker = data[pos + 1];
				if (marker == 0xDA)
				{
					break;
				}
				if (marker == 0xFF || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
				{
					pos += marker == 0xFF ? 1 : 2;
					continue;
				}
				pos += 2 + ((data[pos + 2] << 8) | data[pos + 3]);
			}
			// In coded data 0xFF is followed by 0 (a stuffed byte) or a marker; only the end
			// marker is D9.
			for (int i = pos + 2; i + 1 < data.Length; i++)
			{
				if (data[i] == 0xFF && data[i + 1] == 0xD9)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>Reads a JPEG file into the buffer as RGB rows of width * spp bytes (batch layout).</summary>
		public static void ReadJpegFile(string fileName, PBuffer image, long offset)
		{
			Raster r = ReadJpegRaster(fileName);
			StoreLdr(r, FlipOfFile(fileName, EImageFormatType.Jpeg), image, offset, r.Width, r.Height, r.Width * r.Channels, r.Channels, 8, false, fileName);
		}

		/// <summary>Reads a JPEG file into the buffer as BGR rows of rowStride bytes.</summary>
		public static void ReadJpegFileAsDib(string fileName, int rowStride, PBuffer image, long offset)
		{
			Raster r = ReadJpegRaster(fileName);
			StoreLdr(r, FlipOfFile(fileName, EImageFormatType.Jpeg), image, offset, r.Width, r.Height, rowStride, r.Channels, 8, true, fileName);
		}

		/// <summary>
		/// Decodes the JPEG thumbnail held in jpegData. Pass 1 gives its size and samples per
		/// pixel; pass 2 decodes it into image as BGR rows of rowStride[0] bytes (3 samples). Returns
		/// 1, or -1 when the data cannot be decoded.
		/// </summary>
		public static unsafe int ReadJpgThumbnail(PBuffer jpegData, int length, int pass, int[] width, int[] height, int[] samplesPerPixel, int[] rowStride, PBuffer image)
		{
			byte[] data = new byte[length];
			using (BufferView from = new BufferView(jpegData, "jpegData"))
			{
				from.Check(0, length, "length");
				Marshal.Copy((IntPtr)from.Pointer, data, 0, length);
			}
			try
			{
				using (MemoryStream ms = new MemoryStream(data))
				using (Image decoded = Image.FromStream(ms, false, true))
				{
					Bitmap bmp = (Bitmap)decoded;
					width[0] = bmp.Width;
					height[0] = bmp.Height;
					samplesPerPixel[0] = 3;
					if (pass == 1)
					{
						rowStride[0] = QuarevelLib.CalcRowStride(bmp.Width, 3);
						return 1;
					}
					BitmapData locked = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
					try
					{
						using (BufferView to = new BufferView(image, "image"))
						{
							to.Check(0, (long)rowStride[0] * (bmp.Height - 1) + bmp.Width * 3L, "image");
							for (int y = 0; y < bmp.Height; y++)
							{
								Buffer.MemoryCopy((byte*)locked.Scan0 + (long)y * locked.Stride, to.Pointer + (long)y * rowStride[0], bmp.Width * 3L, bmp.Width * 3L);
							}
						}
					}
					finally
					{
						bmp.UnlockBits(locked);
					}
					return 1;
				}
			}
			catch (ArgumentException)
			{
				return -1;
			}
			catch (OutOfMemoryException)
			{
				return -1;
			}
			catch (ExternalException)
			{
				return -1;
			}
		}

		/// <summary>
		/// Decodes a TIFF page through ImageMagick (16-bit RGB). A file that is broken or cut short
		/// throws CantOpenImageException.
		/// </summary>
		private static Raster ReadTiffRaster(string fileName, int page, int width, int height)
		{
			float[] unused;
			Raster r = ReadThroughImageMagick(fileName + "[" + page + "]", width, height, false, out unused);
			if (r == null)
			{
				throw CantOpen(fileName);
			}
			return r;
		}

		/// <summary>
		/// Decodes a file through ImageMagick as width x height RGB: 16-bit samples into the
		/// raster, or (asFloat) float samples into floats and a null raster. Null when ImageMagick
		/// is missing, fails, or gives another size.
		/// </summary>
		private static Raster ReadThroughImageMagick(string source, int width, int height, bool asFloat, out float[] floats)
		{
			floats = null;
			List<string> args = new List<string> { ExternalTool.LocalPath(source) };
			if (asFloat)
			{
				// The samples are taken as they are: no conversion to or from a gamma curve.
				args.AddRange(new[] { "-set", "colorspace", "sRGB", "-depth", "32", "-define", "quantum:format=floating-point" });
			}
			else
			{
				args.AddRange(new[] { "-colorspace", "sRGB", "-depth", "16" });
			}
			args.AddRange(new[] { "-endian", "LSB", "RGB:-" });
			byte[] output;
			string errors;
			try
			{
				if (ExternalTool.Run(ExternalTool.ImageMagick, args, null, out output, out errors) != 0)
				{
					return null;
				}
			}
			catch (FileNotFoundException)
			{
				return null;
			}
			long samples = (long)width * height * 3;
			if (width <= 0 || height <= 0 || output.Length != samples * (asFloat ? 4 : 2))
			{
				return null;
			}
			if (asFloat)
			{
				floats = new float[samples];
				Buffer.BlockCopy(output, 0, floats, 0, output.Length);
				return null;
			}
			Raster r = new Raster(width, height, 3, 16);
			Buffer.BlockCopy(output, 0, r.Words, 0, output.Length);
			return r;
		}

		/// <summary>Reads a TIFF page into the buffer as RGB rows of width * spp samples (batch layout).</summary>
		public static int ReadTiffFile(string fileName, int page, int width, int height, int spp, int bps, PBuffer image, long offset)
		{
			Raster r = ReadTiffRaster(fileName, page, width, height);
			StoreLdr(r, FlipOfFile(fileName, EImageFormatType.Tiff), image, offset, width, height, width * spp, spp, bps, false, fileName);
			return 1;
		}

		/// <summary>Reads a TIFF page into the buffer as BGR rows of rowStride samples.</summary>
		public static int ReadTiffFileAsDib(string fileName, int page, int width, int height, int rowStride, int spp, int bps, PBuffer image, long offset)
		{
			Raster r = ReadTiffRaster(fileName, page, width, height);
			StoreLdr(r, FlipOfFile(fileName, EImageFormatType.Tiff), image, offset, width, height, rowStride, spp, bps, true, fileName);
			return 1;
		}

		/// <summary>
		/// The layout of a float TIFF for FloatingPointTiff2Rgbe: 0 width, 1 height, 2 samples per
		/// pixel, 3 bits per sample. Left as it is when the file cannot be read.
		/// </summary>
		public static void GetTiffInfoMac(string fileName, int[] info)
		{
			try
			{
				using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					ImageHeaderReader reader = new ImageHeaderReader(fs);
					if (reader.ReadTiffStructure())
					{
						info[0] = reader.Width;
						info[1] = reader.Height;
						info[2] = reader.SamplesPerPixel;
						info[3] = reader.BitsPerSample;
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

		/// <summary>
		/// Reads a float TIFF (the size GetTiffInfoMac gave) through ImageMagick into the buffer as
		/// RGBE, with its minimum, maximum and average luminance. Returns 1; -1 for a file that is
		/// not a 32-bit TIFF or that ImageMagick cannot decode.
		/// </summary>
		public static int FloatingPointTiff2Rgbe(string fileName, int[] info, float[] pixMin, float[] pixMax, float[] pixAverage, PBuffer image)
		{
			float[] rgb = null;
			if (info[3] == 32)
			{
				ReadThroughImageMagick(fileName + "[0]", info[0], info[1], true, out rgb);
			}
			if (rgb == null)
			{
				return -1;
			}
			StoreRgbe(rgb, info[0], info[1], image, 0);
			float[] pixDim = new float[3];
			GetHdrMinMax(info[0], info[1], image, 0, pixDim);
			pixMin[0] = pixDim[0];
			pixMax[0] = pixDim[1];
			pixAverage[0] = pixDim[2];
			return 1;
		}

		/// <summary>
		/// Reads a Radiance file into the buffer as RGBE; dims receives its width and height.
		/// Returns 1; -1 for a file that is not Radiance or is cut short, -2 when the buffer is
		/// too small for it.
		/// </summary>
		public static int ReadRadianceFileWithLoadingInMem(string fileName, int[] dims, PBuffer image)
		{
			int width, height;
			byte[] rgbe;
			try
			{
				rgbe = RadianceCodec.Read(fileName, out width, out height);
			}
			catch (IOException)
			{
				return -1;
			}
			catch (InvalidDataException)
			{
				return -1;
			}
			if (rgbe.Length > image.FullLength)
			{
				return -2;
			}
			dims[0] = width;
			dims[1] = height;
			CopyIn(rgbe, image, 0);
			return 1;
		}

		private static unsafe void CopyIn(byte[] data, PBuffer image, long offset)
		{
			using (BufferView to = new BufferView(image, "image"))
			{
				to.Check(offset, data.LongLength, "image");
				Marshal.Copy(data, 0, (IntPtr)(to.Pointer + offset), data.Length);
			}
		}

		private static unsafe byte[] CopyOut(PBuffer image, long offset, long length)
		{
			byte[] data = new byte[length];
			using (BufferView from = new BufferView(image, "image"))
			{
				from.Check(offset, length, "image");
				Marshal.Copy((IntPtr)(from.Pointer + offset), data, 0, data.Length);
			}
			return data;
		}

		/// <summary>
		/// Reads a Radiance file at previewWidth x previewHeight (each preview pixel the average of
		/// the file's pixels it covers) into preview as RGBE.
		/// </summary>
		public static unsafe void Read_Preview_RGBE(int width, int height, int previewWidth, int previewHeight, string fileName, PBuffer preview)
		{
			int w, h;
			byte[] rgbe = RadianceCodec.Read(fileName, out w, out h);
			fixed (byte* source = rgbe)
			{
				using (BufferView to = new BufferView(preview, "preview"))
				{
					to.Check(0, (long)previewWidth * previewHeight * 4, "preview");
					DownsampleRgbe(source, w, h, to.Pointer, previewWidth, previewHeight);
				}
			}
		}

		/// <summary>Box-filters packed RGBE from width x height to outWidth x outHeight.</summary>
		private static unsafe void DownsampleRgbe(byte* source, int width, int height, byte* dest, int outWidth, int outHeight)
		{
			for (int y = 0; y < outHeight; y++)
			{
				int y0 = (int)((long)y * height / outHeight);
				int y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * height / outHeight));
				for (int x = 0; x < outWidth; x++)
				{
					int x0 = (int)((long)x * width / outWidth);
					int x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * width / outWidth));
					double r = 0, g = 0, b = 0;
					int n = 0;
					for (int sy = y0; sy < y1 && sy < height; sy++)
					{
						byte* p = source + ((long)sy * width + x0) * 4;
						for (int sx = x0; sx < x1 && sx < width; sx++, p += 4, n++)
						{
							if (p[3] == 0)
							{
								continue;
							}
							float scale = Rgbe.Scale[p[3]];
							r += (p[0] + 0.5f) * scale;
							g += (p[1] + 0.5f) * scale;
							b += (p[2] + 0.5f) * scale;
						}
					}
					n = Math.Max(n, 1);
					Rgbe.FromFloat((float)(r / n), (float)(g / n), (float)(b / n), dest + ((long)y * outWidth + x) * 4);
				}
			}
		}

		/// <summary>
		/// Reads an OpenEXR file (through ImageMagick) into the buffer as RGBE, and its minimum,
		/// maximum and average luminance into pixDim. Returns 1; -1 for a file that is not OpenEXR,
		/// -3 when ImageMagick cannot decode it, -5 when ImageMagick is not installed.
		/// </summary>
		public static int ReadExrFile(string fileName, float[] pixDim, PBuffer image)
		{
			int width, height;
			try
			{
				using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					ImageHeaderReader reader = new ImageHeaderReader(fs);
					if (!reader.Read(EImageFormatType.Exr))
					{
						return -1;
					}
					width = reader.Width;
					height = reader.Height;
				}
			}
			catch (IOException)
			{
				return -1;
			}
			if (ExternalTool.Find(ExternalTool.ImageMagick) == null)
			{
				return -5;
			}
			float[] rgb;
			ReadThroughImageMagick(fileName, width, height, true, out rgb);
			if (rgb == null)
			{
				return -3;
			}
			StoreRgbe(rgb, width, height, image, 0);
			return GetHdrMinMax(width, height, image, 0, pixDim);
		}

		/// <summary>
		/// Reads the composite image of a Photoshop file (through ImageMagick) into the buffer:
		/// info is the file's ImageInfo array. 8 and 16-bit files give rows of rowStride samples of
		/// their depth (3 samples, 1 for gray with alpha), BGR when isRgb is 0; 32-bit files give
		/// packed RGBE. A file ImageMagick cannot decode throws CantOpenImageException.
		/// </summary>
		public static int ReadPsdFile(int isRgb, string fileName, int[] info, int rowStride, PBuffer image, long offset)
		{
			int width = info[ImageInfo.SlotWidth];
			int height = info[ImageInfo.SlotHeight];
			int spp = info[ImageInfo.SlotSamplesPerPixel];
			int bps = info[ImageInfo.SlotBitsPerSample];
			if (bps == 32)
			{
				float[] rgb;
				ReadThroughImageMagick(fileName + "[0]", width, height, true, out rgb);
				if (rgb == null)
				{
					throw CantOpen(fileName);
				}
				StoreRgbe(rgb, width, height, image, offset);
				return 1;
			}
			float[] unused;
			Raster r = ReadThroughImageMagick(fileName + "[0]", width, height, false, out unused);
			if (r == null)
			{
				throw CantOpen(fileName);
			}
			StoreLdr(r, 0, image, offset, width, height, rowStride, spp == 2 ? 1 : 3, bps, isRgb == 0, fileName);
			return 1;
		}

		#endregion

		#region Camera raw files

		/// <summary>
		/// Converts a camera raw file through dcraw. convParams: 0 demosaicing quality
		/// (EDemosaicingQuality: Medium gives AHD, Fast bilinear), 1 output colour space
		/// (EColorProfile; 2 is ProPhoto), 2 white balance (EWhiteBalance.AsShot, or a colour
		/// temperature in kelvin the image is corrected from), 3 highlight recovery (1 blends
		/// clipped highlights).
		/// With info slots 2, 3 set (a preview size) the image is made at that size with 8-bit
		/// samples; else at the sensor size with 16-bit samples, turned as the file's flip asks
		/// except for quarter turns (info slot 15), which the callers do. Rows hold rowOut samples
		/// (0: width * 3), BGR when isBgr is 1, on the sRGB tone curve when applySrgb is 1 (else
		/// linear). Slot 16 (RawColorScalingNoHL) is set to 0: no further scaling. Returns 1; -1
		/// when dcraw cannot convert the file, -2 when dcraw is not installed, -3 when the buffer
		/// is too small.
		/// </summary>
		public static unsafe int raw_convert(int nbProc, string fileName, int[] convParams, int[] info, int rowOut, int isBgr, int applySrgb, PBuffer image, long offset)
		{
			bool preview = info[ImageInfo.SlotOutputWidth] > 0 && info[ImageInfo.SlotOutputHeight] > 0;
			int flip = info[ImageInfo.SlotFlip];
			List<string> args = new List<string> { "-c", "-4", "-w" };
			args.Add("-t");
			args.Add(!preview && flip > 0 && flip < 4 ? flip.ToString(CultureInfo.InvariantCulture) : "0");
			args.Add("-o");
			args.Add(convParams[1] == (int)EColorProfile.AdobeRGB ? "2" : convParams[1] == 2 ? "4" : "1");
			args.Add("-H");
			args.Add(convParams[3] != 0 ? "2" : "0");
			if (preview)
			{
				args.Add("-h");
			}
			else
			{
				args.Add("-q");
				args.Add(convParams[0] == (int)EDemosaicingQuality.Fast ? "0" : "3");
			}
			args.Add(ExternalTool.LocalPath(fileName));
			byte[] ppm;
			string errors;
			try
			{
				if (ExternalTool.Run(ExternalTool.RawConverter, args, null, out ppm, out errors) != 0)
				{
					return -1;
				}
			}
			catch (FileNotFoundException)
			{
				return -2;
			}
			Raster r = ParsePpm(ppm);
			if (r == null)
			{
				return -1;
			}
			info[ImageInfo.SlotRawColorScalingNoHL] = 0;

			// White balance from a colour temperature, on the linear values.
			float[] gains = convParams[2] > 0 ? TemperatureGains(convParams[2]) : null;
			ushort[] curve = new ushort[65536];
			for (int v = 0; v < 65536; v++)
			{
				curve[v] = applySrgb == 1 ? (ushort)Math.Round(SrgbEncode(v / 65535.0) * 65535) : (ushort)v;
			}
			for (long i = 0; i < r.Words.LongLength; i++)
			{
				int v = r.Words[i];
				if (gains != null)
				{
					v = (int)Math.Min(65535, v * gains[i % 3]);
				}
				r.Words[i] = curve[v];
			}

			if (preview)
			{
				int outWidth = info[ImageInfo.SlotOutputWidth];
				int outHeight = info[ImageInfo.SlotOutputHeight];
				Raster small = ResizeRaster(r, outWidth, outHeight);
				StoreLdr(small, 0, image, offset, outWidth, outHeight, rowOut > 0 ? rowOut : outWidth * 3, 3, 8, isBgr == 1, fileName);
				return 1;
			}
			int stride = rowOut > 0 ? rowOut : r.Width * 3;
			if (((long)stride * (r.Height - 1) + r.Width * 3L) * 2 > image.FullLength - offset)
			{
				return -3;
			}
			StoreLdr(r, 0, image, offset, r.Width, r.Height, stride, 3, 16, isBgr == 1, fileName);
			return 1;
		}

		/// <summary>A binary PPM (P6) as a raster, 16-bit samples; null when the data is not one.</summary>
		private static Raster ParsePpm(byte[] data)
		{
			int pos = 0;
			string[] fields = new string[4];
			for (int f = 0; f < 4; f++)
			{
				while (pos < data.Length && char.IsWhiteSpace((char)data[pos]))
				{
					pos++;
				}
				int start = pos;
				while (pos < data.Length && !char.IsWhiteSpace((char)data[pos]))
				{
					pos++;
				}
				fields[f] = Encoding.ASCII.GetString(data, start, pos - start);
			}
			pos++;
			int width, height, max;
			if (fields[0] != "P6" || !int.TryParse(fields[1], out width) || !int.TryParse(fields[2], out height) || !int.TryParse(fields[3], out max) || width <= 0 || height <= 0)
			{
				return null;
			}
			int bytes = max > 255 ? 2 : 1;
			long samples = (long)width * height * 3;
			if (max <= 0 || pos + samples * bytes > data.Length)
			{
				return null;
			}
			Raster r = new Raster(width, height, 3, 16);
			for (long i = 0; i < samples; i++)
			{
				int v = bytes == 2 ? (data[pos + 2 * i] << 8) | data[pos + 2 * i + 1] : data[pos + i];
				r.Words[i] = (ushort)Math.Min(65535L, v * 65535L / max);
			}
			return r;
		}

		/// <summary>
		/// Channel gains that take light of a colour temperature to neutral: the linear sRGB colour
		/// of a black body at 6500 K over that of one at the given temperature (green kept).
		/// </summary>
		private static float[] TemperatureGains(int kelvin)
		{
			double[] light = BlackBody(Math.Max(1667, Math.Min(25000, kelvin)));
			double[] white = BlackBody(6500);
			return new[] { (float)(white[0] / light[0]), 1f, (float)(white[2] / light[2]) };
		}

		/// <summary>Linear sRGB of the Planckian locus at t kelvin (Kim et al. approximation), green 1.</summary>
		private static double[] BlackBody(double t)
		{
			double x = t <= 4000
				? -0.2661239e9 / (t * t * t) - 0.2343589e6 / (t * t) + 0.8776956e3 / t + 0.179910
				: -3.0258469e9 / (t * t * t) + 2.1070379e6 / (t * t) + 0.2226347e3 / t + 0.240390;
			double y = t <= 2222
				? -1.1063814 * x * x * x - 1.34811020 * x * x + 2.18555832 * x - 0.20219683
				: t <= 4000
					? -0.9549476 * x * x * x - 1.37418593 * x * x + 2.09137015 * x - 0.16748867
					: 3.0817580 * x * x * x - 5.87338670 * x * x + 3.75112997 * x - 0.37001483;
			double X = x / y, Y = 1, Z = (1 - x - y) / y;
			double r = 3.2406 * X - 1.5372 * Y - 0.4986 * Z;
			double g = -0.9689 * X + 1.8758 * Y + 0.0415 * Z;
			double b = 0.0557 * X - 0.2040 * Y + 1.0570 * Z;
			return new[] { Math.Max(r / g, 1e-3), 1, Math.Max(b / g, 1e-3) };
		}

		/// <summary>A box-filtered copy of a 16-bit raster at another size, with 8-bit samples.</summary>
		private static Raster ResizeRaster(Raster r, int width, int height)
		{
			Raster o = new Raster(width, height, r.Channels, 8);
			for (int y = 0; y < height; y++)
			{
				int y0 = (int)((long)y * r.Height / height);
				int y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * r.Height / height));
				for (int x = 0; x < width; x++)
				{
					int x0 = (int)((long)x * r.Width / width);
					int x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * r.Width / width));
					for (int c = 0; c < r.Channels; c++)
					{
						long sum = 0;
						int n = 0;
						for (int sy = y0; sy < y1 && sy < r.Height; sy++)
						{
							for (int sx = x0; sx < x1 && sx < r.Width; sx++, n++)
							{
								sum += Sample16(r, ((long)sy * r.Width + sx) * r.Channels + c);
							}
						}
						o.Bytes[((long)y * width + x) * r.Channels + c] = (byte)(sum / Math.Max(n, 1) >> 8);
					}
				}
			}
			return o;
		}

		/// <summary>Multiplies the samples of a raw-converted image (rows of CalcRowStride(width, 3) samples) by the scaling, clamped.</summary>
		public static unsafe int enhanceRawConvertedImage(int width, int height, int bps, float rawColorScalingNoHL, PBuffer image, long offset)
		{
			int bytes = bps / 8;
			using (BufferView view = new BufferView(image, "image"))
			{
				long count = Math.Min((long)QuarevelLib.CalcRowStride(width, 3) * height, (view.Length - offset) / bytes);
				byte* p = view.Pointer + offset;
				for (long i = 0; i < count; i++)
				{
					if (bytes == 2)
					{
						((ushort*)p)[i] = (ushort)Math.Min(65535f, ((ushort*)p)[i] * rawColorScalingNoHL);
					}
					else
					{
						p[i] = (byte)Math.Min(255f, p[i] * rawColorScalingNoHL);
					}
				}
			}
			return 1;
		}

		#endregion

		#region Writing files

		/// <summary>
		/// The bytes per sample of a buffer written as bitsPerSample: a buffer holding two bytes a
		/// sample while 8 bits are asked for (PhotoImage.From16To8 asks so of a 16-bit image) is
		/// read as 16-bit and narrowed.
		/// </summary>
		private static int BufferBytesPerSample(PBuffer image, int width, int height, int rowStride, int spp, int bitsPerSample)
		{
			if (bitsPerSample != 8)
			{
				return bitsPerSample / 8;
			}
			long needed = (long)rowStride * (height - 1) + (long)width * spp;
			return image.FullLength >= 2 * needed ? 2 : 1;
		}

		/// <summary>
		/// Writes a file as the engine's writers report it, by their return value: 1 when written, -1 when
		/// the file cannot be written (a folder of that name, no access, a full disk).
		/// </summary>
		private static int Written(Action write)
		{
			try
			{
				write();
				return 1;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ExternalException)
			{
				return -1;
			}
		}

		/// <summary>
		/// Writes an RGB buffer (rows of rowStride samples) as a JPEG file through System.Drawing,
		/// at the quality (1 - 100) and the resolution of info (slots 0 - 7 of PhotoImage's save
		/// info: width, height, spp, bps, x and y dpi, profile length, 8-bit flag), with the ICC
		/// profile, EXIF, GPS and IPTC data given, and the tone-mapping method and its parameters as
		/// an XMP settings packet when a method is set. Returns 1, -1 when the file cannot be written.
		/// </summary>
		public static int WriteJpeg(string fileName, int quality, int[] info, int rowStride, byte[] profile, int[] exif, int[] gps, int iptcLen, byte[] iptc, int method, float[] tmParams, PBuffer image)
		{
			int width = info[0], height = info[1], spp = info[2];
			int bytes = BufferBytesPerSample(image, width, height, rowStride, spp, info[3]);
			Raster r = LoadLdr(image, 0, width, height, rowStride, spp, bytes, 8);
			byte[] jpeg;
			using (Bitmap bmp = ToBitmap(r, width, height, spp))
			{
				if (info[4] > 0)
				{
					bmp.SetResolution(info[4], info[5] > 0 ? info[5] : info[4]);
				}
				ImageCodecInfo codec = null;
				foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
				{
					if (c.FormatID == ImageFormat.Jpeg.Guid)
					{
						codec = c;
					}
				}
				using (EncoderParameters parameters = new EncoderParameters(1))
				using (MemoryStream ms = new MemoryStream())
				{
					parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(1, Math.Min(100, quality)));
					bmp.Save(ms, codec, parameters);
					jpeg = ms.ToArray();
				}
			}

			List<byte[]> segments = new List<byte[]>();
			byte[] tiff = TiffDirectory.MetadataBlock(exif, gps);
			if (tiff != null)
			{
				segments.Add(Segment(0xE1, Concat(Encoding.ASCII.GetBytes("Exif\0\0"), tiff)));
			}
			if (method > 0)
			{
				segments.Add(Segment(0xE1, Concat(Encoding.ASCII.GetBytes("http://ns.adobe.com/xap/1.0/\0"), new UTF8Encoding(false).GetBytes(BuildSettingsPacket(method, tmParams)))));
			}
			int profileLen = profile == null ? 0 : Math.Min(profile.Length, info[6] > 0 ? info[6] : profile.Length);
			const int iccChunk = 65535 - 2 - 14;
			int chunks = (profileLen + iccChunk - 1) / iccChunk;
			for (int i = 0; i < chunks; i++)
			{
				int n = Math.Min(iccChunk, profileLen - i * iccChunk);
				byte[] chunk = new byte[14 + n];
				Encoding.ASCII.GetBytes("ICC_PROFILE\0").CopyTo(chunk, 0);
				chunk[12] = (byte)(i + 1);
				chunk[13] = (byte)chunks;
				Array.Copy(profile, i * iccChunk, chunk, 14, n);
				segments.Add(Segment(0xE2, chunk));
			}
			if (iptc != null && iptcLen > 0 && iptcLen + 30 < 65535)
			{
				int n = Math.Min(iptcLen, iptc.Length);
				MemoryStream ps = new MemoryStream();
				ps.Write(Encoding.ASCII.GetBytes("Photoshop 3.0\08BIM"), 0, 18);
				ps.Write(new byte[] { 0x04, 0x04, 0, 0, (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }, 0, 8);
				ps.Write(iptc, 0, n);
				if ((n & 1) != 0)
				{
					ps.WriteByte(0);
				}
				segments.Add(Segment(0xED, ps.ToArray()));
			}

			// The segments go after the start marker and the JFIF segment, whose density is set to
			// the resolution.
			int insertAt = 2;
			if (jpeg.Length > 20 && jpeg[2] == 0xFF && jpeg[3] == 0xE0 && Encoding.ASCII.GetString(jpeg, 6, 4) == "JFIF")
			{
				if (info[4] > 0)
				{
					int dpiY = info[5] > 0 ? info[5] : info[4];
					jpeg[13] = 1;
					jpeg[14] = (byte)(info[4] >> 8);
					jpeg[15] = (byte)info[4];
					jpeg[16] = (byte)(dpiY >> 8);
					jpeg[17] = (byte)dpiY;
				}
				insertAt = 4 + ((jpeg[4] << 8) | jpeg[5]);
			}
			return Written(() =>
			{
				using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
				{
					fs.Write(jpeg, 0, insertAt);
					foreach (byte[] segment in segments)
					{
						fs.Write(segment, 0, segment.Length);
					}
					fs.Write(jpeg, insertAt, jpeg.Length - insertAt);
				}
			});
		}

		private static byte[] Segment(int marker, byte[] payload)
		{
			byte[] s = new byte[4 + payload.Length];
			s[0] = 0xFF;
			s[1] = (byte)marker;
			s[2] = (byte)((payload.Length + 2) >> 8);
			s[3] = (byte)(payload.Length + 2);
			payload.CopyTo(s, 4);
			return s;
		}

		private static byte[] Concat(byte[] a, byte[] b)
		{
			byte[] c = new byte[a.Length + b.Length];
			a.CopyTo(c, 0);
			b.CopyTo(c, a.Length);
			return c;
		}

		/// <summary>
		/// Writes an RGB buffer as an uncompressed TIFF file. info: PhotoImage's save info (width,
		/// height, spp, bps of the file, dpi, ...); rowStride is in bytes. The ICC profile, EXIF,
		/// GPS, IPTC and XMP data given go into the file; a set method replaces the XMP with its
		/// settings packet. Returns 1, -1 when the file cannot be written.
		/// </summary>
		public static int Buf2Tif(PBuffer image, int[] info, int rowStride, byte[] profile, int[] exif, int[] gps, int iptcLen, byte[] iptc, int method, float[] tmParams, int xmpLen, byte[] xmp, string fileName)
		{
			int width = info[0], height = info[1], spp = info[2], bits = info[3];
			int fileBytes = bits / 8;
			int strideSamples = rowStride / Math.Max(1, fileBytes);
			int bytes = BufferBytesPerSample(image, width, height, strideSamples, spp, bits);
			Raster r = LoadLdr(image, 0, width, height, strideSamples, spp, bytes, bits == 16 ? 16 : 8);
			byte[] icc = profile;
			if (icc != null && info[6] > 0 && info[6] < icc.Length)
			{
				icc = new byte[info[6]];
				Array.Copy(profile, icc, icc.Length);
			}
			byte[] iptcData = null;
			if (iptc != null && iptcLen > 0)
			{
				iptcData = new byte[Math.Min(iptcLen, iptc.Length)];
				Array.Copy(iptc, iptcData, iptcData.Length);
			}
			byte[] xmpData = null;
			if (method > 0)
			{
				xmpData = new UTF8Encoding(false).GetBytes(BuildSettingsPacket(method, tmParams));
			}
			else if (xmp != null && xmpLen > 0)
			{
				xmpData = new byte[Math.Min(xmpLen, xmp.Length)];
				Array.Copy(xmp, xmpData, xmpData.Length);
			}
			return Written(() => TiffCodec.Write(fileName, r, info[4], icc, exif, gps, iptcData, xmpData));
		}

		/// <summary>A 24-bit bitmap of an 8-bit raster of packed R, G, B rows (grey for one sample a pixel).</summary>
		private static unsafe Bitmap ToBitmap(Raster r, int width, int height, int spp)
		{
			Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			BitmapData locked = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			try
			{
				for (int y = 0; y < height; y++)
				{
					byte* p = (byte*)locked.Scan0 + (long)y * locked.Stride;
					long s = (long)y * width * spp;
					for (int x = 0; x < width; x++, p += 3, s += spp)
					{
						p[2] = r.Bytes[s];
						p[1] = spp >= 3 ? r.Bytes[s + 1] : r.Bytes[s];
						p[0] = spp >= 3 ? r.Bytes[s + 2] : r.Bytes[s];
					}
				}
			}
			finally
			{
				bmp.UnlockBits(locked);
			}
			return bmp;
		}

		/// <summary>Writes an RGB buffer (rows of rowStride samples) as a 24-bit BMP file through System.Drawing. Returns 1, -1 when the file cannot be written.</summary>
		public static int WriteBmp(string fileName, int width, int height, int rowStride, int spp, int bps, PBuffer image)
		{
			Raster r = LoadLdr(image, 0, width, height, rowStride, spp, bps / 8, 8);
			using (Bitmap bmp = ToBitmap(r, width, height, spp))
			{
				return Written(() => bmp.Save(fileName, ImageFormat.Bmp));
			}
		}

		/// <summary>
		/// Writes a packed RGBE buffer as a Radiance file with run-length encoded scanlines; the
		/// primaries (rgbwCoords, 8 values) are written when given, the profile name as a comment.
		/// Returns 1, -1 when the file cannot be written.
		/// </summary>
		public static int WriteRgbe(string fileName, int width, int height, int[] exif, float[] rgbwCoords, byte[] profileName32, PBuffer image)
		{
			byte[] rgbe = CopyOut(image, 0, (long)width * height * 4);
			string profileName = profileName32 == null ? null : Encoding.ASCII.GetString(profileName32).TrimEnd('\0');
			return Written(() => RadianceCodec.Write(fileName, width, height, rgbe, rgbwCoords, string.IsNullOrEmpty(profileName) ? null : "Colour profile: " + profileName));
		}

		/// <summary>
		/// Writes a packed RGBE buffer as an OpenEXR file (half floats) through ImageMagick, with
		/// the OpenEXR compression PhotoImage.SaveAsExr asks for: 4 PIZ, else (3) ZIP. Returns 1;
		/// -1 when ImageMagick fails, -5 when it is not installed.
		/// </summary>
		public static int WriteExr(string fileName, int width, int height, int compressionType, PBuffer image)
		{
			fileName = ExternalTool.LocalPath(fileName);
			float[] rgb = LoadRgbe(image, 0, width, height);
			byte[] input = new byte[rgb.Length * 4];
			Buffer.BlockCopy(rgb, 0, input, 0, input.Length);
			string compression = compressionType == 4 ? "Piz" : "Zip";
			List<string> args = new List<string>
			{
				"-size", string.Format(CultureInfo.InvariantCulture, "{0}x{1}", width, height),
				"-depth", "32", "-define", "quantum:format=floating-point", "-endian", "LSB", "RGB:-",
				"-set", "colorspace", "RGB", "-compress", compression, "EXR:" + fileName
			};
			byte[] output;
			string errors;
			try
			{
				return ExternalTool.Run(ExternalTool.ImageMagick, args, input, out output, out errors) == 0 && File.Exists(fileName) ? 1 : -1;
			}
			catch (FileNotFoundException)
			{
				return -5;
			}
		}

		/// <summary>
		/// Writes a packed RGBE buffer as a TIFF file of 32-bit float RGB samples. needNormalise
		/// (1 on every call) asks for the RGBE pixels as plain floats; their values are written
		/// unscaled. Returns 1, -1 when the file cannot be written.
		/// </summary>
		public static int WriteFloatingPointTiff(string fileName, int width, int height, int needNormalise, PBuffer image)
		{
			Raster r = new Raster(width, height, 3, 32);
			float[] rgb = LoadRgbe(image, 0, width, height);
			Array.Copy(rgb, r.Floats, rgb.Length);
			return Written(() => TiffCodec.Write(fileName, r, 0, null, null, null, null, null));
		}

		/// <summary>
		/// Adds a keyword record (IPTC 2:25) after the iptcLenIn bytes of iptcIn, starting with a
		/// record version (2:00) when there were none. Returns the bytes written to iptcOut.
		/// </summary>
		public static int AddIptcKeyword(int iptcLenIn, byte[] iptcIn, int keywordLen, string keyword, byte[] iptcOut)
		{
			int at = 0;
			if (iptcLenIn > 0 && iptcIn != null)
			{
				Array.Copy(iptcIn, iptcOut, iptcLenIn);
				at = iptcLenIn;
			}
			else
			{
				byte[] version = { 0x1C, 0x02, 0x00, 0x00, 0x02, 0x00, 0x02 };
				version.CopyTo(iptcOut, 0);
				at = version.Length;
			}
			byte[] text = Encoding.GetEncoding("ISO-8859-1").GetBytes(keyword.Substring(0, Math.Min(keywordLen, keyword.Length)));
			byte[] record = { 0x1C, 0x02, 0x19, (byte)(text.Length >> 8), (byte)text.Length };
			record.CopyTo(iptcOut, at);
			text.CopyTo(iptcOut, at + record.Length);
			return at + record.Length + text.Length;
		}

		/// <summary>
		/// Copies the metadata of sourceFile into targetFile with exiftool (the one at exiftoolPath
		/// when it is there, else the one on PATH), sets its software tag to originMeta, its
		/// orientation to normal (the pixels are written upright), and for a JPEG its embedded
		/// thumbnail to thumbFile. exiftool's messages go to logFile. Returns exiftool's exit code:
		/// 0 when done.
		/// </summary>
		public static int wrapMetadata(string sourceFile, string targetFile, string exiftoolPath, string thumbFile, string logFile, string originMeta, int mode)
		{
			string exiftool = !string.IsNullOrEmpty(exiftoolPath) && File.Exists(exiftoolPath) ? exiftoolPath : ExternalTool.Exiftool;
			List<string> args = new List<string> { "-m", "-overwrite_original", "-TagsFromFile", ExternalTool.LocalPath(sourceFile), "-all:all" };
			args.Add("-Orientation#=1");
			if (!string.IsNullOrEmpty(originMeta))
			{
				args.Add("-Software=" + originMeta);
			}
			EImageFormatType target = PhotoImage.GetProbableFileFormat(targetFile);
			if (target == EImageFormatType.Jpeg && !string.IsNullOrEmpty(thumbFile) && File.Exists(thumbFile))
			{
				args.Add("-ThumbnailImage<=" + ExternalTool.LocalPath(thumbFile));
			}
			args.Add(ExternalTool.LocalPath(targetFile));
			byte[] output;
			string errors;
			int code;
			try
			{
				code = ExternalTool.Run(exiftool, args, null, out output, out errors);
			}
			catch (FileNotFoundException e)
			{
				output = new byte[0];
				errors = e.Message;
				code = -1;
			}
			if (!string.IsNullOrEmpty(logFile))
			{
				try
				{
					File.WriteAllText(logFile, Encoding.UTF8.GetString(output) + errors);
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
			return code;
		}

		#endregion

		#region Colour profiles

		/// <summary>Reads an ICC profile file into profile. Returns its length, -1 when the file cannot be read.</summary>
		public static int ExtractColorProfile(string iccFileName, byte[] profile)
		{
			try
			{
				byte[] data = File.ReadAllBytes(iccFileName);
				int n = Math.Min(data.Length, profile.Length);
				Array.Copy(data, profile, n);
				return n;
			}
			catch (IOException)
			{
				return -1;
			}
			catch (UnauthorizedAccessException)
			{
				return -1;
			}
		}

		/// <summary>The profile's description as 8-bit characters ending with 0 (31 at most). Returns their number, 0 when it has none.</summary>
		public static int GetProfileName(int profileLen, byte[] profile, byte[] profileName32)
		{
			string name = IccProfile.Name(profile, profileLen);
			if (string.IsNullOrEmpty(name))
			{
				return 0;
			}
			byte[] chars = Encoding.GetEncoding("ISO-8859-1").GetBytes(name);
			int n = Math.Min(chars.Length, profileName32.Length - 1);
			Array.Clear(profileName32, 0, profileName32.Length);
			Array.Copy(chars, profileName32, n);
			return n;
		}

		/// <summary>The gamma of the profile's tone curve into gamma[0]. Returns 1, 0 when the profile has no curve.</summary>
		public static int trc_from_profile(byte[] profile, int profileLen, float[] gamma)
		{
			double g = IccProfile.Gamma(profile, profileLen);
			if (g <= 0)
			{
				return 0;
			}
			gamma[0] = (float)g;
			return 1;
		}

		/// <summary>
		/// Colours through the image's profile to the named one. The stand-in applies no profile:
		/// the pixels stay as they are (copied when source and dest differ).
		/// </summary>
		public static unsafe void transformThruColorProfile(int width, int height, int spp, int rowStride, PBuffer source, PBuffer dest, byte[] profile, int profileLen, string profileName)
		{
			if (ReferenceEquals(source, dest))
			{
				return;
			}
			long length = Math.Min(source.FullLength, dest.FullLength);
			MoveMem(source, 0, length, dest, 0);
		}

		/// <summary>
		/// The RGB to XYZ matrix of the primaries and white point (xR, yR, xG, yG, xB, yB, xW, yW):
		/// matrix[0] is 1, matrix[1 - 9] the matrix by rows. Returns 1, 0 for coordinates that give
		/// none.
		/// </summary>
		public static int GetRgbwToMatrix(float[] rgbwCoords, float[] matrix)
		{
			if (rgbwCoords == null || rgbwCoords.Length < 8)
			{
				return 0;
			}
			for (int i = 1; i < 8; i += 2)
			{
				if (!(rgbwCoords[i] > 0))
				{
					return 0;
				}
			}
			double[,] m = IccProfile.RgbToXyz(
				new double[] { rgbwCoords[0], rgbwCoords[1], rgbwCoords[2], rgbwCoords[3], rgbwCoords[4], rgbwCoords[5] },
				new double[] { rgbwCoords[6], rgbwCoords[7] });
			matrix[0] = 1;
			for (int i = 0; i < 9; i++)
			{
				matrix[1 + i] = (float)m[i / 3, i % 3];
			}
			return 1;
		}

		/// <summary>
		/// The matrix from the RGB of inMatrix (GetRgbwToMatrix's layout) to linear sRGB, in the
		/// same layout. Returns 1.
		/// </summary>
		public static int GetInToOutMatrix(float[] inMatrix, float[] inToOutMatrix)
		{
			double[,] input = new double[3, 3];
			for (int i = 0; i < 9; i++)
			{
				input[i / 3, i % 3] = inMatrix[1 + i];
			}
			double[,] srgb = IccProfile.RgbToXyz(new[] { 0.64, 0.33, 0.30, 0.60, 0.15, 0.06 }, new[] { 0.3127, 0.3290 });
			double[,] m = IccProfile.Multiply(IccProfile.Invert(srgb), input);
			inToOutMatrix[0] = 1;
			for (int i = 0; i < 9; i++)
			{
				inToOutMatrix[1 + i] = (float)m[i / 3, i % 3];
			}
			return 1;
		}

		#endregion

		#region Pixel conversions

		/// <summary>Swaps the first and third sample of every pixel (BGR and RGB). Returns 1.</summary>
		public static unsafe int BgrToRgb(int width, int height, int rowStride, int spp, int bps, PBuffer image)
		{
			if (spp < 3)
			{
				return 1;
			}
			int bytes = bps / 8;
			using (BufferView view = new BufferView(image, "image"))
			{
				view.Check(0, ((long)rowStride * (height - 1) + (long)width * spp) * bytes, "image");
				for (int y = 0; y < height; y++)
				{
					byte* row = view.Pointer + (long)y * rowStride * bytes;
					for (int x = 0; x < width; x++)
					{
						byte* a = row + (long)x * spp * bytes;
						byte* b = a + 2 * bytes;
						for (int k = 0; k < bytes; k++)
						{
							byte t = a[k];
							a[k] = b[k];
							b[k] = t;
						}
					}
				}
			}
			return 1;
		}

		/// <summary>
		/// Scales an 8 or 16-bit image (rows of rowStride samples) to outWidth x outHeight 8-bit BGR
		/// pixels (rows of outRowStride bytes), each the average of the source pixels it covers.
		/// </summary>
		public static unsafe void ZoomImage(float ratio, int width, int height, int rowStride, int outWidth, int outHeight, int outRowStride, int spp, int bps, PBuffer source, PBuffer dest)
		{
			int bytes = bps / 8;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, ((long)rowStride * (height - 1) + (long)width * spp) * bytes, "source");
				to.Check(0, (long)outRowStride * (outHeight - 1) + outWidth * 3L, "dest");
				long[] sum = new long[3];
				for (int y = 0; y < outHeight; y++)
				{
					int y0 = Math.Min(height - 1, (int)(y * ratio));
					int y1 = Math.Min(height, Math.Max(y0 + 1, (int)((y + 1) * ratio)));
					byte* o = to.Pointer + (long)y * outRowStride;
					for (int x = 0; x < outWidth; x++, o += 3)
					{
						int x0 = Math.Min(width - 1, (int)(x * ratio));
						int x1 = Math.Min(width, Math.Max(x0 + 1, (int)((x + 1) * ratio)));
						sum[0] = sum[1] = sum[2] = 0;
						for (int sy = y0; sy < y1; sy++)
						{
							byte* row = from.Pointer + (long)sy * rowStride * bytes;
							for (int sx = x0; sx < x1; sx++)
							{
								for (int c = 0; c < 3; c++)
								{
									long i = (long)sx * spp + (spp >= 3 ? c : 0);
									sum[c] += bytes == 1 ? row[i] : ((ushort*)row)[i] >> 8;
								}
							}
						}
						int n = (y1 - y0) * (x1 - x0);
						o[0] = (byte)(sum[0] / n);
						o[1] = (byte)(sum[1] / n);
						o[2] = (byte)(sum[2] / n);
					}
				}
			}
		}

		/// <summary>Scales a packed RGBE image to outWidth x outHeight, each pixel the average of those it covers.</summary>
		public static unsafe void Extract_Preview(int mode, int width, int height, int spp, int rowStride, int outRowStride, int outWidth, int outHeight, PBuffer source, PBuffer dest)
		{
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, (long)width * height * 4, "source");
				to.Check(0, (long)outWidth * outHeight * 4, "dest");
				DownsampleRgbe(from.Pointer, width, height, to.Pointer, outWidth, outHeight);
			}
		}

		/// <summary>
		/// Turns a pixel block clockwise by angle (0, 90, 180 or 270 degrees): width x height
		/// pixels of pixelBytes bytes, rows of sourceRow bytes, into rows of destRow bytes.
		/// </summary>
		private static unsafe void Rotate(byte* source, long sourceRow, byte* dest, long destRow, int width, int height, int pixelBytes, int angle)
		{
			angle = ((angle % 360) + 360) % 360;
			for (int y = 0; y < height; y++)
			{
				byte* s = source + y * sourceRow;
				for (int x = 0; x < width; x++, s += pixelBytes)
				{
					long dx, dy;
					switch (angle)
					{
						case 90:
							dx = height - 1 - y;
							dy = x;
							break;
						case 180:
							dx = width - 1 - x;
							dy = height - 1 - y;
							break;
						case 270:
							dx = y;
							dy = width - 1 - x;
							break;
						default:
							dx = x;
							dy = y;
							break;
					}
					byte* d = dest + dy * destRow + dx * pixelBytes;
					for (int k = 0; k < pixelBytes; k++)
					{
						d[k] = s[k];
					}
				}
			}
		}

		/// <summary>Turns a packed image (rows of width * spp samples) clockwise by angle. Returns 1.</summary>
		public static unsafe int pm_rotate(int angle, int width, int height, int spp, int bps, PBuffer source, long sourceOffset, PBuffer dest, long destOffset)
		{
			int pixel = spp * bps / 8;
			bool quarter = angle % 180 != 0;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				long size = (long)width * height * pixel;
				from.Check(sourceOffset, size, "source");
				to.Check(destOffset, size, "dest");
				Rotate(from.Pointer + sourceOffset, (long)width * pixel, to.Pointer + destOffset, (long)(quarter ? height : width) * pixel, width, height, pixel, angle);
			}
			return 1;
		}

		/// <summary>
		/// Turns an 8 or 16-bit image clockwise by angle: rows of rowStrideIn samples in, rows of
		/// rowStrideOut samples out. Returns 1.
		/// </summary>
		public static unsafe int RotateLdr(int angle, int bps, int width, int height, int rowStrideIn, int spp, int rowStrideOut, PBuffer source, PBuffer dest)
		{
			int bytes = bps / 8;
			bool quarter = angle % 180 != 0;
			int outWidth = quarter ? height : width;
			int outHeight = quarter ? width : height;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, ((long)rowStrideIn * (height - 1) + (long)width * spp) * bytes, "source");
				to.Check(0, ((long)rowStrideOut * (outHeight - 1) + (long)outWidth * spp) * bytes, "dest");
				Rotate(from.Pointer, (long)rowStrideIn * bytes, to.Pointer, (long)rowStrideOut * bytes, width, height, spp * bytes, angle);
			}
			return 1;
		}

		/// <summary>Turns a packed RGBE image clockwise by angle. Returns 1.</summary>
		public static unsafe int RotateHdr(int angle, int width, int height, PBuffer source, PBuffer dest)
		{
			return pm_rotate(angle, width, height, 4, 8, source, 0, dest, 0);
		}

		/// <summary>
		/// Narrows 16-bit samples to 8 bits in place: rows of rowStride bytes at offset become rows
		/// of rowStride / 2 bytes there, each sample its high byte.
		/// </summary>
		public static unsafe void from16to8(int width, int height, int spp, int rowStride, PBuffer image, long offset)
		{
			from16to8copy(width, height, spp, rowStride, image, offset, image, offset);
		}

		/// <summary>
		/// Narrows 16-bit samples (rows of rowStride bytes) into 8-bit ones in dest (rows of
		/// rowStride / 2 bytes), each sample its high byte.
		/// </summary>
		public static unsafe void from16to8copy(int width, int height, int spp, int rowStride, PBuffer source, long sourceOffset, PBuffer dest, long destOffset)
		{
			long n = (long)width * spp;
			long outRow = rowStride / 2;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(sourceOffset, (long)rowStride * (height - 1) + n * 2, "source");
				to.Check(destOffset, outRow * (height - 1) + n, "dest");
				// Row by row from the start: in place, no sample is written before it is read.
				byte* destBase = ReferenceEquals(source, dest) ? from.Pointer : to.Pointer;
				for (int y = 0; y < height; y++)
				{
					byte* s = from.Pointer + sourceOffset + (long)y * rowStride;
					byte* d = destBase + destOffset + y * outRow;
					for (long i = 0; i < n; i++)
					{
						d[i] = s[2 * i + 1];
					}
				}
			}
		}

		private static double SrgbEncode(double linear)
		{
			if (linear <= 0)
			{
				return 0;
			}
			if (linear >= 1)
			{
				return 1;
			}
			return linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
		}

		public static void apply_srgb_curve(int nbProc, int quality, int width, int height, int spp, int bps, int rowStride, PBuffer image)
		{
			apply_srgb_curve(nbProc, quality, width, height, spp, bps, rowStride, image, 0);
		}

		/// <summary>Puts linear 8 or 16-bit samples (rows of rowStride samples from offset) on the sRGB tone curve, in place.</summary>
		public static unsafe void apply_srgb_curve(int nbProc, int quality, int width, int height, int spp, int bps, int rowStride, PBuffer image, long offset)
		{
			int bytes = bps / 8;
			int levels = bytes == 1 ? 256 : 65536;
			int[] curve = new int[levels];
			for (int v = 0; v < levels; v++)
			{
				curve[v] = (int)Math.Round(SrgbEncode(v / (double)(levels - 1)) * (levels - 1));
			}
			using (BufferView view = new BufferView(image, "image"))
			{
				view.Check(offset, ((long)rowStride * (height - 1) + (long)width * spp) * bytes, "image");
				for (int y = 0; y < height; y++)
				{
					byte* row = view.Pointer + offset + (long)y * rowStride * bytes;
					for (long i = 0; i < (long)width * spp; i++)
					{
						if (bytes == 1)
						{
							row[i] = (byte)curve[row[i]];
						}
						else
						{
							((ushort*)row)[i] = (ushort)curve[((ushort*)row)[i]];
						}
					}
				}
			}
		}

		/// <summary>
		/// Levels: each sample between the black and white points (percent of full scale) is
		/// stretched to the full scale and raised to 1 / gamma; saturation is kept (the program
		/// asks for 100 %). Rows of rowStrideIn samples of bpsIn bits in, rowStrideOut samples of
		/// bpsOut bits out; may work in place.
		/// </summary>
		public static unsafe void adjustImageLevels(int nbProc, int width, int height, int spp, int sppIn, int sppOut, int rowStrideIn, int rowStrideOut, int bpsIn, int bpsOut, int mode, int blackPoint, int whitePoint, float gamma, int saturation, PBuffer source, PBuffer dest)
		{
			int bytesIn = bpsIn / 8, bytesOut = bpsOut / 8;
			double maxIn = bytesIn == 1 ? 255 : 65535, maxOut = bytesOut == 1 ? 255 : 65535;
			double black = blackPoint / 100.0, white = whitePoint / 100.0;
			double range = Math.Max(1e-6, white - black);
			double[] px = new double[Math.Max(spp, 1)];
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, ((long)rowStrideIn * (height - 1) + (long)width * spp) * bytesIn, "source");
				to.Check(0, ((long)rowStrideOut * (height - 1) + (long)width * spp) * bytesOut, "dest");
				byte* outBase = ReferenceEquals(source, dest) ? from.Pointer : to.Pointer;
				for (int y = 0; y < height; y++)
				{
					byte* rin = from.Pointer + (long)y * rowStrideIn * bytesIn;
					byte* rout = outBase + (long)y * rowStrideOut * bytesOut;
					for (int x = 0; x < width; x++)
					{
						for (int c = 0; c < spp; c++)
						{
							long i = (long)x * spp + c;
							double v = (bytesIn == 1 ? rin[i] : ((ushort*)rin)[i]) / maxIn;
							v = Math.Max(0, Math.Min(1, (v - black) / range));
							px[c] = gamma > 0 ? Math.Pow(v, 1 / gamma) : v;
						}
						for (int c = 0; c < spp; c++)
						{
							long i = (long)x * spp + c;
							double v = px[c] * maxOut + 0.5;
							if (bytesOut == 1)
							{
								rout[i] = (byte)v;
							}
							else
							{
								((ushort*)rout)[i] = (ushort)v;
							}
						}
					}
				}
			}
		}

		#endregion

		#region Display

		/// <summary>The sRGB tone curve over [0, 1] in 4096 steps, as 8-bit values.</summary>
		private static readonly byte[] displayCurve = MakeDisplayCurve();

		private static byte[] MakeDisplayCurve()
		{
			byte[] curve = new byte[4097];
			for (int i = 0; i <= 4096; i++)
			{
				curve[i] = (byte)Math.Round(SrgbEncode(i / 4096.0) * 255);
			}
			return curve;
		}

		/// <summary>
		/// The gain an HDR pixel is multiplied by before the sRGB curve: a pixel at the exposure
		/// value (the image's average luminance times the view's exposure level) shows at 18 %
		/// of white.
		/// </summary>
		private static float DisplayGain(float exposure)
		{
			return exposure > 0 ? 0.18f / exposure : 0.18f;
		}

		/// <summary>
		/// One pixel of an image as 8-bit BGR for the screen: 8-bit BGR as it is, 16-bit by its
		/// high bytes, gray repeated; RGBE (exponentsOfTwo given) decoded with the tables, scaled by
		/// the gain and put on the sRGB curve.
		/// </summary>
		private static unsafe void DisplayPixel(byte* p, int spp, int bytes, float gain, float[] scalingRatios, float[] exponentsOfTwo, byte* o)
		{
			if (exponentsOfTwo != null)
			{
				float scale = exponentsOfTwo[p[3]] * gain;
				for (int c = 0; c < 3; c++)
				{
					float v = scalingRatios[p[2 - c]] * scale;
					o[c] = displayCurve[v <= 0 ? 0 : v >= 1 ? 4096 : (int)(v * 4096)];
				}
				return;
			}
			for (int c = 0; c < 3; c++)
			{
				int k = spp >= 3 ? c : 0;
				o[c] = bytes == 1 ? p[k] : p[2 * k + 1];
			}
		}

		/// <summary>
		/// The whole image as a 24-bit bottom-up DIB for the screen: rows of rowStrideOut bytes,
		/// the last image row first. HDR (RGBE, exponentsOfTwo given) is exposed by exposure; the
		/// display profile is not applied.
		/// </summary>
		public static unsafe void createDibDrawableBitmap(int width, int height, int rowStrideIn, int rowStrideOut, int spp, int bps, float exposure, float[] scalingRatios, float[] exponentsOfTwo, byte[] profile, int profileLen, string displayProfileName, PBuffer source, PBuffer dest)
		{
			bool hdr = exponentsOfTwo != null && bps == 32;
			int bytes = hdr ? 1 : bps / 8;
			int pixel = hdr ? 4 : spp * bytes;
			long rowIn = hdr ? (long)width * 4 : (long)rowStrideIn * bytes;
			float gain = DisplayGain(exposure);
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, rowIn * (height - 1) + (long)width * pixel, "source");
				to.Check(0, (long)rowStrideOut * (height - 1) + width * 3L, "dest");
				for (int y = 0; y < height; y++)
				{
					byte* s = from.Pointer + y * rowIn;
					byte* o = to.Pointer + (long)(height - 1 - y) * rowStrideOut;
					for (int x = 0; x < width; x++, s += pixel, o += 3)
					{
						DisplayPixel(s, spp, bytes, gain, scalingRatios, hdr ? exponentsOfTwo : null, o);
					}
				}
			}
		}

		/// <summary>
		/// Renders the view of drawWidth x drawHeight screen pixels whose top left is at (toX,
		/// toY) of the image scaled by factor, into dest as 24-bit top-down rows of rowStrideOut
		/// bytes; screen pixels outside the image are black. Zoomed out, each screen pixel averages
		/// up to 3 x 3 image pixels of the ones it covers. The whole view is rendered on each call,
		/// so (fromX, fromY), where the previous call left it, is not needed.
		/// </summary>
		public static unsafe void CopyScaledBitmapFromBufferOptimized(int drawWidth, int drawHeight, int width, int height, int rowStrideOut, int rowStrideIn, int spp, int bps, int fromX, int fromY, int toX, int toY, float factor, float exposure, PBuffer dest, PBuffer source, float[] scalingRatios, float[] exponentsOfTwo, byte[] profile, int profileLen, string displayProfileName)
		{
			if (factor <= 0 || drawWidth <= 0 || drawHeight <= 0)
			{
				return;
			}
			bool hdr = exponentsOfTwo != null && bps == 32;
			int bytes = hdr ? 1 : bps / 8;
			int pixel = hdr ? 4 : spp * bytes;
			long rowIn = hdr ? (long)width * 4 : (long)rowStrideIn * bytes;
			float gain = DisplayGain(exposure);
			int steps = factor >= 1 ? 1 : Math.Min(3, (int)Math.Ceiling(1 / factor));
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, rowIn * (height - 1) + (long)width * pixel, "source");
				// The view is cut to the buffer, which is as large as the screen.
				drawWidth = Math.Min(drawWidth, rowStrideOut / 3);
				drawHeight = (int)Math.Min(drawHeight, to.Length / Math.Max(1, rowStrideOut));
				int[] xs = new int[drawWidth * steps];
				for (int dx = 0; dx < drawWidth; dx++)
				{
					for (int k = 0; k < steps; k++)
					{
						double sx = (toX + dx + (k + 0.5) / steps) / factor;
						xs[dx * steps + k] = sx >= 0 && sx < width ? (int)sx : -1;
					}
				}
				byte* px = stackalloc byte[3];
				int[] sum = new int[3];
				int[] ys = new int[steps];
				for (int dy = 0; dy < drawHeight; dy++)
				{
					byte* o = to.Pointer + (long)dy * rowStrideOut;
					for (int k = 0; k < steps; k++)
					{
						double sy = (toY + dy + (k + 0.5) / steps) / factor;
						ys[k] = sy >= 0 && sy < height ? (int)sy : -1;
					}
					for (int dx = 0; dx < drawWidth; dx++, o += 3)
					{
						sum[0] = sum[1] = sum[2] = 0;
						int n = 0;
						for (int ky = 0; ky < steps; ky++)
						{
							if (ys[ky] < 0)
							{
								continue;
							}
							byte* row = from.Pointer + ys[ky] * rowIn;
							for (int kx = 0; kx < steps; kx++)
							{
								int sx = xs[dx * steps + kx];
								if (sx < 0)
								{
									continue;
								}
								DisplayPixel(row + (long)sx * pixel, spp, bytes, gain, scalingRatios, hdr ? exponentsOfTwo : null, px);
								sum[0] += px[0];
								sum[1] += px[1];
								sum[2] += px[2];
								n++;
							}
						}
						if (n == 0)
						{
							o[0] = o[1] = o[2] = 0;
						}
						else
						{
							o[0] = (byte)(sum[0] / n);
							o[1] = (byte)(sum[1] / n);
							o[2] = (byte)(sum[2] / n);
						}
					}
				}
			}
		}

		/// <summary>
		/// An RGBE image as 8-bit BGR for a preview (rows of rowStride bytes), exposed so that a
		/// pixel at the average luminance shows at 18 % of white.
		/// </summary>
		public static unsafe void ReproduceRgbe(int width, int height, int rowStride, float pixAverage, PBuffer source, PBuffer dest)
		{
			float gain = DisplayGain(pixAverage);
			float[] ratios = Utils.PreCalculated.Instance.ScalingRatios;
			float[] exponents = Utils.PreCalculated.Instance.ExponentsOfTwo;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, (long)width * height * 4, "source");
				to.Check(0, (long)rowStride * (height - 1) + width * 3L, "dest");
				for (int y = 0; y < height; y++)
				{
					byte* s = from.Pointer + (long)y * width * 4;
					byte* o = to.Pointer + (long)y * rowStride;
					for (int x = 0; x < width; x++, s += 4, o += 3)
					{
						DisplayPixel(s, 3, 1, gain, ratios, exponents, o);
					}
				}
			}
		}

		#endregion

		#region HDR statistics

		/// <summary>
		/// Minimum, maximum and average luminance of a packed RGBE image at offset into pixDim.
		/// Returns 1, -1 when the buffer is too small.
		/// </summary>
		public static unsafe int GetHdrMinMax(int width, int height, PBuffer image, long offset, float[] pixDim)
		{
			long pixels = (long)width * height;
			using (BufferView view = new BufferView(image, "image"))
			{
				if (pixels <= 0 || offset < 0 || view.Length - offset < pixels * 4)
				{
					return -1;
				}
				byte* p = view.Pointer + offset;
				float min = float.MaxValue, max = 0;
				double total = 0;
				for (long i = 0; i < pixels; i++, p += 4)
				{
					float l = Rgbe.Luminance(p);
					if (l < min)
					{
						min = l;
					}
					if (l > max)
					{
						max = l;
					}
					total += l;
				}
				pixDim[0] = min;
				pixDim[1] = max;
				pixDim[2] = (float)(total / pixels);
			}
			return 1;
		}

		/// <summary>The luminance range the histogram bins cover: from the minimum (or max / 2^24 when that is 0) to the maximum.</summary>
		private static void HistogramRange(float[] pixDim, out double logLow, out double logHigh)
		{
			double high = Math.Max(pixDim[1], 1e-30f);
			double low = pixDim[0] > 0 ? pixDim[0] : high / (1 << 24);
			logLow = Math.Log(low, 2);
			logHigh = Math.Max(Math.Log(high, 2), logLow + 1e-6);
		}

		/// <summary>
		/// The histogram of a packed RGBE image's luminance over histogram.Length bins, even steps
		/// of log2 luminance between pixDim's minimum and maximum (black pixels in bin 0). Returns 1.
		/// </summary>
		public static unsafe int GetHdrHistogram(int width, int height, PBuffer image, float[] pixDim, int[] histogram)
		{
			double logLow, logHigh;
			HistogramRange(pixDim, out logLow, out logHigh);
			int bins = histogram.Length;
			double scale = (bins - 1) / (logHigh - logLow);
			Array.Clear(histogram, 0, bins);
			long pixels = (long)width * height;
			using (BufferView view = new BufferView(image, "image"))
			{
				view.Check(0, pixels * 4, "image");
				byte* p = view.Pointer;
				for (long i = 0; i < pixels; i++, p += 4)
				{
					float l = Rgbe.Luminance(p);
					int bin = l <= 0 ? 0 : (int)((Math.Log(l, 2) - logLow) * scale);
					histogram[bin < 0 ? 0 : bin >= bins ? bins - 1 : bin]++;
				}
			}
			return 1;
		}

		/// <summary>
		/// The luminance at each tenth of a histogram made by GetHdrHistogram: histoInfo[k] is the
		/// luminance below which k * 10 % of the pixels lie (0 the minimum, 10 the maximum).
		/// Returns 1, -1 for an empty histogram.
		/// </summary>
		public static int GetInfoHdrHisto(float[] pixDim, int bps, int[] histogram, float[] histoInfo)
		{
			double logLow, logHigh;
			HistogramRange(pixDim, out logLow, out logHigh);
			long total = 0;
			foreach (int count in histogram)
			{
				total += count;
			}
			if (total == 0)
			{
				return -1;
			}
			int bins = histogram.Length;
			long seen = 0;
			int k = 0;
			for (int bin = 0; bin < bins && k < histoInfo.Length; bin++)
			{
				seen += histogram[bin];
				while (k < histoInfo.Length && seen >= total * k / (histoInfo.Length - 1))
				{
					histoInfo[k++] = (float)Math.Pow(2, logLow + bin * (logHigh - logLow) / (bins - 1));
				}
			}
			histoInfo[0] = pixDim[0];
			histoInfo[histoInfo.Length - 1] = pixDim[1];
			return 1;
		}

		#endregion
	}
}
