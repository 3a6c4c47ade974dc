// Stand-in for the native image engine (InteropPM), which cannot be had here: tone mapping.
// Plain operators computed from the image and the settings. Each maps luminance through a curve
// its sliders move, then applies the common finish: white and black points (percentages of pixels
// clipped), gamma, colour saturation and temperature.
//   Tone Compressor (ToneMapSimple): a global photoreceptor curve L / (L + (f Ia)^m), brightness
//     moving f, compression the exponent m, contrast adaptation Ia between the pixel and the mean.
//   Details Enhancer (pm_tm_enhancer): log luminance split into a blurred base (radius from the
//     smoothing slider or the light-smoothing preset) and detail; strength compresses the base,
//     micro-contrast and micro-smoothing act on the detail, luminosity lifts the shadows.
//   Contrast Optimizer (pm_tm_optimizer): local adaptation to the log luminance blurred at a scale
//     the lighting effect sets (on a pyramid kept in the caller's work buffer); strength sets how local,
//     tone compression how much the adaptation is compressed; the dynamic range found on the
//     preview (tmParams[18]) is reused for the final result.
// Pixels: 32-bit images are packed RGBE, 4 bytes a pixel (R, G, B, exponent) in rows of width * 4
// bytes; 8 and 16-bit images are rows of rowStride samples, spp samples a pixel, colours in B, G, R
// order when isBGR (or mode) is 1, else R, G, B, a fourth sample set to full scale. Work is done on
// one thread whatever nbProc says.
using System;

using GarroLio;

namespace AldeFen
{
	public static partial class InteropPM
	{
		/// <summary>Slots of the luminance statistics (tm2_lum, lumParams): 7 floats.</summary>
		private const int TmLumMin = 0, TmLumMax = 1, TmLumLogAverage = 2, TmLumExponent = 3, TmLumAverage = 4, TmLumMedian = 5, TmLumWhitePoint = 6;

		/// <summary>Samples of a pyramid halving width and height (rounded up) down to 1 x 1.</summary>
		public static long pyram_len(int width, int height)
		{
			long n = 0;
			while (width > 0 && height > 0)
			{
				n += (long)width * height;
				if (width == 1 && height == 1)
					break;
				width = (width + 1) / 2;
				height = (height + 1) / 2;
			}
			return n;
		}

		/// <summary>Samples of the log-luminance pyramid the contrast optimizer keeps in its work buffer.</summary>
		public static long pyram_len2(int width, int height)
		{
			return pyram_len(width, height);
		}

		/// <summary>
		/// Averages the source over the area of each output pixel (box filter). 32-bit images are
		/// RGBE, averaged as radiance. Returns 1, or -1 for a depth other than 8, 16 or 32.
		/// </summary>
		public static unsafe int pm_downsample(int width, int height, int rowStride, int outWidth, int outHeight, int outRowStride, int spp, int bps, PBuffer source, long sourceOffset, PBuffer dest, long destOffset)
		{
			if (bps != 8 && bps != 16 && bps != 32)
				return -1;
			if (width <= 0 || height <= 0 || outWidth <= 0 || outHeight <= 0)
				return -1;
			int channels = bps == 32 ? 3 : spp;
			long inRow = bps == 32 ? (long)width * 4 : (long)rowStride * (bps / 8);
			long outRow = bps == 32 ? (long)outWidth * 4 : (long)outRowStride * (bps / 8);
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(sourceOffset, inRow * (height - 1) + (bps == 32 ? width * 4L : (long)width * spp * (bps / 8)), "source");
				to.Check(destOffset, outRow * (outHeight - 1) + (bps == 32 ? outWidth * 4L : (long)outWidth * spp * (bps / 8)), "dest");
				double[] sum = new double[channels];
				float[] rgb = new float[3];
				for (int oy = 0; oy < outHeight; oy++)
				{
					int y0 = (int)((long)oy * height / outHeight);
					int y1 = Math.Max(y0 + 1, (int)((long)(oy + 1) * height / outHeight));
					byte* outLine = to.Pointer + destOffset + oy * outRow;
					for (int ox = 0; ox < outWidth; ox++)
					{
						int x0 = (int)((long)ox * width / outWidth);
						int x1 = Math.Max(x0 + 1, (int)((long)(ox + 1) * width / outWidth));
						Array.Clear(sum, 0, channels);
						for (int y = y0; y < y1; y++)
						{
							byte* line = from.Pointer + sourceOffset + y * inRow;
							for (int x = x0; x < x1; x++)
							{
								if (bps == 32)
								{
									Rgbe.ToFloat(line + x * 4, rgb);
									sum[0] += rgb[0];
									sum[1] += rgb[1];
									sum[2] += rgb[2];
								}
								else
								{
									for (int c = 0; c < channels; c++)
										sum[c] += bps == 8 ? line[x * spp + c] : ((ushort*)line)[x * spp + c];
								}
							}
						}
						int count = (x1 - x0) * (y1 - y0);
						if (bps == 32)
						{
							for (int c = 0; c < 3; c++)
								rgb[c] = (float)(sum[c] / count);
							Rgbe.FromFloat(rgb[0], rgb[1], rgb[2], outLine + ox * 4);
						}
						else
						{
							for (int c = 0; c < channels; c++)
							{
								int v = (int)(sum[c] / count + 0.5);
								if (bps == 8)
									outLine[ox * spp + c] = (byte)v;
								else
									((ushort*)outLine)[ox * spp + c] = (ushort)v;
							}
						}
					}
				}
			}
			return 1;
		}

