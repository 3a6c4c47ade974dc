// Stand-in for the native image engine (InteropPM), which cannot be had here: its licence and
// watermark members. The licence checks stand for a licence server that is not here, so they
// refuse every key: each returns 0, a value no caller takes as valid (RegistrationController
// accepts only 1, 3, 4, >= 3 or > 0 from them). They never make a key and let nothing pass.
// pmgj stamps the watermark of unregistered results: a plain ring computed onto the pixels (no
// watermark file is read). RemoveWatermark lifts that ring only for a copy whose licence lets
// watermarks go (RegistrationController.CanRemoveWatermarks, which always refuses here): an
// unregistered copy keeps it. CalcSumCode is a plain checksum of the stored registration key,
// passed to the command-line engine; it grants nothing.
using System;

using GarroLio;

namespace AldeFen
{
	public static partial class InteropPM
	{
		private const int LicenceNotValid = 0;

		public static int clef20(int version, string licenceKey)
		{
			return LicenceNotValid;
		}

		public static int ser_pmp32(string licenceKey)
		{
			return LicenceNotValid;
		}

		public static int pm_check_v4(string licenceKey)
		{
			return LicenceNotValid;
		}

		public static int pm_check_old(string userId, string licenceKey)
		{
			return LicenceNotValid;
		}

		public static int ser_pml(string licenceKey)
		{
			return LicenceNotValid;
		}

		public static int ser_tmp(string userId, string licenceKey, int userIdLength)
		{
			return LicenceNotValid;
		}

		/// <summary>
		/// Adler-32 of the stored registration key's characters (of "" when none is stored).
		/// </summary>
		public static int CalcSumCode()
		{
			string key = RegistryAccess.RegistrationKey ?? string.Empty;
			uint a = 1, b = 0;
			foreach (char c in key)
			{
				a = (a + c) % 65521;
				b = (b + a) % 65521;
			}
			return (int)((b << 16) | a);
		}

		/// <summary>
		/// Stamps the watermark: a ring in the lower right corner, its outer diameter a quarter of
		/// the shorter side (at least 16 pixels), 1/8 of that thick, inset 1/8 of it from the edges.
		/// Every sample of the colour channels under the ring becomes (v + max) / 2, half way to
		/// white, so 2 v' - max gives it back. 8 and 16-bit images (rows of rowStride samples);
		/// returns 1, or -1 for another depth.
		/// </summary>
		public static int pmgj(int width, int height, int rowStride, int spp, int bps, string watermarkFile, PBuffer image)
		{
			if (bps != 8 && bps != 16)
				return -1;
			ChangeRing(width, height, rowStride, spp, bps, image, (v, max) => (v + max) / 2);
			return 1;
		}

		/// <summary>
		/// Lifts the ring pmgj stamps (each colour sample under it back to 2 v - max), where the
		/// licence lets watermarks go; otherwise, and for depths other than 8 and 16 bits, the
		/// image is left as it is.
		/// </summary>
		public static void RemoveWatermark(int width, int height, int rowStride, int spp, int bps, string watermarkFile, PBuffer image)
		{
			if (!RegistrationController.CanRemoveWatermarks || (bps != 8 && bps != 16))
				return;
			ChangeRing(width, height, rowStride, spp, bps, image, (v, max) => Math.Max(0, 2 * v - max));
		}

		/// <summary>Gives each colour sample under the watermark's ring the value change(v, max).</summary>
		private static unsafe void ChangeRing(int width, int height, int rowStride, int spp, int bps, PBuffer image, Func<int, int, int> change)
		{
			int size = Math.Min(Math.Max(16, Math.Min(width, height) / 4), Math.Min(width, height));
			int inset = Math.Min(size / 8, Math.Min(width, height) - size);
			double centreX = width - inset - size / 2.0, centreY = height - inset - size / 2.0;
			double outer = size / 2.0, inner = outer - Math.Max(1, size / 8);
			int bytes = bps / 8, colours = Math.Min(spp, 3), max = (1 << bps) - 1;
			using (BufferView view = new BufferView(image, "image"))
			{
				view.Check(0, ((long)rowStride * (height - 1) + (long)width * spp) * bytes, "image");
				for (int y = height - inset - size; y < height - inset; y++)
				{
					byte* line = view.Pointer + (long)y * rowStride * bytes;
					for (int x = width - inset - size; x < width - inset; x++)
					{
						double dx = x + 0.5 - centreX, dy = y + 0.5 - centreY;
						double d = Math.Sqrt(dx * dx + dy * dy);
						if (d > outer || d < inner)
							continue;
						for (int c = 0; c < colours; c++)
						{
							long i = (long)x * spp + c;
							if (bytes == 1)
								line[i] = (byte)change(line[i], max);
							else
								((ushort*)line)[i] = (ushort)change(((ushort*)line)[i], max);
						}
					}
				}
			}
		}
	}
}
