using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using GarroLio;
using GarroLio.Exceptions;
using QuarevelPro;
using Xunit;

namespace Quarevel.Tests.AldeFen
{
	[Collection("Registry and memory")]
	public class HdrGeneratorTests : FileTests
	{
		private const int Width = 64, Height = 48;

		/// <summary>
		/// Radiance of the scene: 0.01 on the left rising to 3 on the right (300 times brighter), with soft spots
		/// (brighter by up to half) here and there.
		/// </summary>
		private static double Scene(double x, double y)
		{
			double spots = 0;
			for (int k = 0; k < 6; k++)
			{
				double sx = (k * 23) % Width, sy = (k * 17) % Height, r = 3 + k % 3;
				spots += Math.Exp(-((x - sx) * (x - sx) + (y - sy) * (y - sy)) / (2 * r * r));
			}
			return 0.01 * Math.Pow(300, x / (Width - 1)) * (1 + 0.5 * Math.Min(1, spots));
		}

		private static byte Srgb(double linear)
		{
			linear = Math.Min(1, Math.Max(0, linear));
			double v = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
			return (byte)Math.Round(v * 255);
		}

		/// <summary>
		/// Writes a JPEG of the scene seen with that exposure (the scene shifted by dx, dy), of the given size, with EXIF
		/// exposure time 1/timeDenominator s, f-number and ISO, its levels on the sRGB
		/// curve or, when given, on a plain gamma.
		/// </summary>
		private string Exposure(string name, double exposure, int timeDenominator, int fNumber, int iso, int dx = 0, int dy = 0, int width = Width, int height = Height, double gamma = 0)
		{
			string path = Path.Combine(folder, name + ".jpg");
			byte[] jpeg;
			using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
			{
				for (int y = 0; y < height; y++)
					for (int x = 0; x < width; x++)
					{
						double linear = Scene(x + dx, y + dy) * exposure;
						byte v = gamma > 0 ? (byte)Math.Round(Math.Pow(Math.Min(1, linear), 1 / gamma) * 255) : Srgb(linear);
						bitmap.SetPixel(x, y, Color.FromArgb(v, v, v));
					}
				ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
				EncoderParameters quality = new EncoderParameters(1);
				quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 98L);
				using (MemoryStream stream = new MemoryStream())
				{
					bitmap.Save(stream, codec, quality);
					jpeg = stream.ToArray();
				}
			}
			using (FileStream file = File.Create(path))
			{
				file.Write(jpeg, 0, 2);
				byte[] exif = Exif(timeDenominator, fNumber, iso);
				file.Write(new byte[] { 0xFF, 0xE1, (byte)((exif.Length + 2) >> 8), (byte)(exif.Length + 2) }, 0, 4);
				file.Write(exif, 0, exif.Length);
				file.Write(jpeg, 2, jpeg.Length - 2);
			}
			return path;
		}