		/// <summary>
		/// Camera response: curve[i] is the linear value of code i / (length - 1): the code itself
		/// when isLinear is 1, else the code through the inverse sRGB curve.
		/// </summary>
		public static void CamCurve(int isLinear, int length, float[] curve)
		{
			int n = Math.Min(length, curve.Length);
			for (int i = 0; i < n; i++)
			{
				float v = n > 1 ? i / (float)(n - 1) : 0;
				curve[i] = isLinear == 1 ? v : TmSrgbToLinear(v);
			}
		}

		/// <summary>
		/// Scale of each RGBE exponent byte: lut[e] = 2^(e - 128 + exponent), 0 for e = 0, so that a
		/// mantissa m decodes to (m + 0.5) * lut[e] with exponent -8. Returns the entries written.
		/// </summary>
		public static int exp_lut(float[] lut, int exponent)
		{
			for (int e = 0; e < lut.Length; e++)
				lut[e] = e == 0 ? 0 : (float)Math.Pow(2.0, e - 128 + exponent);
			return lut.Length;
		}

		/// <summary>
		/// Converts an 8 or 16-bit image to RGBE (w * h * 4 bytes) through camCurve; mode 1 reads the
		/// colours in B, G, R order. Returns 1, or -1 for another depth.
		/// </summary>
		public static unsafe int convert_to_rgbe(int bps, int width, int height, int spp, int rowStride, int mode, float[] camCurve, PBuffer source, PBuffer dest)
		{
			if (bps != 8 && bps != 16)
				return -1;
			int n = width * height;
			float[] r = new float[n], g = new float[n], b = new float[n];
			TmDecode(source, width, height, rowStride, spp, bps, mode == 1, null, camCurve, r, g, b);
			using (BufferView to = new BufferView(dest, "dest"))
			{
				to.Check(0, (long)n * 4, "dest");
				float[] rgb = new float[3];
				for (int i = 0; i < n; i++)
				{
					rgb[0] = r[i];
					rgb[1] = g[i];
					rgb[2] = b[i];
					Rgbe.FromFloat(rgb[0], rgb[1], rgb[2], to.Pointer + (long)i * 4);
				}
			}
			return 1;
		}

		/// <summary>
		/// Luminance statistics of an RGBE image (camCurve holds the exponent scales of exp_lut):
		/// minimum, maximum, log average, the photoreceptor exponent the image calls for, average,
		/// median and the 99.5 % white point, in the slots of TmLum*.
		/// </summary>
		public static void TM2init(int width, int height, float[] camCurve, PBuffer source, float[] lumParams)
		{
			int n = width * height;
			float[] r = new float[n], g = new float[n], b = new float[n];
			TmDecode(source, width, height, 0, 3, 32, false, camCurve, null, r, g, b);
			TmLuminanceStats(TmLuminance(r, g, b), lumParams);
		}

