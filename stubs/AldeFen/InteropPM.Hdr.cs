// Stand-in for the native image engine (InteropPM), which cannot be had here: merging exposures to HDR: exposure values, alignment, ghosts, noise and chromatic aberration.
// Each step is done a plain way, computed from the pixels and EXIF values handed in. Exposures lie one after another in
// a stack, rows of width * spp samples of 8 or 16 bits in RGB order. An HDR image is Radiance RGBE, 4 bytes a pixel (red,
// green and blue mantissas, then an exponent biased by 128). Exposure values (deltaT) are linear relative exposures: an
// image with twice the value gathered twice the light, and a linearised pixel divided by its exposure is its radiance.
using System;
using System.Collections.Generic;

using GarroLio;

namespace AldeFen
{
	public static partial class InteropPM
	{
		#region Exposure values

		/// <summary>
		/// Turns the EXIF values of each image, 7 an image (exposure time numerator and denominator, f-number numerator
		/// and denominator, exposure bias numerator, ISO, exposure bias denominator), into its relative exposure, written
		/// over the first nbImages entries: time / f-number² * ISO / 100; 2^bias where the time is missing; 1 where
		/// nothing is known. The values are then divided by the middle one, so the middle exposure is 1.
		/// </summary>
		public static void GetEV(int nbImages, float[] exifValues)
		{
			if (nbImages <= 0)
				return;
			double[] exposures = new double[nbImages];
			for (int i = 0; i < nbImages; i++)
			{
				int b = i * 7;
				double time = HdrRatio(exifValues[b], exifValues[b + 1]);
				double fNumber = HdrRatio(exifValues[b + 2], exifValues[b + 3]);
				double iso = exifValues[b + 5];
				double e = 1;
				if (time > 0)
				{
					e = time;
					if (fNumber > 0)
						e /= fNumber * fNumber;
					if (iso > 0)
						e *= iso / 100.0;
				}
				else if (exifValues[b + 6] != 0)
					e = Math.Pow(2.0, exifValues[b + 4] / exifValues[b + 6]);
				exposures[i] = e;
			}
			double[] sorted = (double[])exposures.Clone();
			Array.Sort(sorted);
			double middle = sorted[nbImages / 2];
			for (int i = 0; i < nbImages; i++)
				exifValues[i] = (float)(exposures[i] / middle);
		}

		/// <summary>
		/// Guesses the relative exposures from the medians of the images (0 - 255, as ImageMedian gives them): the darker
		/// the median, the smaller the exposure, evSpacing stops apart and centred on 1. An evSpacing of 0 or less is
		/// measured from the medians: the mean of the stops between neighbouring medians once linearised (gamma 2.2),
		/// kept within 0.3 - 4 stops.
		/// </summary>
		public static int GuessEV(int isThumbnail, int nbImages, float evSpacing, int[] averages, float[] exifValues)
		{
			if (nbImages <= 0)
				return 0;
			float[] levels = new float[nbImages];
			for (int i = 0; i < nbImages; i++)
				levels[i] = averages[i];
			int[] order = new int[nbImages];
			fClassementCroissant(nbImages, levels, order);
			double spacing = evSpacing;
			if (spacing <= 0)
			{
				double stops = 0;
				for (int r = 1; r < nbImages; r++)
				{
					double darker = Math.Pow(Math.Min(254, Math.Max(1, levels[order[r - 1]])) / 255.0, 2.2);
					double brighter = Math.Pow(Math.Min(254, Math.Max(1, levels[order[r]])) / 255.0, 2.2);
					stops += Math.Log(brighter / darker, 2);
				}
				spacing = nbImages > 1 ? stops / (nbImages - 1) : 1;
				spacing = Math.Min(4, Math.Max(0.3, spacing));
			}
			for (int r = 0; r < nbImages; r++)
				exifValues[order[r]] = (float)Math.Pow(2.0, (r - (nbImages - 1) / 2.0) * spacing);
			return 1;
		}

		/// <summary>
		/// The median of each image's pixels (the mean of their samples), on a scale of 0 - 255 whatever the depth.
		/// Image i starts at i * rowStride * height samples.
		/// </summary>
		public static unsafe int ImageMedian(int nbImages, int width, int height, int rowStride, int spp, int bps, PBuffer images, int[] medians)
		{
			int bytes = bps >> 3;
			long imageSamples = (long)rowStride * height;
			using (BufferView view = new BufferView(images, "images"))
			{
				view.Check(0, imageSamples * bytes * nbImages, "images");
				for (int i = 0; i < nbImages; i++)
				{
					long[] histogram = new long[256];
					for (int y = 0; y < height; y++)
					{
						long row = i * imageSamples + (long)y * rowStride;
						for (int x = 0; x < width; x++)
						{
							int sum = 0;
							for (int c = 0; c < spp; c++)
								sum += HdrSample(view.Pointer, row + (long)x * spp + c, bps);
							int level = sum / spp;
							histogram[bps == 16 ? level >> 8 : level]++;
						}
					}
					long half = (long)width * height / 2, seen = 0;
					int median = 0;
					while (median < 255 && seen + histogram[median] <= half)
						seen += histogram[median++];
					medians[i] = median;
				}
			}
			return 1;
		}

		/// <summary>
		/// order[k] is the index of the k-th smallest value (equal values keep their order); values is left as it is.
		/// </summary>
		public static int fClassementCroissant(int count, float[] values, int[] order)
		{
			int[] indexes = new int[count];
			for (int i = 0; i < count; i++)
				indexes[i] = i;
			float[] keys = new float[count];
			Array.Copy(values, keys, count);
			// Array.Sort is not stable: sort on (value, index).
			Array.Sort(indexes, delegate(int a, int b) { int c = keys[a].CompareTo(keys[b]); return c != 0 ? c : a.CompareTo(b); });
			Array.Copy(indexes, order, count);
			return 1;
		}

		#endregion

		#region Stacking

		/// <summary>
		/// Copies an image with rows of rowStride samples into slot imageIndex of the stack, rows of width * spp samples.
		/// </summary>
		public static int LoadImagesBuffer(int imageIndex, int width, int height, int rowStride, int spp, int bps, PBuffer source, PBuffer images)
		{
			long slot = (long)width * spp * height * (bps >> 3);
			copyAndConvertImageRows(width, height, rowStride, width * spp, spp, bps, 0, source, 0, images, imageIndex * slot);
			return 1;
		}

		/// <summary>
		/// Copies imageSize bytes into slot imageIndex of the stack, at imageIndex * imageSize.
		/// </summary>
		public static int LoadImagesBufferFlat(int imageIndex, long imageSize, PBuffer source, PBuffer images)
		{
			return CopyMem(source, 0, imageSize, images, imageIndex * imageSize);
		}

		#endregion

		#region Response curve

		/// <summary>
		/// Measures the camera's response from the images: wherever two exposures both see a pixel well exposed, the
		/// ratio of its linear values must be the ratio of the exposures. The linear value of level x (0 - 1) is taken as
		/// ((x + offset) / (1 + offset))^gamma, offset 0 - 0.1 (a toe, as sRGB has) and gamma fitted to those pixels.
		/// Fills the table from entry 1 on with the linear value of each level and returns the gamma times 1000, or 0
		/// (table untouched) when too few pixels tell or the gamma is not within 1 - 3.
		/// </summary>
		public static int CalculateCurve(int nbImages, int width, int height, int bps, int spp, float[] deltaT, PBuffer images, float[] curve)
		{
			double offset, gamma;
			if (!HdrEstimateResponse(nbImages, width, height, spp, bps, deltaT, images, out offset, out gamma))
				return 0;
			int levels = 1 << bps;
			if (curve != null && curve.Length == levels)
				Array.Copy(HdrPowerTable(levels, offset, gamma), 1, curve, 1, levels - 1);
			return (int)Math.Round(gamma * 1000);
		}