		/// <summary>An EXIF block (little-endian TIFF) with ExposureTime, FNumber and ISOSpeedRatings.</summary>
		private static byte[] Exif(int timeDenominator, int fNumber, int iso)
		{
			MemoryStream s = new MemoryStream();
			BinaryWriter w = new BinaryWriter(s);
			w.Write(new byte[] { (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0, (byte)'I', (byte)'I', 42, 0 });
			w.Write(8);
			w.Write((short)1); w.Write((ushort)0x8769); w.Write((short)4); w.Write(1); w.Write(26); w.Write(0);
			w.Write((short)3);
			w.Write((ushort)0x829A); w.Write((short)5); w.Write(1); w.Write(68);
			w.Write((ushort)0x829D); w.Write((short)5); w.Write(1); w.Write(76);
			w.Write((ushort)0x8827); w.Write((short)3); w.Write(1); w.Write(iso);
			w.Write(0);
			w.Write(1); w.Write(timeDenominator);
			w.Write(fNumber); w.Write(1);
			return s.ToArray();
		}

		private static PhotoImage[] Open(params string[] files)
		{
			return Array.ConvertAll(files, f => new PhotoImage(f));
		}

		/// <summary>The green radiance of pixel (x, y) of an RGBE image.</summary>
		private static double Radiance(PhotoImage hdr, int x, int y)
		{
			long p = ((long)y * hdr.Width + x) * 4;
			int e = hdr.ImageBuffer.GetByte(p + 3);
			return e == 0 ? 0 : (hdr.ImageBuffer.GetByte(p + 1) + 0.5) * Math.Pow(2, e - 136);
		}

		[Fact]
		public void ThreeJpegExposuresMergeToAnHdrThatKeepsTheDarkAndBrightDetail()
		{
			PhotoImage[] photos = Open(
				Exposure("shot_1", 0.25, 400, 8, 100),
				Exposure("shot_2", 1, 100, 8, 100),
				Exposure("shot_3", 4, 25, 8, 100));
			PhotoImage hdr;
			using (HdrGenerator generator = MainForm.MakeHdrGenerator(photos, MainForm.ReadHdrSettings()))
			{
				Assert.True(generator.ExecuteProcess());
				hdr = generator.OutputPhoto;
			}
			// Named after the exposures, in their folder.
			Assert.Equal(folder, Path.GetDirectoryName(hdr.FileName));
			Assert.StartsWith("shot_", Path.GetFileName(hdr.FileName));
			string saved = Path.Combine(folder, "merged.hdr");
			MainForm.SaveAs(hdr, saved, Array.FindIndex(QuarevelConstants.GetSaveFilter(32), f => f != null && f.Extension == QuarevelConstants.HdrDefaultExtension));
			hdr.Dispose();
			foreach (PhotoImage p in photos) p.Dispose();

			using (PhotoImage reopened = new PhotoImage(saved))
			{
				Assert.Equal(32, reopened.BitsPerSample);
				Assert.Equal(Width, reopened.Width);
				// Dark and bright ends, 300 times apart in the scene, each seen well by one exposure only: the merge
				// keeps them in the scene's order and ratio, the bright end unclipped.
				int y = 40;
				double previous = 0;
				for (int x = 0; x < Width; x += 9)
				{
					double value = Radiance(reopened, x, y);
					Assert.True(value > previous, string.Format("radiance at x={0} is {1}, not above {2}", x, value, previous));
					previous = value;
				}
				double ratio = Radiance(reopened, Width - 1, y) / Radiance(reopened, 0, y);
				double sceneRatio = Scene(Width - 1, y) / Scene(0, y);
				Assert.InRange(ratio, sceneRatio * 0.6, sceneRatio / 0.6);
			}
		}

		[Fact]
		public void ExposuresComeFromExifTimeApertureAndIso()
		{
			PhotoImage[] photos = Array.ConvertAll(new[] {
				Exposure("a", 1, 100, 8, 100),
				Exposure("b", 1, 400, 8, 100),
				Exposure("c", 1, 100, 4, 100),
				Exposure("d", 1, 100, 8, 800) }, f => new PhotoImage(f, false));
			using (HdrGenerator generator = MainForm.MakeHdrGenerator(photos, MainForm.ReadHdrSettings()))
			{
				float[] exposures = generator.GetDelta();
				// Relative to a: a quarter of the time; two stops wider; 8 times the ISO.
				Assert.Equal(1, exposures[1] / exposures[0] * 4, 3);
				Assert.Equal(4, exposures[2] / exposures[0], 3);
				Assert.Equal(8, exposures[3] / exposures[0], 3);
			}
		}

		[Fact]
		public void AShiftedExposureIsAlignedBackAndTheBordersCropped()
		{
			// Exposures with a plain gamma of 2.2, not the sRGB curve.
			PhotoImage[] photos = Open(
				Exposure("s1", 0.25, 400, 8, 100, gamma: 2.2),
				Exposure("s2", 1, 100, 8, 100, gamma: 2.2),
				Exposure("s3", 4, 25, 8, 100, 3, -2, gamma: 2.2));
			HdrSettings settings = MainForm.ReadHdrSettings();
			settings.AlignImages = true;
			settings.AlignmentType = EAlignmentType.Translation;
			settings.AlignmentCrop = true;
			using (HdrGenerator generator = MainForm.MakeHdrGenerator(photos, settings))
			{
				Assert.True(generator.ExecuteProcess());
				PhotoImage hdr = generator.OutputPhoto;
				// The third image saw the scene 3 pixels to the right and 2 up; what all three cover is 61 x 46,
				// starting 2 rows down, where the merge follows the scene (up to a scale).
				Assert.Equal(new Size(Width - 3, Height - 2), hdr.Size);
				List<double> ratios = new List<double>();
				for (int y = 4; y < hdr.Height; y += 10)
					for (int x = 2; x < hdr.Width; x += 10)
						ratios.Add(Radiance(hdr, x, y) / Scene(x, y + 2));
				ratios.Sort();
				Assert.InRange(ratios[0] / ratios[ratios.Count / 2], 0.7, 1);
				Assert.InRange(ratios[ratios.Count - 1] / ratios[ratios.Count / 2], 1, 1.4);
				hdr.Dispose();
			}
			foreach (PhotoImage p in photos) p.Dispose();
		}

		[Fact]
		public void OnExposuresWhereNothingMovedGhostRemovalLeavesTheMergeAsItIs()
		{
			// Exposures of 1/400, 1/100 and 1/25 s with a plain gamma of 2.2.
			PhotoImage[] photos = Array.ConvertAll(new[] { 0.25, 1, 4 }, e => new PhotoImage(Exposure("n" + e, e, (int)(100 / e), 8, 100, gamma: 2.2)));
			double[] plain = new double[Width * Height];
			foreach (EGhostingType ghosts in new[] { EGhostingType.None, EGhostingType.DetectAndRemove })
			{
				HdrSettings settings = MainForm.ReadHdrSettings();
				settings.AlignImages = false;
				settings.GhostingType = ghosts;
				using (HdrGenerator generator = MainForm.MakeHdrGenerator(photos, settings))
				{
					Assert.True(generator.ExecuteProcess());
					for (int p = 0; p < plain.Length; p++)
						if (ghosts == EGhostingType.None)
							plain[p] = Radiance(generator.OutputPhoto, p % Width, p / Width);
						else
							Assert.InRange(Radiance(generator.OutputPhoto, p % Width, p / Width) / plain[p], 0.9, 1.1);
					generator.OutputPhoto.Dispose();
				}
			}
			foreach (PhotoImage p in photos) p.Dispose();
		}

		[Fact]
		public void FewerThanTwoImagesOrImagesOfDifferentSizesAreRefused()
		{
			PhotoImage one = new PhotoImage(Exposure("one", 1, 100, 8, 100), false);
			QuarevelException e = Assert.Throws<QuarevelException>(() => MainForm.MakeHdrGenerator(new[] { one }, MainForm.ReadHdrSettings()));
			Assert.Equal(LocalText.TextMsgErrProcessNoImages, e.Message);

			PhotoImage[] photos = { one, new PhotoImage(Exposure("big", 4, 25, 8, 100, 0, 0, 80, 60), false) };
			e = Assert.Throws<QuarevelException>(() => MainForm.MakeHdrGenerator(photos, MainForm.ReadHdrSettings()));
			Assert.Equal(LocalText.TextMsgErrDim, e.Message);
		}

		[Theory]
		[InlineData(EGhostingType.None)]
		[InlineData(EGhostingType.DetectAndRemove)]
		public void AMergeThatFailsReportsItsError(EGhostingType ghosting)
		{
			// Images that are HDR already: the engine merges only 8 and 16-bit exposures, with or
			// without ghost removal.
			PhotoImage[] photos = new PhotoImage[2];
			for (int i = 0; i < 2; i++)
			{
				photos[i] = new PhotoImage(Width, Height, 3, 32, EImageFormatType.Hdr, EPhotoImageType.Hdr);
				photos[i].ImageBuffer = MemoryManager.AllocOptimal(photos[i].GetImageBufferSize(), false);
			}
			using (HdrGenerator generator = new HdrGenerator())
			{
				generator.InputPhotos = photos;
				generator.UseGlobalBuffer = false;
				generator.AlignImages = false;
				generator.GhostingType = ghosting;
				generator.SetDelta(new float[] { 1, 4 });
				QuarevelException e = Assert.Throws<QuarevelException>(() => generator.ExecuteProcess());
				Assert.StartsWith("Error while merging to HDR", e.Message);
				Assert.Null(generator.OutputPhoto);
			}
		}
	}
}