		/// <summary>
		/// Tone Compressor on an RGBE image. tmParams: [0] brightness, [1] compression, [2] contrast
		/// adaptation (-10..10), [3] white point and [4] black point (% of pixels clipped), [12]
		/// temperature, [13] colour saturation (-10..10); lumParams from TM2init (the log average is
		/// the global adaptation).
		/// </summary>
		public static void ToneMapSimple(InteropPMStructs.dim_param_struct dimParams, float[] tmParams, float[] lumParams, float[] camCurve, InteropPMStructs.optim_param_struct optimParams, PBuffer source, PBuffer dest)
		{
			int w = dimParams.wImage, h = dimParams.hImage, n = w * h;
			float[] r = new float[n], g = new float[n], b = new float[n];
			TmDecode(source, w, h, 0, 3, 32, false, camCurve, null, r, g, b);
			float[] lum = TmLuminance(r, g, b);

			float m = lumParams[TmLumExponent] > 0 ? lumParams[TmLumExponent] : 0.3f;
			float compression = tmParams[1];
			// -10 gives 0.01, 0 the image's own exponent, 10 gives 0.7.
			if (compression < 0)
				m = 0.01f + (10f + compression) / 10f * (m - 0.01f);
			else if (compression > 0)
				m = 0.7f - (10f - compression) / 10f * (0.7f - m);
			float f = (float)Math.Exp(-tmParams[0] * 0.4);
			float adapt = (tmParams[2] + 10) / 20f;
			float average = lumParams[TmLumLogAverage] > 0 ? lumParams[TmLumLogAverage] : 1;

			float[] mapped = new float[n];
			for (int i = 0; i < n; i++)
			{
				float l = lum[i];
				float ia = adapt * l + (1 - adapt) * average;
				float sigma = (float)Math.Pow(f * ia, m);
				mapped[i] = l / (l + sigma + 1e-20f);
			}
			TmFinish(dimParams, r, g, b, lum, mapped, tmParams[3], tmParams[4], 1.5f, 1 + tmParams[13] / 10f, 0, 0, tmParams[12], dest);
		}

		/// <summary>Memory the Details Enhancer needs: the output image, in memory[0]. Returns 1.</summary>
		public static int mem4enhancer(int hdrType, InteropPMStructs.dim_param_struct dimParams, float[] tmParams, float[] lumParams, IntPtr[] memory)
		{
			memory[0] = new IntPtr((long)Math.Max(dimParams.rowOut, dimParams.wImage * dimParams.spp) * dimParams.hImage * (dimParams.bpsOut / 8));
			return 1;
		}

