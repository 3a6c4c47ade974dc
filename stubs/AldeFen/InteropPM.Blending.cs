// Stand-in for the native image engine (InteropPM), which cannot be had here: exposure fusion.
// Every blend is a weighted average of the exposures, pixel by pixel, each exposure weighted by how
// well exposed it is there: exp(-(L - 0.5)^2 / (2 * 0.2^2)) of its luminance L (0 to 1), which
// favours the exposure that is neither dark nor burnt out, so dark and bright areas both keep the
// detail of the exposure that caught them. The methods differ in what moves the weights:
//   Average        plain mean, no weights;
//   HSAuto         well exposedness times local contrast (Laplacian, kept in the gradient buffer)
//                  times colour saturation, the weights averaged over 5 x 5 pixels;
//   HSIntensive    the luminance averaged over the radius moves the weight; the strength narrows
//                  the well exposed band, saturation scales the colours;
//   HS2images      the two chosen exposures only;
//   pm_fusion5     Adjust (params[9] 0) and Realistic (params[9] 1), see AdjustParams.
// Stacks of exposures are laid image after image, each w * spp samples a row with no padding, at
// bpsIn; results are written with rows of rowStrideOut samples at bpsOut (8 or 16), the rest of a
// row set to 0. isBGR / rgb2bgr tells that the samples run blue, green, red (for the luminance);
// the result keeps the channel order of the exposures. createFakeExposures makes four exposures of
// one image one EV apart.
using System;

using GarroLio;
using GarroLio.Exceptions;

namespace AldeFen
{
	public static partial class InteropPM
	{
		/// <summary>Width of the well exposed band of luminance.</summary>
		private const float WellExposedSigma = 0.2f;

		/// <summary>Exposures createFakeExposures makes, and their EV steps from the first.</summary>
		private const int FakeExposureCount = 4;
		private const float FakeExposureFirstEv = -1.5f;

		/// <summary>Slots of the float[] parameters of pm_fusion5 (BlendingSettings.GetParams).</summary>
		private static class AdjustParams
		{
			public const int Accentuation = 0;       // Realistic: strength
			public const int BlendingPoint = 1;      // Realistic: highlights
			public const int Shadows = 2;
			public const int Saturation = 3;
			public const int WhiteClip = 4;
			public const int BlackClip = 5;
			public const int Midtone = 6;
			public const int Is360 = 7;
			public const int Sharpness = 8;
			public const int Realistic = 9;
		}

		#region Blending methods

		/// <summary>
		/// Reports the working memory pm_fusion5 needs beyond the pyramid in mem[0]: one float a
		/// pixel for the sum of the weights (mode 1, Adjust, and mode 2, Realistic, alike). Returns 1.
		/// </summary>
		public static int mem4fusion(int mode, int nbImages, InteropPMStructs.dim_param_struct dimParams, int blockWidth, int blockHeight, IntPtr[] memory)
		{
			memory[0] = new IntPtr((long)dimParams.wImage * dimParams.hImage * sizeof(float));
			return 1;
		}