		#endregion

		#region Alignment

		/// <summary>
		/// Aligns every image of the stack on the middle one by a shift, found on the ranks of their levels (which do not
		/// depend on exposure or response; HdrFindShift) from the coarsest level of a pyramid down, within maxShift of the width and height.
		/// offsetShift[0] comes in as 1 to keep the size (borders repeat their edge pixels), 0 to crop every image to the
		/// part all of them cover; the images are then stacked again at that size, which comes back in offsetShift[0]
		/// and [1].
		/// </summary>
		public static int tr_align(float maxShift, int nbImages, int width, int height, int spp, int bps, int[] offsetShift, PBuffer images, QuarevelCallbacks.ProgressCallback callback)
		{
			int maxShiftX = (int)(width * maxShift), maxShiftY = (int)(height * maxShift);
			return HdrAlign(false, maxShiftX, maxShiftY, nbImages, width, height, spp, bps, offsetShift, images, callback);
		}

		/// <summary>
		/// As tr_align, with a turn as well: each image is tried turned by up to 2 degrees either way on a reduced copy,
		/// the turn whose best shift matches best is kept, then the shift is found again at full size; the image is
		/// resampled (bilinear) turned and shifted. The perspective is not corrected.
		/// </summary>
		public static int rt_align(int nbProc, int shiftMaxX, int shiftMaxY, int perspectiveCorrection, int nbImages, int width, int height, int spp, int bps, int[] offsetShift, PBuffer images, QuarevelCallbacks.ProgressCallback callback)
		{
			return HdrAlign(true, shiftMaxX, shiftMaxY, nbImages, width, height, spp, bps, offsetShift, images, callback);
		}

		private static unsafe int HdrAlign(bool turn, int maxShiftX, int maxShiftY, int nbImages, int width, int height, int spp, int bps, int[] offsetShift, PBuffer images, QuarevelCallbacks.ProgressCallback callback)
		{
			if ((bps != 8 && bps != 16) || nbImages < 1 || width < 1 || height < 1)
				return -1;
			bool crop = offsetShift[0] == 0;
			int reference = nbImages / 2;
			int pixelBytes = spp * (bps >> 3);
			long imageBytes = (long)width * height * pixelBytes;
			double[] angle = new double[nbImages];
			int[] dx = new int[nbImages], dy = new int[nbImages];
			int cancel = 0;
			using (BufferView view = new BufferView(images, "images"))
			{
				view.Check(0, imageBytes * nbImages, "images");
				byte[] referenceGray = HdrGray(view.Pointer, reference * imageBytes, width, height, spp, bps);
				for (int i = 0; i < nbImages; i++)
				{
					if (i != reference)
					{
						byte[] gray = HdrGray(view.Pointer, i * imageBytes, width, height, spp, bps);
						if (turn)
							angle[i] = HdrFindTurn(referenceGray, gray, width, height, maxShiftX, maxShiftY);
						byte[] turned = angle[i] != 0 ? HdrTurnGray(gray, width, height, angle[i]) : gray;
						HdrFindShift(referenceGray, turned, width, height, maxShiftX, maxShiftY, out dx[i], out dy[i]);
					}
					if (callback != null)
					{
						callback(0.8f * (i + 1) / nbImages, ref cancel);
						if (cancel != 0)
							return -2;
					}
				}

				// The part every image covers: each corner of the kept rectangle must fall inside every image.
				int x0 = 0, y0 = 0, x1 = width, y1 = height;
				if (crop)
				{
					for (int i = 0; i < nbImages; i++)
					{
						x0 = Math.Max(x0, -dx[i]);
						x1 = Math.Min(x1, width - dx[i]);
						y0 = Math.Max(y0, -dy[i]);
						y1 = Math.Min(y1, height - dy[i]);
					}
					int margin = 0;
					while (x1 - x0 - 2 * margin > 1 && y1 - y0 - 2 * margin > 1 && !HdrCornersInside(x0 + margin, y0 + margin, x1 - 1 - margin, y1 - 1 - margin, width, height, angle, dx, dy))
						margin++;
					x0 += margin; y0 += margin; x1 -= margin; y1 -= margin;
					if (x1 - x0 < 1 || y1 - y0 < 1)
						return -1;
				}
				int newWidth = x1 - x0, newHeight = y1 - y0;
				long newImageBytes = (long)newWidth * newHeight * pixelBytes;
				byte[] original = new byte[imageBytes];
				// Image i is written at i * newImageBytes, never past where image i + 1 starts, so the stack can be
				// rewritten in place from the first image on.
				for (int i = 0; i < nbImages; i++)
				{
					System.Runtime.InteropServices.Marshal.Copy((IntPtr)(view.Pointer + i * imageBytes), original, 0, (int)imageBytes);
					byte* to = view.Pointer + i * newImageBytes;
					double cos = Math.Cos(angle[i]), sin = Math.Sin(angle[i]);
					double cx = (width - 1) / 2.0, cy = (height - 1) / 2.0;
					for (int y = 0; y < newHeight; y++)
					{
						for (int x = 0; x < newWidth; x++)
						{
							byte* pixel = to + ((long)y * newWidth + x) * pixelBytes;
							int ox = x + x0 + dx[i], oy = y + y0 + dy[i];
							if (angle[i] == 0)
							{
								ox = Math.Min(width - 1, Math.Max(0, ox));
								oy = Math.Min(height - 1, Math.Max(0, oy));
								for (int b = 0; b < pixelBytes; b++)
									pixel[b] = original[((long)oy * width + ox) * pixelBytes + b];
							}
							else
							{
								double sx = cx + cos * (ox - cx) - sin * (oy - cy);
								double sy = cy + sin * (ox - cx) + cos * (oy - cy);
								for (int c = 0; c < spp; c++)
									HdrSetSample(pixel, c, bps, (int)(HdrBilinear(original, width, height, spp, bps, c, sx, sy) + 0.5));
							}
						}
					}
					if (callback != null)
						callback(0.8f + 0.2f * (i + 1) / nbImages, ref cancel);
				}
				offsetShift[0] = newWidth;
				offsetShift[1] = newHeight;
			}
			return 1;
		}

		/// <summary>True when the four corners of the rectangle fall inside the image after each image's turn and shift.</summary>
		private static bool HdrCornersInside(int left, int top, int right, int bottom, int width, int height, double[] angle, int[] dx, int[] dy)
		{
			double cx = (width - 1) / 2.0, cy = (height - 1) / 2.0;
			for (int i = 0; i < angle.Length; i++)
			{
				double cos = Math.Cos(angle[i]), sin = Math.Sin(angle[i]);
				for (int k = 0; k < 4; k++)
				{
					double ox = ((k & 1) == 0 ? left : right) + dx[i], oy = ((k & 2) == 0 ? top : bottom) + dy[i];
					double sx = cx + cos * (ox - cx) - sin * (oy - cy);
					double sy = cy + sin * (ox - cx) + cos * (oy - cy);
					if (sx < 0 || sy < 0 || sx > width - 1 || sy > height - 1)
						return false;
				}
			}
			return true;
		}