		/// <summary>
		/// Details Enhancer. hdrType 0 reads RGBE through expLut, other types 8 or 16-bit samples
		/// through camCurve. tmParams: [0] luminosity, [1] strength (0..100), [2] colour saturation
		/// (0..100), [3]/[4] white/black point %, [5] light smoothing (0..4), [6] micro-contrast,
		/// [7] micro-smoothing (0..30), [8] gamma as 50 (1 - log2 gamma), [9]/[10] highlights/shadows
		/// smoothing, [11] shadows clipping (0..100), [12] temperature, [13]/[14] saturation of
		/// highlights/shadows, [15] 360-degree panorama, [16] 0 to smooth by [5] else by [17]
		/// (-10..10). lumParams receives the input statistics. Returns 1, -1 when cancelled.
		/// </summary>
		public static int pm_tm_enhancer(int hdrType, InteropPMStructs.dim_param_struct dimParams, InteropPMStructs.optim_param_struct optimParams, float[] tmParams, float[] lumParams, float[] expLut, float[] camCurve, QuarevelCallbacks.ProgressCallback callback, PBuffer source, PBuffer dest)
		{
			int w = dimParams.wImage, h = dimParams.hImage, n = w * h;
			float[] r = new float[n], g = new float[n], b = new float[n];
			TmDecode(source, w, h, dimParams.rowIn, dimParams.spp, hdrType == 0 ? 32 : dimParams.bpsIn, dimParams.isBGR == 1, expLut, camCurve, r, g, b);
			float[] lum = TmLuminance(r, g, b);
			TmLuminanceStats(lum, lumParams);
			if (TmProgress(callback, 0.2f))
				return -1;

			float floor = Math.Max(lumParams[TmLumMax] * 1e-6f, 1e-20f);
			float[] logL = new float[n];
			for (int i = 0; i < n; i++)
				logL[i] = (float)Math.Log(lum[i] + floor, 2);

			float smoothing = tmParams[16] == 0 ? -10 + 5 * tmParams[5] : tmParams[17];
			int radius = Math.Max(1, (int)(Math.Min(w, h) * 0.04 * Math.Pow(2, smoothing / 4)));
			bool pano = tmParams[15] == 1;
			float[] baseLayer = TmBlur(logL, w, h, radius, pano);
			if (TmProgress(callback, 0.5f))
				return -1;

			float[] detail = new float[n];
			for (int i = 0; i < n; i++)
				detail[i] = logL[i] - baseLayer[i];
			float microSmoothing = Math.Max(0, tmParams[7]);
			if (microSmoothing > 0)
			{
				float[] smooth = TmBlur(detail, w, h, 1 + (int)(microSmoothing / 6), pano);
				float t = Math.Min(1, microSmoothing / 30);
				for (int i = 0; i < n; i++)
					detail[i] += (smooth[i] - detail[i]) * t;
			}

			float baseLow = TmPercentile(baseLayer, 0.01f), baseTop = TmPercentile(baseLayer, 0.99f);
			float baseRange = Math.Max(baseTop - baseLow, 1e-3f);
			float strength = tmParams[1] / 100f;
			// Strength 100 brings the base into 3.5 stops, 0 leaves it as it is.
			float k = (float)Math.Pow(Math.Min(1, 3.5f / baseRange), strength);
			k *= 1 - tmParams[0] * 0.04f;
			float detailGain = 1 + strength * 0.5f + tmParams[6] * 0.05f;
			float highlights = tmParams[9] / 100f, shadows = tmParams[10] / 100f;
			float[] mapped = new float[n];
			for (int i = 0; i < n; i++)
			{
				float position = Math.Max(0, Math.Min(1, (baseLayer[i] - baseLow) / baseRange));
				float d = detail[i] * detailGain * (1 - highlights * position) * (1 - shadows * (1 - position));
				float m = (float)Math.Pow(2, (baseLayer[i] - baseTop) * k + d);
				// Highlights above the top of the base roll off instead of setting the white point.
				mapped[i] = m <= 1 ? m : 1 + (float)Math.Log(m, 2) * 0.25f;
			}
			if (TmProgress(callback, 0.8f))
				return -1;

			float gamma = (float)Math.Pow(2, (50 - tmParams[8]) / 50);
			float black = tmParams[4] + tmParams[11] / 100f * 2;
			TmFinish(dimParams, r, g, b, lum, mapped, tmParams[3], black, 2.2f * gamma, tmParams[2] / 50f, tmParams[13], tmParams[14], tmParams[12], dest);
			TmProgress(callback, 1);
			return 1;
		}

		/// <summary>
		/// Extra memory the Contrast Optimizer uses at the end of its output buffer: one float a
		/// pixel for the adaptation map, in memory[0]. Returns 1.
		/// </summary>
		public static int mem4contrast_optimizer(int nbProc, InteropPMStructs.dim_param_struct dimParams, IntPtr[] memory)
		{
			memory[0] = new IntPtr((long)dimParams.wImage * dimParams.hImage * 4);
			return 1;
		}

