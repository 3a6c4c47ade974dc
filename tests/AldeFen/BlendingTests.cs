/*
 * Checks the image blender on synthetic bracketed exposures built in memory: grey scenes with a
 * dark and a bright half, each striped so that kept detail can be measured. Blend starts a Blender
 * asynchronously, waits on an event for its completion callback, and turns the 16-bit result into
 * samples on the 8-bit scale. The tests compare these samples for stripe contrast, the effect of a
 * changed setting and the watermark. Other tests cover the output name, the errors for too few
 * inputs, and a RawExposureGenerator whose four exposures, stacked in a file, feed a FusionAuto
 * blender.
 */
using System;
using System.IO;
using System.Threading;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using GarroLio;
using GarroLio.Exceptions;
using Xunit;

namespace Quarevel.Tests.AldeFen
{
	/// <summary>
	/// xUnit runs the classes of one collection one after another, so this class never runs
	/// alongside others that reset the same static memory manager and registry state.
	/// </summary>
	[Collection("Registry and memory")]
	public class BlendingTests
	{
		private const int Width = 64, Height = 48;
		private static readonly string Folder = Path.Combine(Path.GetTempPath(), "blending_tests");

		/// <summary>
		/// xUnit builds a new instance for each test, so this setup runs before every test.
		/// </summary>
		public BlendingTests()
		{
			MemoryManager.Initialize(RegistryAccess.UseMemoryManager, true);
			// An assembly already set by another test class is kept; only a missing one is filled
			// in.
			if (RegistryAccess.MainAssembly == null)
				RegistryAccess.MainAssembly = typeof(Blender).Assembly;
		}