		/// <summary>The turn (radians) of gray that best matches the reference, tried on copies at most 400 pixels wide.</summary>
		private static double HdrFindTurn(byte[] referenceGray, byte[] gray, int width, int height, int maxShiftX, int maxShiftY)
		{
			int factor = Math.Max(1, (Math.Max(width, height) + 399) / 400);
			int w = width / factor, h = height / factor;
			if (w < 16 || h < 16)
				return 0;
			byte[] smallReference = HdrShrink(referenceGray, width, height, factor);
			byte[] small = HdrShrink(gray, width, height, factor);
			// No turn first: another must match better by a margin to be kept.
			int sx, sy;
			double best = 0, bestCost = HdrFindShift(smallReference, small, w, h, maxShiftX / factor, maxShiftY / factor, out sx, out sy);
			for (int pass = 0; pass < 2; pass++)
			{
				double centre = best, step = pass == 0 ? 0.5 : 0.1;
				for (int k = -4; k <= 4; k++)
				{
					double degrees = centre + k * step;
					if (k == 0)
						continue;
					byte[] turned = HdrTurnGray(small, w, h, degrees * Math.PI / 180);
					double cost = HdrFindShift(smallReference, turned, w, h, maxShiftX / factor, maxShiftY / factor, out sx, out sy);
					if (cost < bestCost * 0.97 - 1e-9)
					{
						bestCost = cost;
						best = degrees;
					}
				}
			}
			return best * Math.PI / 180;
		}

		/// <summary>A gray copy (mean of the samples, 0 - 255) of the image at offset.</summary>
		private static unsafe byte[] HdrGray(byte* images, long offset, int width, int height, int spp, int bps)
		{
			byte[] gray = new byte[(long)width * height];
			byte* image = images + offset;
			for (long p = 0; p < gray.Length; p++)
			{
				int sum = 0;
				for (int c = 0; c < spp; c++)
					sum += HdrSample(image, p * spp + c, bps);
				gray[p] = (byte)(bps == 16 ? (sum / spp) >> 8 : sum / spp);
			}
			return gray;
		}

		/// <summary>The gray image turned by angle radians about its centre (bilinear, edges repeated).</summary>
		private static byte[] HdrTurnGray(byte[] gray, int width, int height, double angle)
		{
			byte[] turned = new byte[gray.Length];
			double cos = Math.Cos(angle), sin = Math.Sin(angle);
			double cx = (width - 1) / 2.0, cy = (height - 1) / 2.0;
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					double sx = cx + cos * (x - cx) - sin * (y - cy);
					double sy = cy + sin * (x - cx) + cos * (y - cy);
					turned[(long)y * width + x] = (byte)(HdrBilinear(gray, width, height, 1, 8, 0, sx, sy) + 0.5);
				}
			return turned;
		}

