/*
 * Runs the tone mapper end to end on a small synthetic RGBE HDR image. It checks the output range
 * and the response to the sliders, and that the unregistered final result carries a mark the
 * preview lacks. It also covers reuse of a saved preview and round trips of panel and built-in
 * presets. The constructor sets up the memory manager and the main assembly before each test.
 * ToneMap drives the mapper through its asynchronous StartProcess path and returns the samples as
 * ints, so 8-bit preview and 16-bit final results can be compared.
 */
using System;
using System.IO;
using System.Threading;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using GarroLio;
using Quarevel.Controls.ToneMapping;
using Xunit;

namespace Quarevel.Tests.AldeFen
{
	/// <summary>
	/// xUnit does not run tests of the same collection in parallel, so these tests never overlap
	/// with others that touch the registry or the memory manager.
	/// </summary>
	[Collection("Registry and memory")]
	public class ToneMappingTests
	{
		private const int Width = 64, Height = 48;

		public ToneMappingTests()
		{
			// xUnit creates a new instance for every test, so this runs before each test.
			MemoryManager.Initialize(RegistryAccess.UseMemoryManager, true);
			// Built-in presets and the watermark path are found beside the program's assemblies.
			if (RegistryAccess.MainAssembly == null)
				RegistryAccess.MainAssembly = typeof(ToneMapper).Assembly;
		}