		/// <summary>
		/// Contrast Optimizer. Session 0 builds the log-luminance pyramid in workBuffer
		/// (pyram_len2 floats), session 1 reuses the one there. tmParams: [0] strength (0..100),
		/// [1] tone compression (-10..10), [2] lighting effect (0..100), [3]/[4] white/black point
		/// %, [8] midtone (-10..10), [12] temperature, [13] colour saturation (-10..10), [18] the
		/// dynamic range: used when above 0, else found and written back. Input is RGBE for 32 bits,
		/// else 8 or 16-bit sRGB samples. Returns 1, -1 when cancelled, -2 for a short work buffer.
		/// </summary>
		public static unsafe int pm_tm_optimizer(InteropPMStructs.dim_param_struct dimParams, InteropPMStructs.optim_param_struct optimParams, QuarevelCallbacks.ProgressCallback callback, float[] tmParams, int sessionNumber, PBuffer workBuffer, PBuffer source, long extraMemory, PBuffer dest)
		{
			int w = dimParams.wImage, h = dimParams.hImage, n = w * h;
			float[] r = new float[n], g = new float[n], b = new float[n];
			float[] curve = null;
			if (dimParams.bpsIn != 32)
			{
				curve = new float[256];
				CamCurve(0, curve.Length, curve);
			}
			TmDecode(source, w, h, dimParams.rowIn, dimParams.spp, dimParams.bpsIn, dimParams.isBGR == 1, null, curve, r, g, b);
			float[] lum = TmLuminance(r, g, b);
			if (TmProgress(callback, 0.2f))
				return -1;

			// The pyramid: level 0 is the log luminance, each next level halves it.
			long pyramidLength = pyram_len2(w, h);
			float[] logL = new float[n];
			using (BufferView work = new BufferView(workBuffer, "workBuffer"))
			{
				if (work.Length < pyramidLength * 4)
					return -2;
				float* pyramid = (float*)work.Pointer;
				if (sessionNumber == 0)
				{
					float floor = 1e-20f;
					for (int i = 0; i < n; i++)
						floor = Math.Max(floor, lum[i] * 1e-6f);
					for (int i = 0; i < n; i++)
						pyramid[i] = (float)Math.Log(lum[i] + floor, 2);
					TmBuildPyramid(pyramid, w, h);
				}
				for (int i = 0; i < n; i++)
					logL[i] = pyramid[i];
				if (TmProgress(callback, 0.4f))
					return -1;

				// The lighting effect sets the scale the pixels adapt to: 2 % (0) to 32 % (100) of the
				// shorter side. It is blurred on the pyramid level where it spans about 4 samples, then
				// brought back to full size, so it looks the same at every image size.
				float scale = Math.Max(1, Math.Min(w, h) * (0.02f + 0.3f * tmParams[2] / 100));
				int level = Math.Max(0, (int)Math.Floor(Math.Log(scale / 4, 2)));
				int lw, lh;
				float[] plane = TmPyramidPlane(pyramid, w, h, level, out lw, out lh);
				plane = TmBlur(plane, lw, lh, Math.Max(1, (int)Math.Round(scale / Math.Pow(2, level))), tmParams[15] == 1);
				float[] adaptation = TmUpsample(plane, lw, lh, w, h);

				double sum = 0;
				for (int i = 0; i < n; i++)
					sum += logL[i];
				float global = (float)(sum / n);
				float local = tmParams[0] / 100f;
				float compression = Math.Max(0.05f, 0.4f - tmParams[1] * 0.035f);
				using (BufferView outView = new BufferView(dest, "dest"))
				{
					// The adaptation map goes to the extra memory at the end of the output buffer.
					float* map = null;
					if (extraMemory >= (long)n * 4 && outView.Length >= extraMemory)
						map = (float*)(outView.Pointer + outView.Length - extraMemory);
					for (int i = 0; i < n; i++)
					{
						float a = local * adaptation[i] + (1 - local) * global;
						if (map != null)
							map[i] = a;
						else
							adaptation[i] = a;
					}
					for (int i = 0; i < n; i++)
					{
						float a = map != null ? map[i] : adaptation[i];
						logL[i] = (logL[i] - a) * (1 + 0.3f * local) + (a - global) * compression;
					}
				}
			}
			if (TmProgress(callback, 0.7f))
				return -1;

			float top = TmPercentile(logL, 0.99f);
			if (!(tmParams[18] > 0))
				tmParams[18] = Math.Max(top - TmPercentile(logL, 0.01f), 1e-3f);
			float range = tmParams[18];
			float midtone = (float)Math.Pow(2, -tmParams[8] / 10);
			float[] mapped = new float[n];
			for (int i = 0; i < n; i++)
			{
				float t = Math.Max(0, Math.Min(1, (logL[i] - (top - range)) / range));
				mapped[i] = (float)Math.Pow(t, midtone);
			}
			TmFinish(dimParams, r, g, b, lum, mapped, tmParams[3], tmParams[4], 1, 1 + tmParams[13] / 10f, 0, 0, tmParams[12], dest);
			TmProgress(callback, 1);
			return 1;
		}

		public static void tm_dim(int width, int height, float[] tmParams, long[] tmParamsOut)
		{
			throw NotYet("tm_dim");
		}

		#region Helpers

		/// <summary>Reports progress; true when the receiver asks to cancel.</summary>
		private static bool TmProgress(QuarevelCallbacks.ProgressCallback callback, float progress)
		{
			if (callback == null)
				return false;
			int cancel = 0;
			callback(progress, ref cancel);
			return cancel != 0;
		}