		/// <summary>Each factor x factor block of the gray image averaged into one pixel.</summary>
		private static byte[] HdrShrink(byte[] gray, int width, int height, int factor)
		{
			int w = width / factor, h = height / factor;
			byte[] small = new byte[(long)w * h];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					int sum = 0;
					for (int j = 0; j < factor; j++)
						for (int i = 0; i < factor; i++)
							sum += gray[(long)(y * factor + j) * width + x * factor + i];
					small[(long)y * w + x] = (byte)(sum / (factor * factor));
				}
			return small;
		}

		/// <summary>
		/// The shift (gray(x + dx, y + dy) matches reference(x, y)), coarse to fine on a pyramid: every shift within
		/// reach on the coarsest level, then at each level the shift found below is doubled and its 8 neighbours are
		/// tried. Images are compared on the rank of their levels (the share of the image's pixels darker than the
		/// level), which neither the exposure nor the camera's response changes, whatever response the merge then
		/// uses: the cost is the mean distance of the differences from their mean, over the pixels clipped (level 5 or
		/// less, 250 or more) in neither. Returns that cost.
		/// </summary>
		private static double HdrFindShift(byte[] referenceGray, byte[] gray, int width, int height, int maxShiftX, int maxShiftY, out int dx, out int dy)
		{
			int maxShift = Math.Max(1, Math.Max(maxShiftX, maxShiftY));
			int levels = 0;
			while ((2 << levels) - 1 < maxShift && Math.Min(width, height) >> (levels + 1) >= 32)
				levels++;
			List<byte[]> referencePyramid = new List<byte[]>(), pyramid = new List<byte[]>();
			List<int> widths = new List<int>(), heights = new List<int>();
			byte[] a = referenceGray, b = gray;
			int w = width, h = height;
			for (int l = 0; l <= levels; l++)
			{
				referencePyramid.Add(a); pyramid.Add(b); widths.Add(w); heights.Add(h);
				if (l < levels)
				{
					a = HdrShrink(a, w, h, 2);
					b = HdrShrink(b, w, h, 2);
					w /= 2; h /= 2;
				}
			}
			float[] referenceRanks = HdrRanks(referenceGray), ranks = HdrRanks(gray);
			dx = 0; dy = 0;
			double cost = 0;
			for (int l = levels; l >= 0; l--)
			{
				w = widths[l]; h = heights[l];
				byte[] referenceLevel = referencePyramid[l], level = pyramid[l];
				int bestX = dx * 2, bestY = dy * 2;
				double bestCost = double.MaxValue;
				int limitX = Math.Max(1, maxShiftX >> l), limitY = Math.Max(1, maxShiftY >> l);
				int reachX = l == levels ? limitX : 1, reachY = l == levels ? limitY : 1;
				int centreX = dx * 2, centreY = dy * 2;
				for (int j = -reachY; j <= reachY; j++)
					for (int i = -reachX; i <= reachX; i++)
					{
						int sx = centreX + i, sy = centreY + j;
						if (Math.Abs(sx) > limitX || Math.Abs(sy) > limitY)
							continue;
						double sum = 0, sumSquares = 0;
						long compared = 0;
						int step = Math.Max(1, (int)Math.Sqrt((double)w * h / 250000));
						for (int y = Math.Max(0, -sy); y < Math.Min(h, h - sy); y += step)
							for (int x = Math.Max(0, -sx); x < Math.Min(w, w - sx); x += step)
							{
								float d = referenceRanks[referenceLevel[(long)y * w + x]] - ranks[level[(long)(y + sy) * w + x + sx]];
								if (float.IsNaN(d))
									continue;
								sum += d;
								sumSquares += d * d;
								compared++;
							}
						// The spread of the differences about their mean: 0 when the two differ by an exposure only.
						double c = compared > 16 ? Math.Sqrt(Math.Max(0, sumSquares / compared - (sum / compared) * (sum / compared))) : double.MaxValue / 2;
						if (c < bestCost - 1e-12 || (Math.Abs(c - bestCost) <= 1e-12 && Math.Abs(sx) + Math.Abs(sy) < Math.Abs(bestX) + Math.Abs(bestY)))
						{
							bestCost = c;
							bestX = sx;
							bestY = sy;
						}
					}
				dx = bestX; dy = bestY;
				cost = bestCost;
			}
			return cost;
		}

		/// <summary>The rank of each level of the gray image: the share of its pixels below it plus half its own; NaN where clipped.</summary>
		private static float[] HdrRanks(byte[] gray)
		{
			long[] histogram = new long[256];
			foreach (byte v in gray)
				histogram[v]++;
			float[] ranks = new float[256];
			long below = 0;
			for (int v = 0; v < 256; v++)
			{
				ranks[v] = v > 5 && v < 250 ? (float)((below + histogram[v] / 2.0) / gray.Length) : float.NaN;
				below += histogram[v];
			}
			return ranks;
		}

		/// <summary>Sample c at (x, y) of an image of 8 or 16 bits, interpolated between its 4 neighbours; edges repeat.</summary>
		private static double HdrBilinear(byte[] image, int width, int height, int spp, int bps, int c, double x, double y)
		{
			x = Math.Min(width - 1, Math.Max(0, x));
			y = Math.Min(height - 1, Math.Max(0, y));
			int x0 = (int)x, y0 = (int)y;
			int x1 = Math.Min(width - 1, x0 + 1), y1 = Math.Min(height - 1, y0 + 1);
			double fx = x - x0, fy = y - y0;
			double top = HdrArraySample(image, ((long)y0 * width + x0) * spp + c, bps) * (1 - fx) + HdrArraySample(image, ((long)y0 * width + x1) * spp + c, bps) * fx;
			double bottom = HdrArraySample(image, ((long)y1 * width + x0) * spp + c, bps) * (1 - fx) + HdrArraySample(image, ((long)y1 * width + x1) * spp + c, bps) * fx;
			return top * (1 - fy) + bottom * fy;
		}

		private static int HdrArraySample(byte[] image, long index, int bps)
		{
			return bps == 16 ? image[index * 2] | (image[index * 2 + 1] << 8) : image[index];
		}

		#endregion

		#region Ghosts

		/// <summary>
		/// Marks, one bit a pixel (bit 128 >> (p % 8) of byte p / 8), the 16 x 16 blocks whose exposures disagree: where
		/// two exposures both see a pixel well exposed, their radiances (value linearised by the response pm_hdr_merge
		/// gives curve type mode without a curve table, measured from the images for 0, divided by the exposure) differ by more
		/// than 0.4 / (1 + level) in natural log, level being param[MaskSigmaRatio] (HdrGenerator passes no threshold of
		/// its own), and that holds for more than a fifth of the pairs compared in the block (at
		/// least a quarter as many pairs as it has pixels). The blocks around such a block are marked too. Returns the number of blocks
		/// marked.
		/// </summary>
		public static unsafe int pm_ghost_detect(float[] param, int nbImages, int width, int height, int spp, int bps, int mode, float threshold, float[] deltaT, PBuffer images, PBuffer ghostMask)
		{
			if ((bps != 8 && bps != 16) || nbImages < 1)
				return -1;
			float sensitivity = param != null && param.Length > (int)EParamFloat.MaskSigmaRatio ? Math.Max(0, param[(int)EParamFloat.MaskSigmaRatio]) : 0;
			double limit = 0.4 / (1 + sensitivity);
			float[] linear = HdrLinearTable(mode, null, nbImages, width, height, spp, bps, deltaT, images);
			float[] exposure = HdrExposures(nbImages, deltaT);
			bool[] seen = new bool[nbImages];
			double[] radiance = new double[nbImages];
			int maxLevel = (1 << bps) - 1;
			int low = maxLevel / 25, high = maxLevel * 94 / 100;
			long pixels = (long)width * height, imageSamples = pixels * spp;
			long maskBytes = (pixels + 7) / 8;
			const int block = 16;
			int marked = 0;
			int[] level = new int[3];
			using (BufferView view = new BufferView(images, "images"))
			using (BufferView mask = new BufferView(ghostMask, "ghostMask"))
			{
				view.Check(0, imageSamples * nbImages * (bps >> 3), "images");
				mask.Check(0, maskBytes, "ghostMask");
				for (long i = 0; i < maskBytes; i++)
					mask.Pointer[i] = 0;
				int blocksX = (width + block - 1) / block, blocksY = (height + block - 1) / block;
				bool[] ghost = new bool[blocksX * blocksY];
				for (int by = 0; by < blocksY; by++)
					for (int bx = 0; bx < blocksX; bx++)
					{
						int compared = 0, differ = 0;
						for (int y = by * block; y < Math.Min(height, (by + 1) * block); y++)
							for (int x = bx * block; x < Math.Min(width, (bx + 1) * block); x++)
							{
								long p = (long)y * width + x;
								for (int i = 0; i < nbImages; i++)
									seen[i] = HdrWellExposed(view.Pointer, i * imageSamples + p * spp, spp, bps, low, high, linear, level, out radiance[i]);
								for (int i = 0; i < nbImages; i++)
									for (int j = i + 1; j < nbImages; j++)
									{
										if (!seen[i] || !seen[j])
											continue;
										compared++;
										if (Math.Abs(Math.Log((radiance[i] / exposure[i] + 1e-6) / (radiance[j] / exposure[j] + 1e-6))) > limit)
											differ++;
									}
							}
						// A block tells only when a quarter of its pixels could be compared.
						ghost[by * blocksX + bx] = compared >= block * block / 4 && differ * 5 > compared;
					}
				// Each ghost block takes its neighbours along, for the edges of what moved.
				for (int by = 0; by < blocksY; by++)
					for (int bx = 0; bx < blocksX; bx++)
					{
						bool near = false;
						for (int j = Math.Max(0, by - 1); j <= Math.Min(blocksY - 1, by + 1); j++)
							for (int i = Math.Max(0, bx - 1); i <= Math.Min(blocksX - 1, bx + 1); i++)
								near |= ghost[j * blocksX + i];
						if (!near)
							continue;
						marked++;
						for (int y = by * block; y < Math.Min(height, (by + 1) * block); y++)
							for (int x = bx * block; x < Math.Min(width, (bx + 1) * block); x++)
							{
								long p = (long)y * width + x;
								mask.Pointer[p >> 3] |= (byte)(128 >> (int)(p & 7));
							}
					}
			}
			return marked;
		}

		/// <summary>
		/// Puts nbImages - 1 source images over the last image of the stack where the mask says so, and writes the result
		/// to dest. Plane m of the mask (one bit a pixel, from byte m * width * height / 8) holds the pixels to take from
		/// source m; its edges are feathered over blockWidth / 4 pixels. When bpsOut is 32 the last image and dest are
		/// RGBE, the sources are 8-bit exposures, linearised by the response the merge (the last image) was made with
		/// (HdrMergedResponse) and divided by exposures[m] (1 when there are none);
		/// where a source is clipped, it only keeps the result from being darker than it;
		/// otherwise sources, last image and dest have rows of rowStride samples (width * spp when 0), the sources at
		/// bpsIn and the others at bpsOut. minMaxMean, when given, is measured again on the result.
		/// </summary>
		public static unsafe int pm_deghost(InteropPMStructs.optim_param_struct optimParams, QuarevelCallbacks.ProgressCallback callback, float[] param, int nbImages, int width, int height, int rowStride, int mode, int spp, int bpsIn, int bpsOut, int blockWidth, int blockHeight, long pyramidLength, int flags1, int flags2, float[] exposures, PBuffer images, int[] indexFixedExpo, PBuffer mask, float[] minMaxMean, PBuffer dest)
		{
			bool hdr = bpsOut == 32;
			int sourceBps = hdr ? 8 : bpsIn;
			if (nbImages < 1 || (sourceBps != 8 && sourceBps != 16) || (!hdr && bpsOut != 8 && bpsOut != 16))
				return -1;
			int sources = nbImages - 1;
			int stride = rowStride > 0 ? rowStride : width * spp;
			long pixels = (long)width * height;
			long sourceBytes = (long)stride * height * (sourceBps >> 3);
			long resultBytes = hdr ? pixels * 4 : (long)stride * height * (bpsOut >> 3);
			int radius = Math.Max(1, blockWidth / 4);
			int cancel = 0;
			using (BufferView from = new BufferView(images, "images"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, sourceBytes * sources + resultBytes, "images");
				to.Check(0, resultBytes, "dest");
				BufferView bits = sources > 0 ? new BufferView(mask, "mask") : null;
				try
				{
					float[][] alpha = new float[sources][];
					for (int m = 0; m < sources; m++)
					{
						long planeOffset = ((long)m * pixels) >> 3;
						bits.Check(planeOffset, (pixels + 7) / 8, "mask");
						alpha[m] = HdrFeather(bits.Pointer + planeOffset, width, height, radius);
					}
					float[] linear = hdr ? HdrMergedResponse(from.Pointer, sources, sourceBytes, stride, width, height, spp, exposures, alpha) : null;
					MoveBytes(from.Pointer + sourceBytes * sources, to.Pointer, resultBytes);
					float[] rgb = new float[3];
					for (int y = 0; y < height; y++)
					{
						for (int x = 0; x < width; x++)
						{
							long p = (long)y * width + x;
							for (int m = 0; m < sources; m++)
							{
								float a = alpha[m][p];
								if (a <= 0)
									continue;
								byte* source = from.Pointer + m * sourceBytes;
								long s = (long)y * stride + (long)x * spp;
								if (hdr)
								{
									float e = HdrExposures(m + 1, exposures)[m];
									Rgbe.ToFloat(to.Pointer + p * 4, rgb);
									for (int c = 0; c < 3; c++)
									{
										int v = source[s + Math.Min(c, spp - 1)];
										float taken = linear[v] / e;
										// A clipped sample only tells the radiance is at least that much.
										if (v >= 250)
											taken = Math.Max(taken, rgb[c]);
										rgb[c] += a * (taken - rgb[c]);
									}
									Rgbe.FromFloat(rgb[0], rgb[1], rgb[2], to.Pointer + p * 4);
								}
								else
								{
									int inMax = (1 << sourceBps) - 1, outMax = (1 << bpsOut) - 1;
									for (int c = 0; c < spp; c++)
									{
										int kept = HdrSample(to.Pointer, s + c, bpsOut);
										double taken = HdrSample(source, s + c, sourceBps) * (double)outMax / inMax;
										HdrSetSample(to.Pointer, s + c, bpsOut, (int)(kept + a * (taken - kept) + 0.5));
									}
								}
							}
						}
						if (callback != null && y % 64 == 0)
							callback((float)y / height, ref cancel);
					}
					if (hdr && minMaxMean != null)
						HdrMinMaxMean(to.Pointer, pixels, minMaxMean);
				}
				finally
				{
					if (bits != null)
						bits.Dispose();
				}
			}
			return 1;
		}

		/// <summary>
		/// The linear value of each level of the 8-bit sources as the merge (RGBE, after the sources) gave it: the curve
		/// ((x + offset) / (1 + offset))^gamma that CalculateCurve measures, fitted here to the mean of the merged samples
		/// times the exposure at each level of the sources (levels 5 - 249), weighted by how far the pixel lies from
		/// what is to be replaced (1 - alpha); gamma 2.2 when fewer than 20 levels tell, as pm_hdr_merge has it then.
		/// </summary>
		private static unsafe float[] HdrMergedResponse(byte* images, int sources, long sourceBytes, int stride, int width, int height, int spp, float[] exposures, float[][] alpha)
		{
			double[] sum = new double[256], weight = new double[256];
			float[] rgb = new float[3];
			byte* merged = images + sourceBytes * sources;
			for (int m = 0; m < sources; m++)
			{
				float e = HdrExposures(m + 1, exposures)[m];
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
					{
						long p = (long)y * width + x;
						double w = 1 - alpha[m][p];
						if (w <= 0)
							continue;
						Rgbe.ToFloat(merged + p * 4, rgb);
						for (int c = 0; c < 3; c++)
						{
							int v = images[m * sourceBytes + (long)y * stride + (long)x * spp + Math.Min(c, spp - 1)];
							sum[v] += w * rgb[c] * e;
							weight[v] += w;
						}
					}
			}
			// Each level v gives one pair: v and full scale, which the merge puts 1 / mean times apart.
			List<double> levels = new List<double>(), ones = new List<double>(), logs = new List<double>();
			for (int v = 5; v < 250; v++)
				if (weight[v] >= 1 && sum[v] > 0)
				{
					levels.Add(v / 255.0);
					ones.Add(1);
					logs.Add(-Math.Log(sum[v] / weight[v]));
				}
			double offset, gamma;
			// Any gamma the merge shows is kept (a linear merge's may come out just under 1).
			if (!HdrFitResponse(levels, ones, logs, out offset, out gamma) && gamma <= 0)
			{
				offset = 0;
				gamma = 2.2;
			}
			return HdrPowerTable(256, offset, gamma);
		}

		/// <summary>The bit plane box-blurred over (2 radius + 1)² pixels: 1 deep inside, 0 far outside.</summary>
		private static unsafe float[] HdrFeather(byte* plane, int width, int height, int radius)
		{
			long[] integral = new long[(long)(width + 1) * (height + 1)];
			for (int y = 0; y < height; y++)
			{
				long rowSum = 0;
				for (int x = 0; x < width; x++)
				{
					long p = (long)y * width + x;
					rowSum += (plane[p >> 3] & (128 >> (int)(p & 7))) != 0 ? 1 : 0;
					integral[(long)(y + 1) * (width + 1) + x + 1] = integral[(long)y * (width + 1) + x + 1] + rowSum;
				}
			}
			float[] alpha = new float[(long)width * height];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					int xa = Math.Max(0, x - radius), xb = Math.Min(width, x + radius + 1);
					int ya = Math.Max(0, y - radius), yb = Math.Min(height, y + radius + 1);
					long sum = integral[(long)yb * (width + 1) + xb] - integral[(long)ya * (width + 1) + xb] - integral[(long)yb * (width + 1) + xa] + integral[(long)ya * (width + 1) + xa];
					alpha[(long)y * width + x] = (float)sum / ((xb - xa) * (yb - ya));
				}
			return alpha;
		}

		#endregion

		#region Merge

		/// <summary>
		/// Merges the exposures into one RGBE image at destOffset of dest. Each exposure's pixel is linearised by the
		/// response curve, weighted by how well exposed it is (1 - |2v - 1|^4 of its largest sample v, 0 once it nears
		/// saturation) and divided by its exposure; where no exposure sees a pixel well, the least exposed image gives it
		/// if it is bright there, else the most exposed one. The response curve (unghostedPixRatios, one entry a level):
		/// the table itself when filled from entry 1 on (as CalculateCurve fills it); else entry 0, when positive, is a
		/// gamma; else mode, the curve type, tells: 0 measured from the images, 1 linear, 2 the sRGB curve.
		/// minMaxMean gets the smallest, largest and mean sample of the result.
		/// </summary>
		public static unsafe int pm_hdr_merge(QuarevelCallbacks.ProgressCallback callback, int mode, int nbImages, int width, int height, int spp, int bps, int flags, float[] unghostedPixRatios, float threshold, float[] deltaT, PBuffer images, float[] minMaxMean, PBuffer dest, long destOffset)
		{
			if ((bps != 8 && bps != 16) || nbImages < 1 || spp < 1)
				return -1;
			float[] linear = HdrLinearTable(mode, unghostedPixRatios, nbImages, width, height, spp, bps, deltaT, images);
			int maxLevel = (1 << bps) - 1;
			float[] weight = new float[maxLevel + 1];
			for (int v = 0; v <= maxLevel; v++)
			{
				double x = (double)v / maxLevel;
				weight[v] = x > 0.97 ? 0 : (float)(1 - Math.Pow(Math.Abs(2 * x - 1), 4));
			}
			float[] exposure = HdrExposures(nbImages, deltaT);
			int least = 0, most = 0;
			for (int i = 1; i < nbImages; i++)
			{
				if (exposure[i] < exposure[least]) least = i;
				if (exposure[i] > exposure[most]) most = i;
			}
			long pixels = (long)width * height, imageSamples = pixels * spp;
			int cancel = 0;
			using (BufferView from = new BufferView(images, "images"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, imageSamples * nbImages * (bps >> 3), "images");
				to.Check(destOffset, pixels * 4, "dest");
				byte* result = to.Pointer + destOffset;
				int[] level = new int[3];
				for (int y = 0; y < height; y++)
				{
					for (int x = 0; x < width; x++)
					{
						long p = (long)y * width + x;
						double r = 0, g = 0, b = 0, sum = 0;
						for (int i = 0; i < nbImages; i++)
						{
							int top = HdrPixel(from.Pointer, i * imageSamples + p * spp, spp, bps, level);
							float w = weight[top];
							if (w <= 0)
								continue;
							double k = w / exposure[i];
							r += k * linear[level[0]];
							g += k * linear[level[1]];
							b += k * linear[level[2]];
							sum += w;
						}
						if (sum > 0)
						{
							r /= sum; g /= sum; b /= sum;
						}
						else
						{
							int i = HdrPixel(from.Pointer, least * imageSamples + p * spp, spp, bps, level) > maxLevel / 2 ? least : most;
							HdrPixel(from.Pointer, i * imageSamples + p * spp, spp, bps, level);
							r = linear[level[0]] / exposure[i];
							g = linear[level[1]] / exposure[i];
							b = linear[level[2]] / exposure[i];
						}
						Rgbe.FromFloat((float)r, (float)g, (float)b, result + p * 4);
					}
					if (callback != null && y % 32 == 0)
					{
						callback((float)y / height, ref cancel);
						if (cancel != 0)
							return -2;
					}
				}
				if (minMaxMean != null)
					HdrMinMaxMean(result, pixels, minMaxMean);
			}
			if (callback != null)
				callback(1, ref cancel);
			return 1;
		}

		#endregion

		#region Chromatic aberration and noise

		/// <summary>
		/// Reduces lateral chromatic aberration: red and blue are each scaled about the centre by the factor (within
		/// ±0.4 %) whose fine detail matches green's best, and resampled there. bps 32 is RGBE (rowStride is then
		/// width * 4 bytes); 8 and 16 are RGB rows of rowStride bytes. The result goes to dest in the same layout.
		/// </summary>
		public static unsafe int ca_correct(int width, int height, int rowStride, int bps, PBuffer work, PBuffer image, int debugMode, PBuffer dest)
		{
			if (bps != 8 && bps != 16 && bps != 32)
				return -1;
			long pixels = (long)width * height;
			float[][] planes = { new float[pixels], new float[pixels], new float[pixels] };
			using (BufferView from = new BufferView(image, "image"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, (long)rowStride * height, "image");
				to.Check(0, (long)rowStride * height, "dest");
				HdrReadPlanes(from.Pointer, width, height, rowStride, bps, planes);
				float[] detailGreen = HdrDetail(planes[1], width, height);
				for (int c = 0; c < 3; c += 2)
				{
					float[] detail = HdrDetail(planes[c], width, height);
					double bestScale = 1, bestMatch = double.MinValue;
					for (int k = -8; k <= 8; k++)
					{
						double scale = 1 + k * 0.0005;
						double match = HdrMatch(detailGreen, detail, width, height, scale);
						if (match > bestMatch + 1e-12)
						{
							bestMatch = match;
							bestScale = scale;
						}
					}
					if (bestScale != 1)
						planes[c] = HdrScalePlane(planes[c], width, height, bestScale);
				}
				MoveBytes(from.Pointer, to.Pointer, (long)rowStride * height);
				HdrWritePlanes(to.Pointer, width, height, rowStride, bps, planes);
			}
			return 1;
		}

		/// <summary>
		/// Reduces the colour noise of an RGBE image: the red and blue shares of each pixel's luminance are averaged over
		/// 5 x 5 pixels (weighted by luminance), mixed in by denoisingType / 100 (the strength), and green is set so
		/// the luminance stays. Returns 1.
		/// </summary>
		public static unsafe int Denoise1(int denoisingType, int width, int height, int rowStride, int spp, int bps, PBuffer image, PBuffer dest)
		{
			if (bps != 32)
				return -1;
			long pixels = (long)width * height;
			double strength = Math.Min(1, Math.Max(0, denoisingType / 100.0));
			float[][] planes = { new float[pixels], new float[pixels], new float[pixels] };
			using (BufferView from = new BufferView(image, "image"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(0, pixels * 4, "image");
				to.Check(0, pixels * 4, "dest");
				HdrReadPlanes(from.Pointer, width, height, width * 4, 32, planes);
				float[] luminance = new float[pixels];
				for (long p = 0; p < pixels; p++)
					luminance[p] = 0.2126f * planes[0][p] + 0.7152f * planes[1][p] + 0.0722f * planes[2][p];
				float[] redShare = HdrWeightedBlur(planes[0], luminance, width, height, 2);
				float[] blueShare = HdrWeightedBlur(planes[2], luminance, width, height, 2);
				for (long p = 0; p < pixels; p++)
				{
					float y = luminance[p];
					if (y <= 0)
						continue;
					float r = (float)(planes[0][p] + strength * (redShare[p] * y - planes[0][p]));
					float b = (float)(planes[2][p] + strength * (blueShare[p] * y - planes[2][p]));
					float g = (y - 0.2126f * r - 0.0722f * b) / 0.7152f;
					planes[0][p] = Math.Max(0, r);
					planes[1][p] = Math.Max(0, g);
					planes[2][p] = Math.Max(0, b);
				}
				HdrWritePlanes(to.Pointer, width, height, width * 4, 32, planes);
			}
			return 1;
		}

		/// <summary>Default coefficients of Denoise2: [0] strength 1, [1] radius 1, [2] largest difference kept as noise (8 % of full scale).</summary>
		public static void NR_def(float[] coefficients)
		{
			Array.Clear(coefficients, 0, coefficients.Length);
			coefficients[0] = 1;
			coefficients[1] = 1;
			coefficients[2] = 0.08f;
		}

		/// <summary>Bytes of work memory Denoise2 wants: one float a sample of a block of blockSize rows, per processor.</summary>
		public static int mem4denoise(int width, int height, int blockSize, int nbProc)
		{
			return Math.Max(1, Math.Min(height, blockSize)) * Math.Max(1, width) * 3 * 4 * Math.Max(1, nbProc);
		}

		public static int Denoise2(int width, int height, int spp, int rowStride, int bps, int blockSize, int nbProc, float[] coefficients, PBuffer work, PBuffer source, PBuffer dest)
		{
			return Denoise2(width, height, spp, rowStride, bps, blockSize, nbProc, coefficients, work, source, 0, dest);
		}

		/// <summary>
		/// Reduces the noise of an 8 or 16-bit image (rows of rowStride samples, at sourceOffset of source) into dest: each
		/// sample moves toward the mean of the samples around it (within coefficients[1] pixels) that differ from it by
		/// less than coefficients[2] of full scale, by coefficients[0]. Edges, differing more, are kept. Returns 1.
		/// </summary>
		public static unsafe int Denoise2(int width, int height, int spp, int rowStride, int bps, int blockSize, int nbProc, float[] coefficients, PBuffer work, PBuffer source, long sourceOffset, PBuffer dest)
		{
			if (bps != 8 && bps != 16)
				return -1;
			double strength = Math.Min(1, Math.Max(0, coefficients[0]));
			int radius = Math.Max(1, (int)coefficients[1]);
			int maxLevel = (1 << bps) - 1;
			int limit = Math.Max(1, (int)(coefficients[2] * maxLevel));
			long imageBytes = (long)rowStride * height * (bps >> 3);
			using (BufferView from = new BufferView(source, "source"))
			using (BufferView to = new BufferView(dest, "dest"))
			{
				from.Check(sourceOffset, imageBytes, "source");
				to.Check(0, imageBytes, "dest");
				byte* image = from.Pointer + sourceOffset;
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
						for (int c = 0; c < spp; c++)
						{
							long s = (long)y * rowStride + (long)x * spp + c;
							int centre = HdrSample(image, s, bps);
							long sum = 0;
							int count = 0;
							for (int j = Math.Max(0, y - radius); j <= Math.Min(height - 1, y + radius); j++)
								for (int i = Math.Max(0, x - radius); i <= Math.Min(width - 1, x + radius); i++)
								{
									int v = HdrSample(image, (long)j * rowStride + (long)i * spp + c, bps);
									if (Math.Abs(v - centre) < limit)
									{
										sum += v;
										count++;
									}
								}
							double mean = (double)sum / count;
							HdrSetSample(to.Pointer, s, bps, (int)(centre + strength * (mean - centre) + 0.5));
						}
			}
			return 1;
		}

		/// <summary>Each value of the plane less the mean of the 5 x 5 pixels around it.</summary>
		private static float[] HdrDetail(float[] plane, int width, int height)
		{
			float[] ones = new float[plane.Length];
			for (long p = 0; p < ones.Length; p++)
				ones[p] = 1;
			float[] mean = HdrWeightedBlur(plane, ones, width, height, 2);
			float[] detail = new float[plane.Length];
			for (long p = 0; p < plane.Length; p++)
				detail[p] = (float)Math.Log(1 + plane[p]) - (float)Math.Log(1 + mean[p]);
			return detail;
		}

		/// <summary>Correlation of the green detail with the other channel's detail read scaled about the centre.</summary>
		private static double HdrMatch(float[] green, float[] other, int width, int height, double scale)
		{
			double cx = (width - 1) / 2.0, cy = (height - 1) / 2.0;
			double sum = 0, normGreen = 0, normOther = 0;
			int step = Math.Max(1, (int)Math.Sqrt((double)width * height / 60000));
			for (int y = 2; y < height - 2; y += step)
				for (int x = 2; x < width - 2; x += step)
				{
					double a = green[(long)y * width + x];
					double b = HdrPlaneAt(other, width, height, cx + (x - cx) * scale, cy + (y - cy) * scale);
					sum += a * b;
					normGreen += a * a;
					normOther += b * b;
				}
			return normGreen > 0 && normOther > 0 ? sum / Math.Sqrt(normGreen * normOther) : 0;
		}

		private static float[] HdrScalePlane(float[] plane, int width, int height, double scale)
		{
			double cx = (width - 1) / 2.0, cy = (height - 1) / 2.0;
			float[] scaled = new float[plane.Length];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					scaled[(long)y * width + x] = (float)HdrPlaneAt(plane, width, height, cx + (x - cx) * scale, cy + (y - cy) * scale);
			return scaled;
		}

		private static double HdrPlaneAt(float[] plane, int width, int height, double x, double y)
		{
			x = Math.Min(width - 1, Math.Max(0, x));
			y = Math.Min(height - 1, Math.Max(0, y));
			int x0 = (int)x, y0 = (int)y;
			int x1 = Math.Min(width - 1, x0 + 1), y1 = Math.Min(height - 1, y0 + 1);
			double fx = x - x0, fy = y - y0;
			return (plane[(long)y0 * width + x0] * (1 - fx) + plane[(long)y0 * width + x1] * fx) * (1 - fy)
				+ (plane[(long)y1 * width + x0] * (1 - fx) + plane[(long)y1 * width + x1] * fx) * fy;
		}

		/// <summary>Σ values / Σ weights over (2 radius + 1)² pixels around each pixel (0 where the weights are 0).</summary>
		private static float[] HdrWeightedBlur(float[] values, float[] weights, int width, int height, int radius)
		{
			double[] integralValues = new double[(long)(width + 1) * (height + 1)];
			double[] integralWeights = new double[integralValues.Length];
			for (int y = 0; y < height; y++)
			{
				double rowValues = 0, rowWeights = 0;
				for (int x = 0; x < width; x++)
				{
					long p = (long)y * width + x;
					rowValues += values[p];
					rowWeights += weights[p];
					long q = (long)(y + 1) * (width + 1) + x + 1;
					integralValues[q] = integralValues[q - width - 1] + rowValues;
					integralWeights[q] = integralWeights[q - width - 1] + rowWeights;
				}
			}
			float[] blurred = new float[values.Length];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					long a = (long)Math.Max(0, y - radius) * (width + 1), b = (long)Math.Min(height, y + radius + 1) * (width + 1);
					int left = Math.Max(0, x - radius), right = Math.Min(width, x + radius + 1);
					double v = integralValues[b + right] - integralValues[a + right] - integralValues[b + left] + integralValues[a + left];
					double w = integralWeights[b + right] - integralWeights[a + right] - integralWeights[b + left] + integralWeights[a + left];
					blurred[(long)y * width + x] = w > 0 ? (float)(v / w) : 0;
				}
			return blurred;
		}

		/// <summary>The red, green and blue planes of an RGBE image (bps 32) or of RGB rows of 8 or 16 bits.</summary>
		private static unsafe void HdrReadPlanes(byte* image, int width, int height, int rowStride, int bps, float[][] planes)
		{
			float[] rgb = new float[3];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					long p = (long)y * width + x;
					if (bps == 32)
						Rgbe.ToFloat(image + (long)y * rowStride + (long)x * 4, rgb);
					else
					{
						byte* row = image + (long)y * rowStride;
						for (int c = 0; c < 3; c++)
							rgb[c] = HdrSample(row, (long)x * 3 + c, bps);
					}
					planes[0][p] = rgb[0]; planes[1][p] = rgb[1]; planes[2][p] = rgb[2];
				}
		}

		private static unsafe void HdrWritePlanes(byte* image, int width, int height, int rowStride, int bps, float[][] planes)
		{
			int maxLevel = bps == 32 ? 0 : (1 << bps) - 1;
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					long p = (long)y * width + x;
					if (bps == 32)
						Rgbe.FromFloat(planes[0][p], planes[1][p], planes[2][p], image + (long)y * rowStride + (long)x * 4);
					else
					{
						byte* row = image + (long)y * rowStride;
						for (int c = 0; c < 3; c++)
							HdrSetSample(row, (long)x * 3 + c, bps, Math.Min(maxLevel, Math.Max(0, (int)(planes[c][p] + 0.5f))));
					}
				}
		}

		#endregion

		#region Pixels

		private static double HdrRatio(float numerator, float denominator)
		{
			return numerator > 0 && denominator > 0 ? numerator / (double)denominator : 0;
		}

		/// <summary>The exposures, 1 where one is missing or not positive.</summary>
		private static float[] HdrExposures(int nbImages, float[] deltaT)
		{
			float[] exposure = new float[nbImages];
			for (int i = 0; i < nbImages; i++)
				exposure[i] = deltaT != null && deltaT.Length > i && deltaT[i] > 0 ? deltaT[i] : 1;
			return exposure;
		}

		private static unsafe int HdrSample(byte* image, long index, int bps)
		{
			return bps == 16 ? ((ushort*)image)[index] : image[index];
		}

		private static unsafe void HdrSetSample(byte* image, long index, int bps, int value)
		{
			if (bps == 16)
				((ushort*)image)[index] = (ushort)Math.Min(65535, Math.Max(0, value));
			else
				image[index] = (byte)Math.Min(255, Math.Max(0, value));
		}

		/// <summary>Reads the pixel's red, green and blue levels (grey repeated when spp is 1); returns the largest.</summary>
		private static unsafe int HdrPixel(byte* images, long index, int spp, int bps, int[] level)
		{
			for (int c = 0; c < 3; c++)
				level[c] = HdrSample(images, index + Math.Min(c, spp - 1), bps);
			return Math.Max(level[0], Math.Max(level[1], level[2]));
		}

		/// <summary>True when the pixel's largest level lies between low and high; value is then its mean linear value.</summary>
		private static unsafe bool HdrWellExposed(byte* images, long index, int spp, int bps, int low, int high, float[] linear, int[] level, out double value)
		{
			int top = HdrPixel(images, index, spp, bps, level);
			value = (linear[level[0]] + linear[level[1]] + linear[level[2]]) / 3.0;
			return top > low && top < high;
		}

		/// <summary>
		/// Linear value of each level. A curve table of one entry a level, filled from entry 1 on (as CalculateCurve
		/// fills it), is used as it is; else its entry 0, when positive, is a gamma: x^gamma. Without either, mode 1 is
		/// linear, mode 0 measured from the images as CalculateCurve does (gamma 2.2 when they do not tell), any other
		/// mode the sRGB curve.
		/// </summary>
		private static float[] HdrLinearTable(int mode, float[] curve, int nbImages, int width, int height, int spp, int bps, float[] deltaT, PBuffer images)
		{
			int levels = 1 << bps;
			float[] table = new float[levels];
			if (curve != null && curve.Length == levels && curve[levels - 1] > 0)
			{
				Array.Copy(curve, 1, table, 1, levels - 1);
				return table;
			}
			double gamma = curve != null && curve.Length > 0 ? curve[0] : 0, offset = 0;
			if (gamma <= 0)
			{
				if (mode == (int)ECurveType.Linear)
					gamma = 1;
				else if (mode == (int)ECurveType.Auto && !HdrEstimateResponse(nbImages, width, height, spp, bps, deltaT, images, out offset, out gamma))
				{
					offset = 0;
					gamma = 2.2;
				}
			}
			return gamma <= 0 ? HdrSrgbTable(levels) : HdrPowerTable(levels, offset, gamma);
		}

		/// <summary>((v / (levels - 1) + offset) / (1 + offset))^gamma for each level v, 0 at level 0.</summary>
		private static float[] HdrPowerTable(int levels, double offset, double gamma)
		{
			float[] table = new float[levels];
			for (int v = 1; v < levels; v++)
				table[v] = (float)Math.Pow(((double)v / (levels - 1) + offset) / (1 + offset), gamma);
			return table;
		}

		private static float[] HdrSrgbTable(int levels)
		{
			float[] table = new float[levels];
			for (int v = 0; v < levels; v++)
			{
				double x = (double)v / (levels - 1);
				table[v] = (float)(x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4));
			}
			return table;
		}

		/// <summary>
		/// Fits ((x + offset) / (1 + offset))^gamma to pairs of well-exposed samples of two exposures: for each offset
		/// (0 to 0.1 by 0.005) the gamma of least squares in log, keeping the offset whose fit errs least.
		/// </summary>
		private static unsafe bool HdrEstimateResponse(int nbImages, int width, int height, int spp, int bps, float[] deltaT, PBuffer images, out double bestOffset, out double bestGamma)
		{
			bestOffset = 0;
			bestGamma = 0;
			if (nbImages < 2 || (bps != 8 && bps != 16))
				return false;
			float[] exposure = HdrExposures(nbImages, deltaT);
			double maxLevel = (1 << bps) - 1;
			long pixels = (long)width * height, imageSamples = pixels * spp;
			long step = Math.Max(1, pixels / 40000);
			List<double> darkers = new List<double>(), brighters = new List<double>(), ratios = new List<double>();
			using (BufferView view = new BufferView(images, "images"))
			{
				view.Check(0, imageSamples * nbImages * (bps >> 3), "images");
				for (long p = 0; p < pixels; p += step)
					for (int i = 0; i < nbImages; i++)
						for (int j = 0; j < nbImages; j++)
						{
							double ratio = exposure[j] / exposure[i];
							if (ratio < 1.25)
								continue;
							for (int c = 0; c < Math.Min(3, spp); c++)
							{
								double darker = HdrSample(view.Pointer, i * imageSamples + p * spp + c, bps) / maxLevel;
								double brighter = HdrSample(view.Pointer, j * imageSamples + p * spp + c, bps) / maxLevel;
								if (darker > 0.02 && brighter < 0.92 && brighter > darker * 1.05)
								{
									darkers.Add(darker);
									brighters.Add(brighter);
									ratios.Add(Math.Log(ratio));
								}
							}
						}
			}
			return HdrFitResponse(darkers, brighters, ratios, out bestOffset, out bestGamma);
		}

		/// <summary>
		/// The offset (0 to 0.1 by 0.005) and gamma of least squares in log for which each pair of levels (0 - 1) lies
		/// its ratio (natural log) of exposures apart: gamma * log((brighter + offset) / (darker + offset)) = ratio. False
		/// when fewer than 20 pairs tell or the gamma is not within 1 - 3.
		/// </summary>
		private static bool HdrFitResponse(List<double> darkers, List<double> brighters, List<double> ratios, out double bestOffset, out double bestGamma)
		{
			bestOffset = 0;
			bestGamma = 0;
			if (ratios.Count < 20)
				return false;
			double bestError = double.MaxValue;
			for (int k = 0; k <= 20; k++)
			{
				double offset = k * 0.005, product = 0, squares = 0;
				double[] spans = new double[ratios.Count];
				for (int n = 0; n < ratios.Count; n++)
				{
					spans[n] = Math.Log((brighters[n] + offset) / (darkers[n] + offset));
					product += spans[n] * ratios[n];
					squares += spans[n] * spans[n];
				}
				double gamma = product / squares, error = 0;
				for (int n = 0; n < ratios.Count; n++)
					error += (gamma * spans[n] - ratios[n]) * (gamma * spans[n] - ratios[n]);
				if (error < bestError)
				{
					bestError = error;
					bestOffset = offset;
					bestGamma = gamma;
				}
			}
			return bestGamma >= 1 && bestGamma <= 3;
		}

		/// <summary>Smallest, largest and mean sample of an RGBE image.</summary>
		private static unsafe void HdrMinMaxMean(byte* rgbe, long pixels, float[] minMaxMean)
		{
			float[] rgb = new float[3];
			double min = double.MaxValue, max = 0, sum = 0;
			for (long p = 0; p < pixels; p++)
			{
				Rgbe.ToFloat(rgbe + p * 4, rgb);
				for (int c = 0; c < 3; c++)
				{
					min = Math.Min(min, rgb[c]);
					max = Math.Max(max, rgb[c]);
					sum += rgb[c];
				}
			}
			minMaxMean[0] = pixels > 0 ? (float)min : 0;
			minMaxMean[1] = (float)max;
			minMaxMean[2] = pixels > 0 ? (float)(sum / (pixels * 3)) : 0;
		}

		#endregion
	}
}
