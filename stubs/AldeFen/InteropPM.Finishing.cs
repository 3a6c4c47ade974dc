// Stand-in for the native image engine (InteropPM), which cannot be had here: finishing touch, crop and mirror-ball unwrap.
// The finishing touch (get_hsl, post_adj, get_contrast_lut) applies a 16-bit tone curve, per-hue saturation and an unsharp
// mask; the crops copy a rectangle of rows; remap_ldr and remap_hdr unwrap a mirror ball that fills the image into a
// latitude/longitude panorama twice as wide. Samples are 8 or 16 bits, in the B, G, R order of the program's buffers (and alpha, left alone); 32-bit
// images of the engine are packed RGBE, 4 bytes a pixel (remap_hdr). nbProc is accepted and the work done on one thread.
// CropAndMoveImage moves one image of a stack into a packed stack of the common size.
using System;

using GarroLio;

namespace AldeFen
{
	public static partial class InteropPM
	{
		/// <summary>
		/// Moves one image of a stack: the top-left width x height pixels of the widthIn x heightIn image that starts
		/// offset samples into source (rows packed) go to slot imageIndex of dest, where width x height images of
		/// sppOut samples lie packed one after another. A one-channel image is repeated into each output channel.
		/// Returns 1.
		/// </summary>
		public static unsafe int CropAndMoveImage(PBuffer source, PBuffer dest, int width, int height, int widthIn, int heightIn, long offset, int imageIndex, int bps, int bpsOut, int spp, int sppOut)
		{
			if (bps != bpsOut)
			{
				throw NotYet("CropAndMoveImage (" + bps + " to " + bpsOut + " bits)");
			}
			long bytes = bps / 8;
			long outStart = (long)imageIndex * width * height * sppOut * bytes;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(offset * bytes, (long)widthIn * heightIn * spp * bytes, "the source image");
				to.Check(outStart, (long)width * height * sppOut * bytes, "the destination slot");
				for (long y = 0; y < height; y++)
				{
					for (long x = 0; x < width; x++)
					{
						byte* pixelIn = from.Pointer + (offset + (y * widthIn + x) * spp) * bytes;
						byte* pixelOut = to.Pointer + outStart + (y * width + x) * sppOut * bytes;
						for (int c = 0; c < sppOut; c++)
						{
							for (long b = 0; b < bytes; b++)
							{
								pixelOut[c * bytes + b] = pixelIn[(spp == 1 ? 0 : c) * bytes + b];
							}
						}
					}
				}
			}
			return 1;
		}

		/// <summary>
		/// Copies the width x height rectangle whose top-left pixel is (x, y) from source, rows of rowStrideIn samples,
		/// to dest, rows of rowStrideOut samples; each sample is bps / 8 bytes. A rectangle reaching outside source
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public static void CropLdr(int bps, int rowStrideIn, int width, int height, int rowStrideOut, int spp, int x, int y, PBuffer source, PBuffer dest)
		{
			FinCopyRect(bps, rowStrideIn, width, height, rowStrideOut, spp, x, y, source, dest);
		}

		/// <summary>
		/// Copies the newWidth x newHeight rectangle at (x, y) of a width x height image with rows of rowStride samples
		/// into dest with rows of newWidth * spp samples. Returns 1. Mode 1, the only one the program uses, copies the
		/// samples as they are.
		/// </summary>
		public static int extract_crop(int mode, int width, int height, int spp, int rowStride, int bps, int newWidth, int newHeight, int x, int y, PBuffer source, PBuffer dest)
		{
			if (x + newWidth > width || y + newHeight > height)
			{
				throw new ArgumentOutOfRangeException("newWidth", string.Format("{0}x{1} at ({2},{3}) does not fit a {4}x{5} image", newWidth, newHeight, x, y, width, height));
			}
			FinCopyRect(bps, rowStride, newWidth, newHeight, newWidth * spp, spp, x, y, source, dest);
			return 1;
		}