		/// <summary>
		/// One exposure (EV ev) of a grey scene whose left half is about 9 stops darker than its
		/// right half, both with vertical stripes 2 pixels wide half as bright again as the rest.
		/// </summary>
		private static PhotoImage MakeExposure(double ev, int bps, int width = Width)
		{
			PhotoImage image = new PhotoImage(width, Height, 3, bps);
			image.FileName = Path.Combine(Folder, "exposure" + ev + ".jpg");
			// RowStride counts samples, so offsets are multiplied by bytes per sample; max is 255
			// for 8 bits and 65535 for 16.
			int stride = image.RowStride, bytes = bps / 8, max = (1 << bps) - 1;
			image.ImageBuffer = MemoryManager.AllocOptimal((long)stride * Height * bytes, false);
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					// The dark/bright split is always at column 32, even when a narrower width is
					// passed. Stripe columns get double the radiance.
					double radiance = (x < Width / 2 ? 0.004 : 2.0) * (IsStripe(x) ? 2 : 1);
					// Exposure scales radiance by 2^ev, clips at 1 and applies a 1/2.2 gamma. At
					// ev -3, 8 bits, a bright non-stripe pixel is 2 * 0.125 = 0.25, giving
					// 0.25^(1/2.2) * 255 + 0.5 = 136, and a bright stripe 0.5 gives 186. At ev 0
					// both clip to 255, so the bright detail survives only in the darker exposure.
					int v = (int)(Math.Pow(Math.Min(1, radiance * Math.Pow(2, ev)), 1 / 2.2) * max + 0.5);
					for (int c = 0; c < 3; c++)
					{
						long o = ((long)y * stride + x * 3 + c) * bytes;
						image.ImageBuffer.SetByte(o, (byte)v);
						// 16-bit samples are stored little-endian: the low byte at o, the high
						// byte at o + 1.
						if (bytes == 2)
							image.ImageBuffer.SetByte(o + 1, (byte)(v >> 8));
					}
				}
			}
			return image;
		}

		private static bool IsStripe(int x)
		{
			// Columns 0 and 1 are stripes, 2 and 3 are not, and so on in groups of four.
			return x % 4 < 2;
		}

		private static PhotoImage[] MakeExposures()
		{
			// Three 8-bit exposures, three stops apart.
			return new PhotoImage[] { MakeExposure(-3, 8), MakeExposure(0, 8), MakeExposure(3, 8) };
		}

		/// <summary>Runs a Blender to its end; the result's samples on the 8-bit scale, or the exception.</summary>
		private static double[] Blend(PhotoImage[] inputs, BlendingSettings settings, bool applyWatermark, out PhotoImage output, out Exception error)
		{
			using (Blender blender = new Blender(settings.BlendingType))
			{
				// Settings are applied before the inputs and the watermark flag are set, and all
				// three are set before the process starts.
				blender.ApplySettings(settings);
				blender.InputPhotos = inputs;
				blender.ApplyWatermark = applyWatermark;
				// Starts as EXCEPTION, so only a callback reporting COMPLETED counts as success.
				EProcessDoneState state = EProcessDoneState.EXCEPTION;
				using (ManualResetEvent done = new ManualResetEvent(false))
				{
					// The callback records the final state and then signals. The 30-second bounded
					// wait makes a blender that never finishes fail the test instead of hanging
					// it.
					blender.StartProcess(delegate(IProcess process, EProcessDoneState s) { state = s; done.Set(); });
					Assert.True(done.WaitOne(30000));
				}
				// Read before the state check, so that callers get the error and output even when
				// blending failed.
				error = blender.LastException;
				output = blender.OutputPhoto;
				if (state != EProcessDoneState.COMPLETED)
					return null;
				Assert.Equal(16, output.BitsPerSample);
				Assert.Equal(Width, output.Width);
				// One double per sample slot, row padding included, in the same RowStride layout
				// as the output buffer.
				double[] samples = new double[output.RowStride * output.Height];
				for (int i = 0; i < samples.Length; i++)
					samples[i] = (output.ImageBuffer.GetByte(2 * i) | (output.ImageBuffer.GetByte(2 * i + 1) << 8)) / 257.0;
				return samples;
			}
		}

		private static double[] Blend(PhotoImage[] inputs, BlendingSettings settings)
		{
			PhotoImage output;
			Exception error;
			double[] samples = Blend(inputs, settings, true, out output, out error);
			// A failed blend fails here, with the blender's exception text as the message.
			Assert.True(samples != null, Convert.ToString(error));
			output.Dispose();
			return samples;
		}

		/// <summary>Mean of the stripes less the mean between them, in rows clear of the watermark.</summary>
		private static double Detail(double[] samples, int fromX, int toX)
		{
			// This must equal the output's RowStride, because the samples were copied in that
			// layout.
			int stride = QuarevelLib.CalcRowStride(Width, 3);
			double stripes = 0, others = 0;
			int nStripes = 0, nOthers = 0;
			// Only rows 4 to 29 are measured.
			for (int y = 4; y < 30; y++)
			{
				for (int x = fromX; x < toX; x++)
				{
					// Offset + 1 takes the green sample of the pixel.
					double v = samples[y * stride + x * 3 + 1];
					if (IsStripe(x)) { stripes += v; nStripes++; }
					else { others += v; nOthers++; }
				}
			}
			// For columns 2 to 29, each row holds 14 stripe and 14 non-stripe columns, so both
			// counts are 26 * 14 = 364 and neither division is by zero.
			return stripes / nStripes - others / nOthers;
		}

		private static int Changed(double[] first, double[] second)
		{
			int changed = 0;
			// second must be at least as long as first.
			for (int i = 0; i < first.Length; i++)
				if (Math.Abs(first[i] - second[i]) > 1)
					changed++;
			return changed;
		}

		[Theory]
		[InlineData(EBlendingType.Fusion, "AdjustAccentuation", 6f)]
		[InlineData(EBlendingType.FusionAuto, null, 0f)]
		[InlineData(EBlendingType.Intensive, "BlendingIntensiveStrength", 6f)]
		[InlineData(EBlendingType.Realistic, "RealisticShadows", 8f)]
		[InlineData(EBlendingType.EBT_COLORBLENDING_AVERAGING, null, 0f)]
		[InlineData(EBlendingType.TwoImages, "TwoImagesIndexImage2", 2)]
		public void EachTypeKeepsDetailInDarkAndBrightAreasAndFollowsItsSettings(EBlendingType type, string setting, object value)
		{
			BlendingSettings settings = new BlendingSettings(type, XmpSettings.ESettingsType.Default);
			double[] first = Blend(MakeExposures(), settings);
			// Columns 2 to 29 lie in the dark half and 34 to 61 in the bright half. Both ranges
			// keep clear of the split at 32 and of the image edges. Each half must keep more than
			// 4 levels of stripe contrast.
			Assert.True(Detail(first, 2, 30) > 4, "dark " + Detail(first, 2, 30));
			Assert.True(Detail(first, 34, 62) > 4, "bright " + Detail(first, 34, 62));

			if (setting == null)
				return;
			// The setting is set by name through the indexer. The boxed value keeps its own type,
			// a float for most rows and an int for TwoImages.
			settings[setting] = value;
			double[] second = Blend(MakeExposures(), settings);
			// The changed setting must alter more than a tenth of all samples.
			Assert.True(Changed(first, second) > first.Length / 10, "changed " + Changed(first, second));
		}

		[Fact]
		public void EveryBuiltinBlendingPresetShipsAndDiffersFromTheDefault()
		{
			BlendingSettings adjustDefault = new BlendingSettings(EBlendingType.Fusion, XmpSettings.ESettingsType.Default);
			foreach (BlendingSettings.EFusionAdjustBuiltinPreset preset in Enum.GetValues(typeof(BlendingSettings.EFusionAdjustBuiltinPreset)))
			{
				BlendingSettings settings = new BlendingSettings(EBlendingType.Fusion, preset);
				Assert.Equal(EBlendingType.Fusion, settings.BlendingType);
				// Each preset must compare unequal to the default settings of the same type.
				Assert.NotEqual(adjustDefault, settings);
			}
			BlendingSettings interior = new BlendingSettings(EBlendingType.Realistic, BlendingSettings.EFusionRealisticBuiltinPreset.Interior2);
			Assert.Equal(EBlendingType.Realistic, interior.BlendingType);
			Assert.NotEqual(new BlendingSettings(EBlendingType.Realistic, XmpSettings.ESettingsType.Default), interior);
		}

		[Fact]
		public void UnregisteredFinalResultsOfLicensedTypesCarryTheWatermark()
		{
			foreach (EBlendingType type in new EBlendingType[] { EBlendingType.FusionAuto, EBlendingType.EBT_COLORBLENDING_AVERAGING })
			{
				BlendingSettings settings = new BlendingSettings(type, XmpSettings.ESettingsType.Default);
				PhotoImage output;
				Exception error;
				double[] marked = Blend(MakeExposures(), settings, true, out output, out error);
				output.Dispose();
				double[] plain = Blend(MakeExposures(), settings, false, out output, out error);
				output.Dispose();
				// Averaging gives identical output with the watermark on or off, while FusionAuto
				// must differ in more than 20 samples.
				if (type == EBlendingType.EBT_COLORBLENDING_AVERAGING)
					Assert.Equal(0, Changed(marked, plain));
				else
					Assert.True(Changed(marked, plain) > 20, "marked " + Changed(marked, plain));
			}
		}

		[Fact]
		public void ResultIsNamedInTheFolderOfItsExposures()
		{
			PhotoImage output;
			Exception error;
			// The samples are ignored. Only the output photo's file name is checked.
			Blend(MakeExposures(), new BlendingSettings(EBlendingType.FusionAuto, XmpSettings.ESettingsType.Default), false, out output, out error);
			using (output)
			{
				Assert.Equal(Folder, Path.GetDirectoryName(output.FileName));
				Assert.StartsWith("exposure", Path.GetFileName(output.FileName));
			}
		}

		[Theory]
		[InlineData(EBlendingType.TwoImages, 1)]
		[InlineData(EBlendingType.Fusion, 0)]
		public void FewerImagesThanTheTypeNeedsGiveTheCodesMessage(EBlendingType type, int count)
		{
			// With count 0 the input array is empty.
			PhotoImage[] inputs = new PhotoImage[count];
			for (int i = 0; i < count; i++)
				inputs[i] = MakeExposure(0, 8);
			PhotoImage output;
			Exception error;
			// Failure returns null samples and no output photo, while the error is still filled
			// in.
			Assert.Null(Blend(inputs, new BlendingSettings(type, XmpSettings.ESettingsType.Default), true, out output, out error));
			Assert.Null(output);
			if (count == 0)
				Assert.Equal(LocalText.TextMsgErrProcessNoImages, error.Message);
			else
			{
				Assert.IsType<ProcessException>(error);
				Assert.Equal(string.Format(LocalText.TextExceptionErrorNotification, (int)EReturnCode.BadImage), error.Message);
			}
		}

		[Fact]
		public void FourExposuresMadeFromOneImageGetBrighterInOrderAndFuse()
		{
			using (PhotoImage source = MakeExposure(-3, 16))
			using (RawExposureGenerator generator = new RawExposureGenerator(source))
			{
				EProcessDoneState state = EProcessDoneState.EXCEPTION;
				using (ManualResetEvent done = new ManualResetEvent(false))
				{
					generator.StartProcess(delegate(IProcess process, EProcessDoneState s) { state = s; done.Set(); });
					Assert.True(done.WaitOne(30000));
				}
				Assert.True(state == EProcessDoneState.COMPLETED, Convert.ToString(generator.LastException));
				// The generator turns the one 16-bit source into four exposures.
				Assert.Equal(4, generator.InputPhotos.Length);

				PBuffer stack = InteropWrapper.ReadTemporaryBytes(generator.StoredImageBufferFileName);
				// Each exposure occupies Width * 3 * Height bytes of the stacked buffer, one after
				// another: 64 * 3 * 48 = 9216 bytes.
				long slot = (long)Width * 3 * Height;
				double previous = -1;
				for (int i = 0; i < 4; i++)
				{
					double sum = 0;
					for (long k = 0; k < slot; k++)
						sum += stack.GetByte(i * slot + k);
					// Each exposure's mean byte must exceed the previous mean by more than 1;
					// previous starts at -1, so the first must only be positive.
					Assert.True(sum / slot > previous + 1, string.Format("exposure {0}: {1} after {2}", i, sum / slot, previous));
					previous = sum / slot;
				}
				stack.Dispose();

				using (Blender blender = new Blender(EBlendingType.FusionAuto))
				{
					// The photos stay owned by the generator, which disposes them at the end of
					// its using block.
					blender.DisposeInput = false;
					blender.InputPhotos = generator.InputPhotos;
					blender.UsesFakeExposures = true;
					// The blender does not load the images. It reads the generator's stacked
					// buffer from StoredImageBufferFileName instead.
					blender.LoadImagesRequired = false;
					blender.CheckIntegrity();
					blender.StoredImageBufferFileName = generator.StoredImageBufferFileName;
					blender.ReadBigBufferFromDisk();
					using (ManualResetEvent done = new ManualResetEvent(false))
					{
						blender.StartProcess(delegate(IProcess process, EProcessDoneState s) { state = s; done.Set(); });
						Assert.True(done.WaitOne(30000));
					}
					Assert.True(state == EProcessDoneState.COMPLETED, Convert.ToString(blender.LastException));
					using (PhotoImage output = blender.OutputPhoto)
					{
						Assert.Equal(new System.Drawing.Size(Width, Height), output.Size);
						Assert.Equal(16, output.BitsPerSample);
					}
				}
			}
		}

		[Fact]
		public void SelectiveFusionOfOneImageWhoseWidthIsNoMultipleOfFourKeepsItsWidth()
		{
			// 62 columns make 186 samples a row, not a multiple of four, so rows carry padding.
			using (PhotoImage source = MakeExposure(-3, 16, Width - 2))
			using (RawExposureGenerator generator = new RawExposureGenerator(source))
			using (Blender blender = new Blender(EBlendingType.FusionAuto))
			{
				// ExecuteProcess runs synchronously and returns whether it succeeded, so no event
				// is needed here.
				Assert.True(generator.ExecuteProcess(), Convert.ToString(generator.LastException));
				blender.DisposeInput = false;
				blender.InputPhotos = generator.InputPhotos;
				blender.UsesFakeExposures = true;
				blender.LoadImagesRequired = false;
				// Selective processing with the watermark off is the case whose output width must
				// stay 62.
				blender.IsSelectiveProcessing = true;
				blender.ApplyWatermark = false;
				blender.CheckIntegrity();
				blender.StoredImageBufferFileName = generator.StoredImageBufferFileName;
				blender.ReadBigBufferFromDisk();
				Assert.True(blender.ExecuteProcess(), Convert.ToString(blender.LastException));
				using (PhotoImage output = blender.OutputPhoto)
					Assert.Equal(new System.Drawing.Size(Width - 2, Height), output.Size);
			}
		}
	}
}