		/// <summary>
		/// Adjust and Realistic fusion. Weights: well exposedness around a centre the blending point
		/// moves, in a band the accentuation (strength) narrows, times local contrast for Adjust
		/// (the weights averaged over 5 x 5 pixels);
		/// Realistic weighs each exposure by its luminance averaged over a twentieth of the image as
		/// well, for a gentler look. Then highlights, shadows, midtone (a gamma), black and white
		/// clip, saturation and sharpness (an unsharp mask) act on the result; a 360 degree image
		/// wraps around its left and right edges. The sum of the weights is kept in the extraMemory
		/// bytes at the end of dest. The result goes to dest with rows of wImage * spp samples at
		/// bpsOut, which the caller converts to its row stride; returns 0, or BadImage (-3) with no
		/// image.
		/// </summary>
		public static unsafe int pm_fusion5(InteropPMStructs.optim_param_struct optimParams, QuarevelCallbacks.ProgressCallback callback, float[] adjustParams, int nbImages, InteropPMStructs.dim_param_struct dimParams, int blockWidth, int blockHeight, float weight, float[] weights, PBuffer redMask, PBuffer images, int[] indexFixedExpo, PBuffer ghostMask, long extraMemory, PBuffer dest)
		{
			int w = dimParams.wImage;
			int h = dimParams.hImage;
			int spp = dimParams.spp;
			if (nbImages < 1)
			{
				return (int)EReturnCode.BadImage;
			}
			bool realistic = adjustParams[AdjustParams.Realistic] > 0;
			bool wrap = adjustParams[AdjustParams.Is360] > 0;
			float centre = 0.5f + (realistic ? 0 : adjustParams[AdjustParams.BlendingPoint] * 0.02f);
			float sigma = WellExposedSigma * (float)Math.Exp(-adjustParams[AdjustParams.Accentuation] * 0.08);
			int n = w * h;
			float[] acc = new float[(long)n * spp];
			float[] lum = new float[n];
			float[] wgt = new float[n];
			using (BufferView from = new BufferView(images, "images"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				long slot = (long)dimParams.rowIn * h * (dimParams.bpsIn / 8);
				from.Check(0, slot * nbImages, "images");
				to.Check(to.Length - extraMemory, (long)n * sizeof(float), "dest");
				float* sum = (float*)(to.Pointer + to.Length - extraMemory);
				for (int p = 0; p < n; p++)
				{
					sum[p] = 0;
				}
				for (int i = 0; i < nbImages; i++)
				{
					if (callback != null)
					{
						int cancel = 0;
						callback((float)i / nbImages, ref cancel);
					}
					byte* image = from.Pointer + slot * i;
					BlendLuminance(image, w, h, dimParams.rowIn, spp, dimParams.bpsIn, dimParams.isBGR, lum);
					if (realistic)
					{
						float[] local = BoxBlur(lum, w, h, Math.Max(1, Math.Min(w, h) / 20), wrap);
						for (int p = 0; p < n; p++)
						{
							wgt[p] = WellExposed(local[p], centre, sigma) * (float)Math.Sqrt(WellExposed(lum[p], centre, sigma));
						}
					}
					else
					{
						float[] contrast = LocalContrast(lum, w, h, wrap);
						for (int p = 0; p < n; p++)
						{
							wgt[p] = WellExposed(lum[p], centre, sigma) * (contrast[p] + 0.05f);
						}
						wgt = BoxBlur(wgt, w, h, 2, wrap);
					}
					AccumulateWeighted(image, w, h, dimParams.rowIn, spp, dimParams.bpsIn, wgt, acc, sum);
				}
				float shadows = adjustParams[AdjustParams.Shadows];
				float highlights = realistic ? adjustParams[AdjustParams.BlendingPoint] : 0;
				float gamma = (float)Math.Exp(-adjustParams[AdjustParams.Midtone] * 0.06);
				float black = realistic ? 0 : adjustParams[AdjustParams.BlackClip] * 0.01f;
				float white = realistic ? 0 : adjustParams[AdjustParams.WhiteClip] * 0.01f;
				float range = Math.Max(0.01f, 1 - white - black);
				for (int p = 0; p < n; p++)
				{
					float norm = sum[p] > 0 ? 1 / sum[p] : 0;
					for (int c = 0; c < spp; c++)
					{
						float v = acc[(long)p * spp + c] * norm;
						v += shadows * 0.03f * (1 - v) * (1 - v) - highlights * 0.03f * v * v;
						v = (Clamp01(v) - black) / range;
						acc[(long)p * spp + c] = (float)Math.Pow(Clamp01(v), gamma);
					}
				}
				Saturate(acc, n, spp, dimParams.isBGR, 1 + adjustParams[AdjustParams.Saturation] * 0.05f);
				Sharpen(acc, w, h, spp, dimParams.isBGR, adjustParams[AdjustParams.Sharpness] * 0.15f, wrap);
				to.Check(0, (long)w * spp * h * (dimParams.bpsOut / 8), "dest");
				WriteBlend(acc, w, h, spp, w * spp, dimParams.bpsOut, to.Pointer);
			}
			if (callback != null)
			{
				int cancel = 0;
				callback(1, ref cancel);
			}
			return 0;
		}

		/// <summary>The mean of the exposures, sample by sample. Returns 1, or BadImage (-3) with no image.</summary>
		public static unsafe int Average(int nbImages, int width, int height, int rowStrideOut, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer images, PBuffer dest)
		{
			if (nbImages < 1)
			{
				return (int)EReturnCode.BadImage;
			}
			int n = width * height;
			float[] acc = new float[(long)n * spp];
			float[] ones = new float[n];
			for (int p = 0; p < n; p++)
			{
				ones[p] = 1;
			}
			using (BufferView from = new BufferView(images, "images"))
			{
				long slot = StackSlot(width, height, spp, bpsIn);
				from.Check(0, slot * nbImages, "images");
				float[] sum = new float[n];
				fixed (float* s = sum)
				{
					for (int i = 0; i < nbImages; i++)
					{
						AccumulateWeighted(from.Pointer + slot * i, width, height, width * spp, spp, bpsIn, ones, acc, s);
					}
				}
				Normalise(acc, sum, spp);
			}
			WriteBlend(acc, width, height, spp, rowStrideOut, bpsOut, dest);
			return 1;
		}

		/// <summary>
		/// Automatic fusion: well exposedness times local contrast (the Laplacian of the luminance,
		/// kept as 16-bit values in the gradient buffer, w * h * 2 bytes) times colour saturation,
		/// the weights averaged over 5 x 5 pixels.
		/// Returns 1, or BadImage (-3) with no image.
		/// </summary>
		public static unsafe int HSAuto(int nbImages, int width, int height, int rowStrideOut, int rgb2bgr, int bpsIn, int bpsOut, int spp, PBuffer gradient, PBuffer images, PBuffer dest)
		{
			if (nbImages < 1)
			{
				return (int)EReturnCode.BadImage;
			}
			int n = width * height;
			float[] acc = new float[(long)n * spp];
			float[] sum = new float[n];
			float[] lum = new float[n];
			float[] wgt = new float[n];
			using (BufferView from = new BufferView(images, "images"))
			using (BufferView grad = new BufferView(gradient, "gradient"))
			{
				long slot = StackSlot(width, height, spp, bpsIn);
				from.Check(0, slot * nbImages, "images");
				grad.Check(0, (long)n * 2, "gradient");
				ushort* g = (ushort*)grad.Pointer;
				fixed (float* s = sum)
				{
					for (int i = 0; i < nbImages; i++)
					{
						byte* image = from.Pointer + slot * i;
						BlendLuminance(image, width, height, width * spp, spp, bpsIn, rgb2bgr, lum);
						float[] contrast = LocalContrast(lum, width, height, false);
						for (int p = 0; p < n; p++)
						{
							g[p] = (ushort)(Clamp01(contrast[p]) * 65535);
						}
						for (int p = 0; p < n; p++)
						{
							float saturation = PixelSaturation(image, p, spp, bpsIn);
							wgt[p] = WellExposed(lum[p], 0.5f, WellExposedSigma) * (g[p] / 65535f + 0.05f) * (saturation + 0.2f);
						}
						wgt = BoxBlur(wgt, width, height, 2, false);
						AccumulateWeighted(image, width, height, width * spp, spp, bpsIn, wgt, acc, s);
					}
				}
				Normalise(acc, sum, spp);
			}
			WriteBlend(acc, width, height, spp, rowStrideOut, bpsOut, dest);
			return 1;
		}

		/// <summary>
		/// Intensive fusion: each exposure is weighted by how well exposed it is on average over
		/// radiusMax pixels around (and, less, at) each pixel; the strength (compression, -10 to 10)
		/// narrows the well exposed band as it grows, the saturation (-10 to 10) scales the
		/// colours of the result by 1 + saturation / 20.
		/// </summary>
		public static unsafe void HSIntensive(int nbProc, int radiusMax, float compression, float saturation, int nbImages, int width, int height, int rowStrideOut, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer images, PBuffer dest)
		{
			int n = width * height;
			float[] acc = new float[(long)n * spp];
			float[] sum = new float[n];
			float[] lum = new float[n];
			float[] wgt = new float[n];
			float sigma = WellExposedSigma * (float)Math.Exp(-compression * 0.1);
			using (BufferView from = new BufferView(images, "images"))
			{
				long slot = StackSlot(width, height, spp, bpsIn);
				from.Check(0, slot * nbImages, "images");
				fixed (float* s = sum)
				{
					for (int i = 0; i < nbImages; i++)
					{
						byte* image = from.Pointer + slot * i;
						BlendLuminance(image, width, height, width * spp, spp, bpsIn, rgb2bgr, lum);
						float[] local = BoxBlur(lum, width, height, Math.Max(1, radiusMax), false);
						for (int p = 0; p < n; p++)
						{
							wgt[p] = WellExposed(local[p], 0.5f, sigma) * (float)Math.Sqrt(WellExposed(lum[p], 0.5f, sigma));
						}
						AccumulateWeighted(image, width, height, width * spp, spp, bpsIn, wgt, acc, s);
					}
				}
				Normalise(acc, sum, spp);
			}
			Saturate(acc, n, spp, rgb2bgr, 1 + saturation * 0.05f);
			WriteBlend(acc, width, height, spp, rowStrideOut, bpsOut, dest);
		}

		/// <summary>
		/// Blends the two chosen exposures only, each pixel weighted by how well exposed each of
		/// the two is there. Returns 1, or BadImage (-3) when either index is not one of the
		/// nbImages exposures.
		/// </summary>
		public static unsafe int HS2images(int nbImages, int indexImage1, int indexImage2, int width, int height, int rowStrideOut, int rgb2bgr, int bpsIn, int bpsOut, int spp, PBuffer images, PBuffer dest)
		{
			if (indexImage1 < 0 || indexImage1 >= nbImages || indexImage2 < 0 || indexImage2 >= nbImages)
			{
				return (int)EReturnCode.BadImage;
			}
			int n = width * height;
			float[] acc = new float[(long)n * spp];
			float[] sum = new float[n];
			float[] lum = new float[n];
			float[] wgt = new float[n];
			using (BufferView from = new BufferView(images, "images"))
			{
				long slot = StackSlot(width, height, spp, bpsIn);
				from.Check(0, slot * nbImages, "images");
				fixed (float* s = sum)
				{
					foreach (int i in new int[] { indexImage1, indexImage2 })
					{
						byte* image = from.Pointer + slot * i;
						BlendLuminance(image, width, height, width * spp, spp, bpsIn, rgb2bgr, lum);
						for (int p = 0; p < n; p++)
						{
							wgt[p] = WellExposed(lum[p], 0.5f, WellExposedSigma);
						}
						AccumulateWeighted(image, width, height, width * spp, spp, bpsIn, wgt, acc, s);
					}
				}
				Normalise(acc, sum, spp);
			}
			WriteBlend(acc, width, height, spp, rowStrideOut, bpsOut, dest);
			return 1;
		}

		/// <summary>
		/// Makes four exposures of one image, one EV apart from -1.5 EV to +1.5 EV, into images
		/// (one after another, each width * spp samples a row with no padding, at bpsIn). The source
		/// (rows of rowStride samples at bpsOut) is first stretched from blackPointPct % of its
		/// darkest value to whitePointPct % of its brightest; each exposure then scales its linear
		/// values (the stretched value to the power gamma) by 2^EV, encodes them back with 1 / gamma
		/// and scales the colours by saturationPct %. Returns 1.
		/// </summary>
		public static unsafe int createFakeExposures(int nbProc, int width, int height, int spp, int mode, int rowStride, int bpsOut, int bpsIn, float blackPointPct, float whitePointPct, float gamma, float saturationPct, PBuffer source, PBuffer images, QuarevelCallbacks.ProgressCallback callback)
		{
			int n = width * height;
			float[] linear = new float[(long)n * spp];
			using (BufferView from = new BufferView(source, "source"))
			{
				int bytes = bpsOut / 8;
				from.Check(0, ((long)rowStride * (height - 1) + (long)width * spp) * bytes, "source");
				float darkest = 1;
				float brightest = 0;
				for (int y = 0; y < height; y++)
				{
					byte* row = from.Pointer + (long)rowStride * y * bytes;
					for (long k = 0; k < (long)width * spp; k++)
					{
						float v = ReadBlendSample(row + k * bytes, bpsOut);
						linear[(long)y * width * spp + k] = v;
						darkest = Math.Min(darkest, v);
						brightest = Math.Max(brightest, v);
					}
				}
				float black = darkest * blackPointPct / 100;
				float white = Math.Max(black + 1e-6f, brightest * whitePointPct / 100);
				for (long k = 0; k < linear.LongLength; k++)
				{
					linear[k] = (float)Math.Pow(Clamp01((linear[k] - black) / (white - black)), gamma);
				}
			}
			using (BufferView to = new BufferView(images, "images"))
			{
				long slot = StackSlot(width, height, spp, bpsIn);
				to.Check(0, slot * FakeExposureCount, "images");
				float[] exposure = new float[linear.LongLength];
				for (int i = 0; i < FakeExposureCount; i++)
				{
					float scale = (float)Math.Pow(2, FakeExposureFirstEv + i);
					for (long k = 0; k < linear.LongLength; k++)
					{
						exposure[k] = (float)Math.Pow(Clamp01(linear[k] * scale), 1 / gamma);
					}
					Saturate(exposure, n, spp, 0, saturationPct / 100);
					WriteBlend(exposure, width, height, spp, width * spp, bpsIn, to.Pointer + slot * i);
					if (callback != null)
					{
						int cancel = 0;
						callback((float)(i + 1) / FakeExposureCount, ref cancel);
					}
				}
			}
			return 1;
		}

		#endregion

		#region Helpers

		/// <summary>Bytes of one exposure in a stack: rows of width * spp samples, no padding.</summary>
		private static long StackSlot(int width, int height, int spp, int bps)
		{
			return (long)width * spp * height * (bps / 8);
		}

		private static float Clamp01(float v)
		{
			return v < 0 ? 0 : (v > 1 ? 1 : v);
		}

		private static float WellExposed(float luminance, float centre, float sigma)
		{
			float d = luminance - centre;
			return (float)Math.Exp(-d * d / (2 * sigma * sigma)) + 1e-6f;
		}

		private static unsafe float ReadBlendSample(byte* p, int bps)
		{
			return bps == 16 ? *(ushort*)p / 65535f : *p / 255f;
		}

		/// <summary>Indexes of red and blue among the samples of a pixel.</summary>
		private static void RedBlue(int isBGR, out int red, out int blue)
		{
			red = isBGR != 0 ? 2 : 0;
			blue = isBGR != 0 ? 0 : 2;
		}

		/// <summary>Luminance (Rec. 601 weights; the sample itself for one channel) of each pixel.</summary>
		private static unsafe void BlendLuminance(byte* image, int width, int height, int rowStride, int spp, int bps, int isBGR, float[] lum)
		{
			int bytes = bps / 8;
			int red, blue;
			RedBlue(isBGR, out red, out blue);
			for (int y = 0; y < height; y++)
			{
				byte* row = image + (long)rowStride * y * bytes;
				for (int x = 0; x < width; x++)
				{
					byte* px = row + (long)x * spp * bytes;
					lum[y * width + x] = spp < 3 ? ReadBlendSample(px, bps)
						: 0.299f * ReadBlendSample(px + red * bytes, bps) + 0.587f * ReadBlendSample(px + bytes, bps) + 0.114f * ReadBlendSample(px + blue * bytes, bps);
				}
			}
		}

		/// <summary>Spread of the colour samples of pixel p (0 for grey), from 0 to 1.</summary>
		private static unsafe float PixelSaturation(byte* image, int p, int spp, int bps)
		{
			if (spp < 3)
			{
				return 0;
			}
			int bytes = bps / 8;
			byte* px = image + (long)p * spp * bytes;
			float a = ReadBlendSample(px, bps), b = ReadBlendSample(px + bytes, bps), c = ReadBlendSample(px + 2 * bytes, bps);
			return Math.Max(a, Math.Max(b, c)) - Math.Min(a, Math.Min(b, c));
		}

		/// <summary>Adds weight times each sample of the image to acc, and the weight to sum.</summary>
		private static unsafe void AccumulateWeighted(byte* image, int width, int height, int rowStride, int spp, int bps, float[] weight, float[] acc, float* sum)
		{
			int bytes = bps / 8;
			for (int y = 0; y < height; y++)
			{
				byte* row = image + (long)rowStride * y * bytes;
				for (int x = 0; x < width; x++)
				{
					int p = y * width + x;
					float wgt = weight[p];
					sum[p] += wgt;
					for (int c = 0; c < spp; c++)
					{
						acc[(long)p * spp + c] += wgt * ReadBlendSample(row + ((long)x * spp + c) * bytes, bps);
					}
				}
			}
		}

		private static void Normalise(float[] acc, float[] sum, int spp)
		{
			for (long p = 0; p < sum.LongLength; p++)
			{
				float norm = sum[p] > 0 ? 1 / sum[p] : 0;
				for (int c = 0; c < spp; c++)
				{
					acc[p * spp + c] *= norm;
				}
			}
		}

		/// <summary>Moves the colour samples of each pixel away from (factor above 1) or towards its luminance.</summary>
		private static void Saturate(float[] values, int n, int spp, int isBGR, float factor)
		{
			if (spp < 3 || factor == 1)
			{
				return;
			}
			int red, blue;
			RedBlue(isBGR, out red, out blue);
			for (long p = 0; p < n; p++)
			{
				long i = p * spp;
				float y = 0.299f * values[i + red] + 0.587f * values[i + 1] + 0.114f * values[i + blue];
				for (int c = 0; c < 3; c++)
				{
					values[i + c] = Clamp01(y + (values[i + c] - y) * factor);
				}
			}
		}

		/// <summary>
		/// Mean of the values over a square of side 2 * radius + 1 around each pixel (two passes of
		/// a running sum). Off the image the edge pixels repeat, or with wrap the other side's.
		/// </summary>
		private static float[] BoxBlur(float[] values, int width, int height, int radius, bool wrap)
		{
			float[] across = new float[values.Length];
			float[] result = new float[values.Length];
			BlurLine(values, across, width, height, 1, width, radius, wrap);
			BlurLine(across, result, height, width, width, 1, radius, false);
			return result;
		}

		/// <summary>One pass of BoxBlur along lines of count values step apart, lines lineStep apart.</summary>
		private static void BlurLine(float[] source, float[] dest, int count, int lines, int step, int lineStep, int radius, bool wrap)
		{
			for (int line = 0; line < lines; line++)
			{
				long start = (long)line * lineStep;
				double running = 0;
				for (int k = -radius; k <= radius; k++)
				{
					running += source[start + EdgeIndex(k, count, wrap) * step];
				}
				for (int i = 0; i < count; i++)
				{
					dest[start + (long)i * step] = (float)(running / (2 * radius + 1));
					running += source[start + EdgeIndex(i + radius + 1, count, wrap) * step] - source[start + EdgeIndex(i - radius, count, wrap) * step];
				}
			}
		}

		private static long EdgeIndex(int i, int count, bool wrap)
		{
			if (wrap)
			{
				return ((i % count) + count) % count;
			}
			return i < 0 ? 0 : (i >= count ? count - 1 : i);
		}

		/// <summary>Absolute Laplacian of the luminance at each pixel, 0 to about 1.</summary>
		private static float[] LocalContrast(float[] lum, int width, int height, bool wrap)
		{
			float[] result = new float[lum.Length];
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					float around = lum[y * width + EdgeIndex(x - 1, width, wrap)] + lum[y * width + EdgeIndex(x + 1, width, wrap)]
						+ lum[EdgeIndex(y - 1, height, false) * width + x] + lum[EdgeIndex(y + 1, height, false) * width + x];
					result[y * width + x] = Math.Abs(around - 4 * lum[y * width + x]);
				}
			}
			return result;
		}