		private static float TmSrgbToLinear(float v)
		{
			return v <= 0.04045f ? v / 12.92f : (float)Math.Pow((v + 0.055) / 1.055, 2.4);
		}

		/// <summary>
		/// Reads an image into linear r, g, b: RGBE (bps 32, rows of width * 4 bytes) through the
		/// exponent scales of expLut, or 8/16-bit samples through camCurve (interpolated; the inverse
		/// sRGB curve when camCurve is missing or all 0).
		/// </summary>
		private static unsafe void TmDecode(PBuffer source, int width, int height, int rowStride, int spp, int bps, bool bgr, float[] expLut, float[] camCurve, float[] r, float[] g, float[] b)
		{
			using (BufferView from = new BufferView(source, "source"))
			{
				if (bps == 32)
				{
					from.Check(0, (long)width * height * 4, "source");
					bool useLut = expLut != null && expLut.Length >= 256 && expLut[128] > 0;
					for (int i = 0; i < width * height; i++)
					{
						byte* p = from.Pointer + (long)i * 4;
						float f = p[3] == 0 ? 0 : (useLut ? expLut[p[3]] : (float)Math.Pow(2, p[3] - 136));
						r[i] = (p[0] + 0.5f) * f;
						g[i] = (p[1] + 0.5f) * f;
						b[i] = (p[2] + 0.5f) * f;
					}
					return;
				}
				int bytes = bps / 8;
				from.Check(0, ((long)rowStride * (height - 1) + (long)width * spp) * bytes, "source");
				bool useCurve = false;
				if (camCurve != null && camCurve.Length > 1)
					foreach (float c in camCurve)
						useCurve |= c != 0;
				int maxValue = (1 << bps) - 1;
				float[] table = new float[maxValue + 1];
				for (int v = 0; v <= maxValue; v++)
				{
					float x = v / (float)maxValue;
					if (!useCurve)
						table[v] = TmSrgbToLinear(x);
					else
					{
						float pos = x * (camCurve.Length - 1);
						int i0 = Math.Min((int)pos, camCurve.Length - 2);
						table[v] = camCurve[i0] + (camCurve[i0 + 1] - camCurve[i0]) * (pos - i0);
					}
				}
				int first = bgr ? 2 : 0, last = bgr ? 0 : 2;
				for (int y = 0; y < height; y++)
				{
					byte* line = from.Pointer + (long)y * rowStride * bytes;
					for (int x = 0; x < width; x++)
					{
						int i = y * width + x;
						long s = (long)x * spp;
						if (bytes == 1)
						{
							r[i] = table[line[s + first]];
							g[i] = table[line[s + 1]];
							b[i] = table[line[s + last]];
						}
						else
						{
							ushort* line16 = (ushort*)line;
							r[i] = table[line16[s + first]];
							g[i] = table[line16[s + 1]];
							b[i] = table[line16[s + last]];
						}
					}
				}
			}
		}

		private static float[] TmLuminance(float[] r, float[] g, float[] b)
		{
			float[] lum = new float[r.Length];
			for (int i = 0; i < lum.Length; i++)
				lum[i] = 0.2126f * r[i] + 0.7152f * g[i] + 0.0722f * b[i];
			return lum;
		}

		private static void TmLuminanceStats(float[] lum, float[] lumParams)
		{
			if (lumParams == null || lumParams.Length < 7)
				return;
			double logSum = 0, sum = 0;
			float min = float.MaxValue, max = 0;
			foreach (float l in lum)
			{
				if (l > 0 && l < min)
					min = l;
				max = Math.Max(max, l);
				sum += l;
			}
			if (min == float.MaxValue)
				min = 0;
			float floor = Math.Max(max * 1e-6f, 1e-20f);
			foreach (float l in lum)
				logSum += Math.Log(l + floor);
			int n = Math.Max(1, lum.Length);
			float logAverage = (float)Math.Exp(logSum / n);
			lumParams[TmLumMin] = min;
			lumParams[TmLumMax] = max;
			lumParams[TmLumLogAverage] = logAverage;
			lumParams[TmLumAverage] = (float)(sum / n);
			lumParams[TmLumMedian] = TmPercentile(lum, 0.5f);
			lumParams[TmLumWhitePoint] = TmPercentile(lum, 0.995f);
			// The photoreceptor exponent of a key k: 0.3 + 0.7 k^1.4, k the place of the log
			// average between the log minimum and maximum, counted from the top.
			double lMin = Math.Log(min + floor), lMax = Math.Log(max + floor), lAv = Math.Log(logAverage);
			double key = lMax > lMin ? (lMax - lAv) / (lMax - lMin) : 0.5;
			lumParams[TmLumExponent] = (float)(0.3 + 0.7 * Math.Pow(Math.Max(0, Math.Min(1, key)), 1.4));
		}