		private static unsafe void FinCopyRect(int bps, int rowStrideIn, int width, int height, int rowStrideOut, int spp, int x, int y, PBuffer source, PBuffer dest)
		{
			if (width <= 0 || height <= 0)
			{
				return;
			}
			long bytes = bps / 8;
			long rowIn = rowStrideIn * bytes;
			long rowOut = rowStrideOut * bytes;
			long count = (long)width * spp * bytes;
			long start = y * rowIn + (long)x * spp * bytes;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				if (x < 0 || y < 0 || (long)(x + width) * spp * bytes > rowIn)
				{
					throw new ArgumentOutOfRangeException("x", string.Format("A rectangle at ({0},{1}) of {2} pixels a row is outside rows of {3} samples", x, y, width, rowStrideIn));
				}
				from.Check(start, rowIn * (height - 1) + count, "source");
				to.Check(0, rowOut * (height - 1) + count, "dest");
				for (long r = 0; r < height; r++)
				{
					Buffer.MemoryCopy(from.Pointer + start + r * rowIn, to.Pointer + r * rowOut, count, count);
				}
			}
		}

		/// <summary>
		/// Unwraps a mirror ball filling the width x height image (8 or 16 bits) into a 2 * width x height
		/// latitude/longitude panorama (see FinBallPoint). interpMethod: 1 linear, 2 cubic. Returns 1.
		/// </summary>
		public static unsafe int remap_ldr(int interpMethod, int bps, int width, int height, int rowStrideIn, int rowStrideOut, int spp, PBuffer source, PBuffer dest)
		{
			if (bps != 8 && bps != 16)
			{
				throw new ArgumentException("Bits per sample must be 8 or 16, not " + bps, "bps");
			}
			int bytes = bps / 8;
			int outWidth = 2 * width;
			float maxValue = bps == 8 ? 255 : 65535;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, ((long)rowStrideIn * (height - 1) + (long)width * spp) * bytes, "source");
				to.Check(0, ((long)rowStrideOut * (height - 1) + (long)outWidth * spp) * bytes, "dest");
				float[] samples = new float[spp];
				int[] tapX = new int[16], tapY = new int[16];
				float[] tapWeight = new float[16];
				for (int v = 0; v < height; v++)
				{
					for (int u = 0; u < outWidth; u++)
					{
						double sx, sy;
						FinBallPoint(u, v, width, height, out sx, out sy);
						for (int c = 0; c < spp; c++)
						{
							samples[c] = 0;
						}
						int taps = FinInterpolate(interpMethod, sx, sy, width, height, tapX, tapY, tapWeight);
						for (int t = 0; t < taps; t++)
						{
							byte* p = from.Pointer + ((long)tapY[t] * rowStrideIn + (long)tapX[t] * spp) * bytes;
							for (int c = 0; c < spp; c++)
							{
								samples[c] += tapWeight[t] * FinSample(p, c, bytes);
							}
						}
						byte* q = to.Pointer + ((long)v * rowStrideOut + (long)u * spp) * bytes;
						for (int c = 0; c < spp; c++)
						{
							float s = Math.Max(0, Math.Min(maxValue, samples[c] + 0.5f));
							if (bytes == 1)
							{
								q[c] = (byte)s;
							}
							else
							{
								((ushort*)q)[c] = (ushort)s;
							}
						}
					}
				}
			}
			return 1;
		}

		/// <summary>
		/// As remap_ldr for an HDR image of packed RGBE pixels (R, G, B mantissas, then the exponent), which are
		/// interpolated as floating-point colours.
		/// </summary>
		public static unsafe int remap_hdr(int interpMethod, int width, int height, PBuffer source, PBuffer dest)
		{
			int outWidth = 2 * width;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, (long)width * height * 4, "source");
				to.Check(0, (long)outWidth * height * 4, "dest");
				float[] rgb = new float[3];
				float[] pixel = new float[3];
				int[] tapX = new int[16], tapY = new int[16];
				float[] tapWeight = new float[16];
				for (int v = 0; v < height; v++)
				{
					for (int u = 0; u < outWidth; u++)
					{
						double sx, sy;
						FinBallPoint(u, v, width, height, out sx, out sy);
						rgb[0] = rgb[1] = rgb[2] = 0;
						int taps = FinInterpolate(interpMethod, sx, sy, width, height, tapX, tapY, tapWeight);
						for (int t = 0; t < taps; t++)
						{
							Rgbe.ToFloat(from.Pointer + ((long)tapY[t] * width + tapX[t]) * 4, pixel);
							for (int c = 0; c < 3; c++)
							{
								rgb[c] += tapWeight[t] * pixel[c];
							}
						}
						Rgbe.FromFloat(rgb[0], rgb[1], rgb[2], to.Pointer + ((long)v * outWidth + u) * 4);
					}
				}
			}
			return 1;
		}

		/// <summary>
		/// Where the panorama pixel (u, v) of a 2 * width x height panorama is seen in the mirror ball: the ball fills
		/// the width x height photo, taken from far in front of it. Column u is the longitude, from -180 degrees at the
		/// left edge to 180 at the right, row v the latitude, from 90 (up) at the top to -90 at the bottom. Longitude 0
		/// at latitude 0 looks back at the camera, which the ball shows at its centre; longitude 180 is behind the
		/// ball, at its rim. The ball's normal halves the way between the looking direction and the camera's, and its
		/// x, y give the point on the ball. sx, sy are in pixels, pixel (i, j) having its centre at (i, j).
		/// </summary>
		private static void FinBallPoint(int u, int v, int width, int height, out double sx, out double sy)
		{
			double lon = (u + 0.5) / (2.0 * width) * 2 * Math.PI - Math.PI;
			double lat = Math.PI / 2 - (v + 0.5) / height * Math.PI;
			double dx = Math.Cos(lat) * Math.Sin(lon);
			double dy = Math.Sin(lat);
			double dz = Math.Cos(lat) * Math.Cos(lon) + 1;
			double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
			if (len < 1e-12)
			{
				dx = 1;
				dy = 0;
				len = 1;
			}
			sx = width / 2.0 + dx / len * (width / 2.0) - 0.5;
			sy = height / 2.0 - dy / len * (height / 2.0) - 0.5;
		}

		/// <summary>
		/// The source pixels the value at (sx, sy) is made of, in x, y, with their weights (adding up to 1); returns
		/// how many: method 1 the four around it (linear), 2 the sixteen around it (cubic, Catmull-Rom). Pixels
		/// beyond the edge repeat the edge.
		/// </summary>
		private static int FinInterpolate(int method, double sx, double sy, int width, int height, int[] x, int[] y, float[] weight)
		{
			int x0 = (int)Math.Floor(sx);
			int y0 = (int)Math.Floor(sy);
			float fx = (float)(sx - x0);
			float fy = (float)(sy - y0);
			int first = method == 1 ? 0 : -1;
			int last = method == 1 ? 1 : 2;
			int n = 0;
			for (int j = first; j <= last; j++)
			{
				float wy = method == 1 ? (j == 0 ? 1 - fy : fy) : FinCubic(j - fy);
				for (int i = first; i <= last; i++)
				{
					x[n] = FinClamp(x0 + i, width);
					y[n] = FinClamp(y0 + j, height);
					weight[n] = wy * (method == 1 ? (i == 0 ? 1 - fx : fx) : FinCubic(i - fx));
					n++;
				}
			}
			return n;
		}

		/// <summary>The Catmull-Rom weight of a pixel at distance t.</summary>
		private static float FinCubic(float t)
		{
			t = Math.Abs(t);
			if (t < 1)
			{
				return 1.5f * t * t * t - 2.5f * t * t + 1;
			}
			if (t < 2)
			{
				return -0.5f * t * t * t + 2.5f * t * t - 4 * t + 2;
			}
			return 0;
		}

		private static int FinClamp(int i, int size)
		{
			return i < 0 ? 0 : (i >= size ? size - 1 : i);
		}

		/// <summary>
		/// The 16-bit tone curve of the downsizing presets, lut[i] for the 65536 input values. contrastFactors:
		/// [0] contrast reduction: 1 bends the curve to the inverse of the S of smoothstep, a negative value bends it
		/// to that S (more contrast); [1] the darkest and [2] the brightest allowable histogram positions: inputs
		/// below [1] / 4 turn black, above 1 - [2] / 4 white, the range between is stretched (a negative value
		/// widens it instead); [3] gamma brightening: the curve is raised to the power 2^-[3].
		/// </summary>
		public static void get_contrast_lut(float[] contrastFactors, int[] lut)
		{
			double low = contrastFactors[1] / 4.0;
			double high = 1 - contrastFactors[2] / 4.0;
			double power = Math.Pow(2, -contrastFactors[3]);
			for (int i = 0; i < lut.Length && i < 0x10000; i++)
			{
				double x = i / 65535.0;
				x = high > low ? (x - low) / (high - low) : (x < low ? 0 : 1);
				x = Math.Max(0, Math.Min(1, x));
				x = Math.Pow(x, power);
				x -= contrastFactors[0] * (x * x * (3 - 2 * x) - x);
				lut[i] = (int)Math.Round(Math.Max(0, Math.Min(1, x)) * 65535);
			}
		}

		/// <summary>
		/// Fills hslMap with three bytes a pixel, rows of width pixels without padding: hue (0-255 for 0-360 degrees),
		/// saturation and lightness (0-255), as HSL gives them from the pixel's colour (grey for one sample a pixel).
		/// Returns 1. Mode 1, the only one the program uses, reads the samples as B, G, R.
		/// </summary>
		public static unsafe int get_hsl(int nbProc, int width, int height, int spp, int mode, int rowStride, int bps, PBuffer source, PBuffer hslMap)
		{
			FinCheckLayout(bps);
			int bytes = bps / 8;
			float maxValue = bps == 8 ? 255 : 65535;
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView map = new BufferView(hslMap, "hslMap"))
			{
				from.Check(0, ((long)rowStride * (height - 1) + (long)width * spp) * bytes, "source");
				map.Check(0, (long)width * height * 3, "hslMap");
				float h, s, l;
				for (int y = 0; y < height; y++)
				{
					byte* row = from.Pointer + (long)y * rowStride * bytes;
					byte* m = map.Pointer + (long)y * width * 3;
					for (int x = 0; x < width; x++, m += 3)
					{
						float b = FinSample(row, x * spp, bytes) / maxValue;
						float g = spp >= 3 ? FinSample(row, x * spp + 1, bytes) / maxValue : b;
						float r = spp >= 3 ? FinSample(row, x * spp + 2, bytes) / maxValue : b;
						FinRgbToHsl(r, g, b, out h, out s, out l);
						m[0] = (byte)((int)(h * 256 / 360) & 255);
						m[1] = (byte)(s * 255 + 0.5f);
						m[2] = (byte)(l * 255 + 0.5f);
					}
				}
			}
			return 1;
		}

		/// <summary>
		/// The finishing touch on image in place, in this order: lut16 (65536 entries, null for none) maps each
		/// colour sample, read as 16 bits; saturationAdjustments (one a hue degree) scales each pixel's colour away
		/// from its lightness by 1 + the value for its hue, the hue read from hslMap (get_hsl of the image before any
		/// change); sharpenParams (factor, radius, threshold; factor 0 for none)
		/// adds (factor - 1) times the difference from a Gaussian blur of that radius wherever the difference passes
		/// the threshold, counted in 8-bit levels.
		/// </summary>
		public static unsafe void post_adj(int nbProc, int width, int height, int spp, int mode, int rowStride, int bps, ushort[] lut16, float[] saturationAdjustments, float[] sharpenParams, PBuffer hslMap, PBuffer image)
		{
			FinCheckLayout(bps);
			int bytes = bps / 8;
			int maxValue = bps == 8 ? 255 : 65535;
			int colours = Math.Min(spp, 3);
			bool saturate = false;
			if (saturationAdjustments != null && spp >= 3)
			{
				foreach (float a in saturationAdjustments)
				{
					saturate |= a != 0;
				}
			}
			using (BufferView img = new BufferView(image, "image"))
			using (BufferView map = new BufferView(hslMap, "hslMap"))
			{
				img.Check(0, ((long)rowStride * (height - 1) + (long)width * spp) * bytes, "image");
				map.Check(0, (long)width * height * 3, "hslMap");
				float[] c = new float[3];
				for (int y = 0; y < height; y++)
				{
					byte* row = img.Pointer + (long)y * rowStride * bytes;
					for (int x = 0; x < width; x++)
					{
						for (int k = 0; k < colours; k++)
						{
							int v = FinSample(row, x * spp + k, bytes);
							if (lut16 != null)
							{
								v = bytes == 1 ? (lut16[v * 257] * 255 + 32767) / 65535 : lut16[v];
							}
							c[k] = v;
						}
						if (saturate)
						{
							int hue = map.Pointer[((long)y * width + x) * 3] * 360 / 256;
							float factor = Math.Max(0, 1 + saturationAdjustments[hue % saturationAdjustments.Length]);
							float light = (Math.Max(c[0], Math.Max(c[1], c[2])) + Math.Min(c[0], Math.Min(c[1], c[2]))) / 2;
							for (int k = 0; k < 3; k++)
							{
								c[k] = light + (c[k] - light) * factor;
							}
						}
						for (int k = 0; k < colours; k++)
						{
							FinSetSample(row, x * spp + k, bytes, (int)Math.Max(0, Math.Min(maxValue, Math.Round(c[k]))));
						}
					}
				}
				if (sharpenParams != null && sharpenParams[0] > 0)
				{
					FinSharpen(img.Pointer, width, height, spp, colours, rowStride, bytes, maxValue, sharpenParams[0] - 1, sharpenParams[1], sharpenParams[2] * maxValue / 255);
				}
			}
		}

		private static unsafe void FinSharpen(byte* image, int width, int height, int spp, int colours, int rowStride, int bytes, int maxValue, float amount, float radius, float threshold)
		{
			double sigma = Math.Max(radius, 0.1);
			int reach = Math.Max(1, (int)Math.Ceiling(2 * sigma));
			float[] kernel = new float[2 * reach + 1];
			float sum = 0;
			for (int i = -reach; i <= reach; i++)
			{
				kernel[i + reach] = (float)Math.Exp(-i * i / (2 * sigma * sigma));
				sum += kernel[i + reach];
			}
			for (int i = 0; i < kernel.Length; i++)
			{
				kernel[i] /= sum;
			}
			float[] plane = new float[(long)width * height];
			float[] pass = new float[plane.Length];
			for (int k = 0; k < colours; k++)
			{
				for (int y = 0; y < height; y++)
				{
					byte* row = image + (long)y * rowStride * bytes;
					for (int x = 0; x < width; x++)
					{
						plane[(long)y * width + x] = FinSample(row, x * spp + k, bytes);
					}
				}
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						float v = 0;
						for (int i = -reach; i <= reach; i++)
						{
							v += kernel[i + reach] * plane[(long)y * width + FinClamp(x + i, width)];
						}
						pass[(long)y * width + x] = v;
					}
				}
				for (int y = 0; y < height; y++)
				{
					byte* row = image + (long)y * rowStride * bytes;
					for (int x = 0; x < width; x++)
					{
						float blur = 0;
						for (int i = -reach; i <= reach; i++)
						{
							blur += kernel[i + reach] * pass[(long)FinClamp(y + i, height) * width + x];
						}
						float v = plane[(long)y * width + x];
						float difference = v - blur;
						if (Math.Abs(difference) > threshold)
						{
							FinSetSample(row, x * spp + k, bytes, (int)Math.Max(0, Math.Min(maxValue, Math.Round(v + amount * difference))));
						}
					}
				}
			}
		}

		private static void FinCheckLayout(int bps)
		{
			if (bps != 8 && bps != 16)
			{
				throw new ArgumentException("Bits per sample must be 8 or 16, not " + bps, "bps");
			}
		}

		private static unsafe int FinSample(byte* row, int index, int bytes)
		{
			return bytes == 1 ? row[index] : ((ushort*)row)[index];
		}

		private static unsafe void FinSetSample(byte* row, int index, int bytes, int value)
		{
			if (bytes == 1)
			{
				row[index] = (byte)value;
			}
			else
			{
				((ushort*)row)[index] = (ushort)value;
			}
		}

		/// <summary>HSL of r, g, b in 0..1: hue in degrees 0..360, saturation and lightness 0..1.</summary>
		private static void FinRgbToHsl(float r, float g, float b, out float h, out float s, out float l)
		{
			float max = Math.Max(r, Math.Max(g, b));
			float min = Math.Min(r, Math.Min(g, b));
			float chroma = max - min;
			l = (max + min) / 2;
			if (chroma <= 0)
			{
				h = s = 0;
				return;
			}
			s = chroma / (1 - Math.Abs(2 * l - 1));
			if (s > 1)
			{
				s = 1;
			}
			if (max == r)
			{
				h = 60 * (((g - b) / chroma + 6) % 6);
			}
			else if (max == g)
			{
				h = 60 * ((b - r) / chroma + 2);
			}
			else
			{
				h = 60 * ((r - g) / chroma + 4);
			}
		}
	}
}