		/// <summary>Unsharp mask of the luminance by amount, the change added to every colour sample.</summary>
		private static void Sharpen(float[] values, int width, int height, int spp, int isBGR, float amount, bool wrap)
		{
			if (amount == 0)
			{
				return;
			}
			int n = width * height;
			int red, blue;
			RedBlue(isBGR, out red, out blue);
			float[] lum = new float[n];
			for (int p = 0; p < n; p++)
			{
				long i = (long)p * spp;
				lum[p] = spp < 3 ? values[i] : 0.299f * values[i + red] + 0.587f * values[i + 1] + 0.114f * values[i + blue];
			}
			float[] blurred = BoxBlur(lum, width, height, 1, wrap);
			for (int p = 0; p < n; p++)
			{
				float change = amount * (lum[p] - blurred[p]);
				for (int c = 0; c < spp; c++)
				{
					values[(long)p * spp + c] = Clamp01(values[(long)p * spp + c] + change);
				}
			}
		}

		/// <summary>Writes 0 to 1 values as samples of bps bits, rows of rowStride samples, padding set to 0.</summary>
		private static unsafe void WriteBlend(float[] values, int width, int height, int spp, int rowStride, int bps, PBuffer dest)
		{
			using (BufferView to = new BufferView(dest, "dest"))
			{
				to.Check(0, (long)rowStride * height * (bps / 8), "dest");
				WriteBlend(values, width, height, spp, rowStride, bps, to.Pointer);
			}
		}

		private static unsafe void WriteBlend(float[] values, int width, int height, int spp, int rowStride, int bps, byte* dest)
		{
			long rowSamples = (long)width * spp;
			for (int y = 0; y < height; y++)
			{
				for (long k = 0; k < rowStride; k++)
				{
					float v = k < rowSamples ? Clamp01(values[y * rowSamples + k]) : 0;
					if (bps == 16)
					{
						((ushort*)dest)[(long)y * rowStride + k] = (ushort)(v * 65535 + 0.5f);
					}
					else
					{
						dest[(long)y * rowStride + k] = (byte)(v * 255 + 0.5f);
					}
				}
			}
		}

		#endregion
	}
}