		/// <summary>The value below which the fraction q of the values lies (4096-bin histogram).</summary>
		private static float TmPercentile(float[] values, float q)
		{
			float min = float.MaxValue, max = float.MinValue;
			foreach (float v in values)
			{
				if (v < min) min = v;
				if (v > max) max = v;
			}
			if (!(max > min))
				return max;
			const int bins = 4096;
			int[] histogram = new int[bins];
			float scale = (bins - 1) / (max - min);
			foreach (float v in values)
				histogram[(int)((v - min) * scale)]++;
			long target = (long)(q * values.Length);
			long count = 0;
			for (int i = 0; i < bins; i++)
			{
				count += histogram[i];
				if (count > target)
					return min + (i + 1) / scale;
			}
			return max;
		}

		/// <summary>Three passes of a box blur of the given radius; rows wrap around for a 360-degree panorama.</summary>
		private static float[] TmBlur(float[] values, int w, int h, int radius, bool wrap)
		{
			float[] a = (float[])values.Clone();
			float[] tmp = new float[a.Length];
			for (int pass = 0; pass < 3; pass++)
			{
				TmBoxLine(a, tmp, w, h, 1, w, radius, wrap);
				TmBoxLine(tmp, a, h, w, w, 1, radius, false);
			}
			return a;
		}

		/// <summary>Box average along lines of length count, step apart, lines lineStep apart.</summary>
		private static void TmBoxLine(float[] from, float[] to, int count, int lines, int step, int lineStep, int radius, bool wrap)
		{
			for (int line = 0; line < lines; line++)
			{
				int start = line * lineStep;
				double sum = 0;
				for (int k = -radius; k <= radius; k++)
					sum += from[start + TmIndex(k, count, wrap) * step];
				for (int i = 0; i < count; i++)
				{
					to[start + i * step] = (float)(sum / (2 * radius + 1));
					sum += from[start + TmIndex(i + radius + 1, count, wrap) * step] - from[start + TmIndex(i - radius, count, wrap) * step];
				}
			}
		}

		private static int TmIndex(int i, int count, bool wrap)
		{
			if (wrap)
				return ((i % count) + count) % count;
			return i < 0 ? 0 : (i >= count ? count - 1 : i);
		}

		/// <summary>Fills levels 1.. of a pyramid whose level 0 is in place, each the 2 x 2 average of the one before.</summary>
		private static unsafe void TmBuildPyramid(float* pyramid, int w, int h)
		{
			float* level = pyramid;
			while (w > 1 || h > 1)
			{
				int nw = (w + 1) / 2, nh = (h + 1) / 2;
				float* next = level + (long)w * h;
				for (int y = 0; y < nh; y++)
				{
					for (int x = 0; x < nw; x++)
					{
						int x0 = 2 * x, y0 = 2 * y, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
						next[y * nw + x] = (level[y0 * w + x0] + level[y0 * w + x1] + level[y1 * w + x0] + level[y1 * w + x1]) / 4;
					}
				}
				level = next;
				w = nw;
				h = nh;
			}
		}

		/// <summary>A copy of a pyramid level (the last one when the pyramid is shorter), lw x lh samples.</summary>
		private static unsafe float[] TmPyramidPlane(float* pyramid, int w, int h, int level, out int lw, out int lh)
		{
			float* p = pyramid;
			lw = w;
			lh = h;
			for (int l = 0; l < level && (lw > 1 || lh > 1); l++)
			{
				p += (long)lw * lh;
				lw = (lw + 1) / 2;
				lh = (lh + 1) / 2;
			}
			float[] plane = new float[lw * lh];
			for (int i = 0; i < plane.Length; i++)
				plane[i] = p[i];
			return plane;
		}