		/// <summary>
		/// An RGBE image spanning about 14 stops: bright sky at the top left, dark at the bottom
		/// right, with a coloured patch and fine stripes for detail.
		/// </summary>
		private static PhotoImage MakeHdr()
		{
			// Three channels stored as 32 bits per pixel: one byte each of red, green and blue
			// mantissa, then a shared exponent byte.
			PhotoImage hdr = new PhotoImage(Width, Height, 3, 32);
			hdr.ImageBuffer = MemoryManager.AllocOptimal((long)Width * Height * 4, false);
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					// Runs from 7 stops at the top left to about -6.75 at the bottom right (7 -
					// 14*110/112). Every other pair of columns is lifted by 0.3 stops to give fine
					// detail.
					double stops = 7 - 14.0 * (x + y) / (Width + Height) + ((x / 2) % 2) * 0.3;
					double v = Math.Pow(2, stops);
					double r = v, g = v, b = v;
					if (x > 20 && x < 30 && y > 10 && y < 20)
					{
						r *= 1.8;
						b *= 0.4;
					}
					double max = Math.Max(r, Math.Max(g, b));
					// The exponent is chosen so the largest channel gets a mantissa in 128..255.
					// For example, v = 3 gives log2 of about 1.58, e = 2, scale 64, mantissa 192
					// and an exponent byte of 130.
					int e = (int)Math.Floor(Math.Log(max, 2)) + 1;
					double scale = 256 / Math.Pow(2, e);
					// Four bytes per pixel with no row padding.
					long o = ((long)y * Width + x) * 4;
					hdr.ImageBuffer.SetByte(o, (byte)(r * scale));
					hdr.ImageBuffer.SetByte(o + 1, (byte)(g * scale));
					hdr.ImageBuffer.SetByte(o + 2, (byte)(b * scale));
					hdr.ImageBuffer.SetByte(o + 3, (byte)(e + 128));
				}
			}
			return hdr;
		}

		/// <summary>Runs the tone mapper as the program does (StartProcess and its callback) and returns the result's samples.</summary>
		private static int[] ToneMap(PhotoImage input, ToneMappingSettings settings, bool preview)
		{
			using (ToneMapper mapper = new ToneMapper(settings.Method, input.DocumentType))
			{
				mapper.ApplySettings(settings);
				mapper.InputPhoto = input;
				// The caller keeps ownership of the input, so the same HDR can be mapped several
				// times.
				mapper.DisposeInput = false;
				mapper.IsPreview = preview;
				// This value is replaced only by the completion callback.
				EProcessDoneState state = EProcessDoneState.EXCEPTION;
				using (ManualResetEvent done = new ManualResetEvent(false))
				{
					mapper.StartProcess(delegate(IProcess process, EProcessDoneState s) { state = s; done.Set(); });
					// Fails if the callback has not arrived within 30 seconds.
					Assert.True(done.WaitOne(30000));
				}
				Assert.True(state == EProcessDoneState.COMPLETED, Convert.ToString(mapper.LastException));
				PhotoImage output = mapper.OutputPhoto;
				Assert.Equal(Width, output.Width);
				// The preview comes out at 8 bits per sample and the final result at 16.
				Assert.Equal(preview ? 8 : 16, output.BitsPerSample);
				int[] samples = new int[output.RowStride * Height];
				for (int i = 0; i < samples.Length; i++)
					samples[i] = preview ? output.ImageBuffer.GetByte(i) : output.ImageBuffer.GetByte(2 * i) | (output.ImageBuffer.GetByte(2 * i + 1) << 8);
				// The caller only gets the copied ints, so the output image is released here.
				output.Dispose();
				return samples;
			}
		}

		[Theory]
		[InlineData(EToneMappingMethod.DetailsEnhancer)]
		[InlineData(EToneMappingMethod.ToneCompressor)]
		[InlineData(EToneMappingMethod.ContrastOptimizer)]
		public void EachMethodMapsAnHdrIntoRangeAndFollowsItsSliders(EToneMappingMethod method)
		{
			using (PhotoImage hdr = MakeHdr())
			{
				ToneMappingSettings settings = new ToneMappingSettings(method, XmpSettings.ESettingsType.Default, EHdrDocumentType.Hdr);
				int[] first = ToneMap(hdr, settings, true);

				int min = 255, max = 0, clipped = 0;
				foreach (int v in first)
				{
					min = Math.Min(min, v);
					max = Math.Max(max, v);
					if (v == 0 || v == 255)
						clipped++;
				}
				// The 8-bit preview must reach below 40 and above 215, so the HDR range has been
				// spread over most of 0..255.
				Assert.True(min < 40 && max > 215, string.Format("range {0}..{1}", min, max));
				// Fewer than a quarter of the samples may sit at 0 or 255.
				Assert.True(clipped < first.Length / 4, "clipped " + clipped);

				// ToneCompressor is exercised through Brightness; the other methods through
				// Strength.
				if (method == EToneMappingMethod.ToneCompressor)
					settings.Brightness = 5;
				else
					settings.Strength = 90;
				int[] second = ToneMap(hdr, settings, true);
				int changed = 0;
				for (int i = 0; i < first.Length; i++)
					if (Math.Abs(first[i] - second[i]) > 2)
						changed++;
				// More than a tenth of the samples must move by more than 2 levels.
				Assert.True(changed > first.Length / 10, "changed " + changed);
			}
		}

		[Fact]
		public void UnregisteredFinalResultCarriesTheWatermarkAndPreviewDoesNot()
		{
			using (PhotoImage hdr = MakeHdr())
			{
				ToneMappingSettings settings = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, XmpSettings.ESettingsType.Default, EHdrDocumentType.Hdr);
				int[] preview = ToneMap(hdr, settings, true);
				int[] final = ToneMap(hdr, settings, false);

				// Same mapping at 8 and 16 bits, except where the final result is marked: a ring
				// in the lower right corner, here 16 pixels wide and 2 from the edges.
				int stride = QuarevelLib.CalcRowStride(Width, 3), mark = 18, marked = 0;
				for (int y = 0; y < Height; y++)
				{
					for (int x = 0; x < Width * 3; x++)
					{
						int i = y * stride + x;
						// Dividing by 257 maps 0..65535 onto 0..255; for example, 51400 / 257 =
						// 200.
						if (Math.Abs(final[i] / 257.0 - preview[i]) <= 1.5)
							continue;
						// x counts bytes, so x / 3 is the pixel column. Any difference must fall
						// inside the 18 by 18 square at the bottom right.
						Assert.True(x / 3 >= Width - mark && y >= Height - mark, string.Format("differs at {0},{1}", x / 3, y));
						marked++;
					}
				}
				// More than 54 differing samples are needed to show that the mark is really there.
				Assert.True(marked > mark * 3, "marked " + marked);
			}
		}

		[Fact]
		public void ReplacementOnlyResultOfAPreviewOutlivesTheMapper()
		{
			using (PhotoImage hdr = MakeHdr())
			{
				ToneMappingSettings settings = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, XmpSettings.ESettingsType.Default, EHdrDocumentType.Hdr);
				PhotoImage replaced;
				byte first;
				using (ToneMapper mapper = new ToneMapper(settings.Method, hdr.DocumentType))
				{
					mapper.ApplySettings(settings);
					mapper.InputPhoto = hdr;
					mapper.DisposeInput = false;
					// With this set, the output stays alive after the mapper is disposed, so each
					// output is released by hand below.
					mapper.DisposeOutput = false;
					mapper.IsPreview = true;
					mapper.ExecuteProcess();
					first = mapper.OutputPhoto.ImageBuffer.GetByte(0);
					mapper.OutputPhoto.Dispose();

					// The second run only reuses the saved preview as its result.
					mapper.OnlyReplacement = true;
					mapper.ExecuteProcess();
					replaced = mapper.OutputPhoto;
				}
				// The replaced result is read only after its mapper has been disposed.
				using (replaced)
					Assert.Equal(first, replaced.ImageBuffer.GetByte(0));
			}
		}

		[Theory]
		[InlineData(EToneMappingMethod.DetailsEnhancer)]
		[InlineData(EToneMappingMethod.ToneCompressor)]
		[InlineData(EToneMappingMethod.ContrastOptimizer)]
		public void PresetSavedFromThePanelLoadsBackTheSameSettings(EToneMappingMethod method)
		{
			ToneMappingControl panel = method == EToneMappingMethod.DetailsEnhancer ? (ToneMappingControl)new DetailsEnhancerControl()
				: method == EToneMappingMethod.ToneCompressor ? (ToneMappingControl)new ToneCompressorControl() : new ContrastOptimizerControl();
			using (panel)
			{
				ToneMappingSettings settings = panel.CurrentSettings;
				settings.Strength = 65;
				settings.Brightness = -3;
				settings.Compression = 4;
				settings.Contrast = 2;
				settings.LightingEffect = 35;
				settings.ColorSaturation = 7;
				settings.Temperature = -2;
				settings.WhitePoint = 0.5f;
				settings.MicroContrast = 3;
				// Called after the settings are changed and before they are saved.
				panel.SetSliderValues();
				panel.RefreshSelf();

				// The file name is fixed for each method, and the file is deleted right after
				// loading.
				string file = Path.Combine(Path.GetTempPath(), "tm_preset_" + method + ".xmp");
				panel.CurrentSettings.SaveXmpParams(file);
				XmpSettings loaded = XmpSettings.GetSettingsForFile(file);
				File.Delete(file);

				Assert.Equal((int)method, loaded.MethodNumber);
				Assert.True(panel.CurrentSettings.Equals(loaded));
				ToneMappingSettings back = (ToneMappingSettings)loaded;
				// ToneCompressor must keep Brightness -3; the other methods must keep Strength 65.
				Assert.Equal(method == EToneMappingMethod.ToneCompressor ? -3 : 65, method == EToneMappingMethod.ToneCompressor ? back.Brightness : back.Strength);
				float[] expected = panel.CurrentSettings.GetParams(), actual = loaded.GetParams();
				// The first 20 parameters must match to 3 decimal places.
				for (int i = 0; i < 20; i++)
					Assert.Equal(expected[i], actual[i], 3);
			}
		}

		[Fact]
		public void EveryBuiltinPresetShipsAndLoadsForItsMethod()
		{
			// Every built-in preset of each enum must build settings whose MethodNumber matches
			// its own method.
			foreach (ToneMappingSettings.EDetailsEnhancerBuiltinPreset preset in Enum.GetValues(typeof(ToneMappingSettings.EDetailsEnhancerBuiltinPreset)))
				Assert.Equal((int)EToneMappingMethod.DetailsEnhancer, new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, preset).MethodNumber);
			foreach (ToneMappingSettings.EToneCompressorBuiltinPreset preset in Enum.GetValues(typeof(ToneMappingSettings.EToneCompressorBuiltinPreset)))
				Assert.Equal((int)EToneMappingMethod.ToneCompressor, new ToneMappingSettings(EToneMappingMethod.ToneCompressor, preset).MethodNumber);
			foreach (ToneMappingSettings.EContrastOptimizerBuiltinPreset preset in Enum.GetValues(typeof(ToneMappingSettings.EContrastOptimizerBuiltinPreset)))
				Assert.Equal((int)EToneMappingMethod.ContrastOptimizer, new ToneMappingSettings(EToneMappingMethod.ContrastOptimizer, preset).MethodNumber);

			// The black and white presets carry no colour; the others do.
			Assert.Equal(0, new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.BlackAndWhite).ColorSaturation);
			Assert.NotEqual(0, new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Painterly).ColorSaturation);
			// This black and white preset stores its saturation as -10 rather than 0.
			Assert.Equal(-10, new ToneMappingSettings(EToneMappingMethod.ContrastOptimizer, ToneMappingSettings.EContrastOptimizerBuiltinPreset.BlackAndWhite3).ColorSaturation);
			Assert.NotEqual(0, new ToneMappingSettings(EToneMappingMethod.ContrastOptimizer, ToneMappingSettings.EContrastOptimizerBuiltinPreset.Vibrant).Strength);
		}
	}
}