		/// <summary>A plane of lw x lh samples brought to w x h, bilinear.</summary>
		private static float[] TmUpsample(float[] plane, int lw, int lh, int w, int h)
		{
			float[] result = new float[w * h];
			float sx = lw / (float)w, sy = lh / (float)h;
			for (int y = 0; y < h; y++)
			{
				float fy = Math.Max(0, Math.Min(lh - 1, (y + 0.5f) * sy - 0.5f));
				int y0 = (int)fy, y1 = Math.Min(y0 + 1, lh - 1);
				float ty = fy - y0;
				for (int x = 0; x < w; x++)
				{
					float fx = Math.Max(0, Math.Min(lw - 1, (x + 0.5f) * sx - 0.5f));
					int x0 = (int)fx, x1 = Math.Min(x0 + 1, lw - 1);
					float tx = fx - x0;
					float top = plane[y0 * lw + x0] + (plane[y0 * lw + x1] - plane[y0 * lw + x0]) * tx;
					float bottom = plane[y1 * lw + x0] + (plane[y1 * lw + x1] - plane[y1 * lw + x0]) * tx;
					result[y * w + x] = top + (bottom - top) * ty;
				}
			}
			return result;
		}

		/// <summary>
		/// The common finish: mapped luminance through the white and black points (percentages of
		/// pixels clipped at each end), to the power 1 / gamma; colours kept as their ratio to the
		/// input luminance, to the power saturation * 0.6 (more in highlights or shadows by
		/// satHigh / satShadow, -10..10); temperature warms (+) or cools (-); written as dimParams
		/// tells (bpsOut, rowOut, spp, isBGR).
		/// </summary>
		private static unsafe void TmFinish(InteropPMStructs.dim_param_struct dimParams, float[] r, float[] g, float[] b, float[] lum, float[] mapped, float whitePercent, float blackPercent, float gamma, float saturation, float satHigh, float satShadow, float temperature, PBuffer dest)
		{
			int w = dimParams.wImage, h = dimParams.hImage, spp = dimParams.spp, bytes = dimParams.bpsOut / 8;
			int rowOut = Math.Max(dimParams.rowOut, w * spp);
			float low = TmPercentile(mapped, Math.Max(0, blackPercent) / 100f);
			float high = TmPercentile(mapped, 1 - Math.Max(0, whitePercent) / 100f);
			if (!(high > low))
				high = low + 1e-6f;
			float maxValue = (1 << dimParams.bpsOut) - 1;
			float warm = 1 + 0.02f * temperature, cool = 1 - 0.02f * temperature;
			int first = dimParams.isBGR == 1 ? 2 : 0, last = dimParams.isBGR == 1 ? 0 : 2;
			float[] rgb = new float[3];
			using (BufferView to = new BufferView(dest, "dest"))
			{
				to.Check(0, ((long)rowOut * (h - 1) + (long)w * spp) * bytes, "dest");
				for (int y = 0; y < h; y++)
				{
					byte* line = to.Pointer + (long)y * rowOut * bytes;
					for (int x = 0; x < w; x++)
					{
						int i = y * w + x;
						float t = Math.Max(0, Math.Min(1, (mapped[i] - low) / (high - low)));
						t = (float)Math.Pow(t, 1 / gamma);
						float s = Math.Max(0, saturation * (1 + satHigh / 10 * t + satShadow / 10 * (1 - t))) * 0.6f;
						float l = lum[i] > 0 ? lum[i] : 1;
						rgb[0] = t * (float)Math.Pow(Math.Max(r[i], 0) / l, s) * warm;
						rgb[1] = t * (float)Math.Pow(Math.Max(g[i], 0) / l, s);
						rgb[2] = t * (float)Math.Pow(Math.Max(b[i], 0) / l, s) * cool;
						long o = (long)x * spp;
						for (int c = 0; c < spp; c++)
						{
							float v = c < 3 ? rgb[c == 0 ? first : (c == 2 ? last : 1)] : 1;
							int q = (int)(Math.Max(0, Math.Min(1, v)) * maxValue + 0.5f);
							if (bytes == 1)
								line[o + c] = (byte)q;
							else
								((ushort*)line)[o + c] = (ushort)q;
						}
					}
				}
			}
		}

		#endregion
	}
}
