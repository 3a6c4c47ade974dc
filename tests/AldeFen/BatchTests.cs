/*
 * Runs the batch and conversion engines end to end on small generated images. Exposure draws a
 * 64×48 JPEG ramp at a given exposure, and Set makes three of them. NewBatch configures a
 * BatchProcessor with the built-in Painterly preset. Start runs the batch and blocks until
 * BatchFinished, collecting its messages and progress in a Run. Each test then checks the exact,
 * sorted list of files written to the output folder, which the constructor creates, and opens them
 * with PhotoImage. The Converter and LargeFileToneMapper tests reuse the same folders, with
 * MakeHdr supplying an RGBE input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Batch;
using AldeFen.Processing.Settings;
using GarroLio;
using QuarevelPro;
using Xunit;

namespace Quarevel.Tests.AldeFen
{
	/// <summary>
	/// Being in the xUnit collection "Registry and memory" keeps these tests from running in
	/// parallel with the other classes of that collection.
	/// </summary>
	[Collection("Registry and memory")]
	public class BatchTests : FileTests
	{
		/// <summary>
		/// Every generated image has this size, and AssertOpens expects outputs to keep it, so any
		/// cropping or resizing in a path it checks makes that test fail.
		/// </summary>
		private const int Width = 64, Height = 48;
		private readonly string output;

		public BatchTests()
		{
			// Outputs lists only this folder, so every file a test writes to it is part of the
			// expected list.
			output = Path.Combine(folder, "out");
			Directory.CreateDirectory(output);
		}

		/// <summary>A JPEG (no EXIF) of a grey ramp seen with that exposure.</summary>
		private string Exposure(string name, double exposure)
		{
			string path = Path.Combine(folder, name + ".jpg");
			using (Bitmap bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb))
			{
				for (int y = 0; y < Height; y++)
					for (int x = 0; x < Width; x++)
					{
						// The scene light is 0.02·50^(x/64)·exposure, gamma-encoded with 1/2.2. At
						// exposure 1, x = 0 gives 0.02 → 43 and x = 63 gives about 0.94 → 247. At
						// exposure 4 the right side clips at 255 through Math.Min.
						int v = (int)Math.Min(255, Math.Pow(0.02 * Math.Pow(50, (double)x / Width) * exposure, 1 / 2.2) * 255);
						// Blue mixes in the row index, so the image is not grey and also changes
						// from top to bottom; at most (255 + 47) / 2 = 151, within a byte.
						bitmap.SetPixel(x, y, Color.FromArgb(v, v, (v + y) / 2));
					}
				bitmap.Save(path, ImageFormat.Jpeg);
			}
			return path;
		}

		private string[] Set(string name)
		{
			// The exposures are two stops apart, and the suffixes _1, _2, _3 make the combined set
			// name name_1_2_3, the output names the first test expects.
			return new[] { Exposure(name + "_1", 0.25), Exposure(name + "_2", 1), Exposure(name + "_3", 4) };
		}

		private static List<CustomSettings> Painterly()
		{
			// As BatchPresetControl gives the built-in preset: its file beside the program.
			ToneMappingSettings preset = new ToneMappingSettings(EToneMappingMethod.Details, ToneMappingSettings.EDetailsEnhancerBuiltinPreset.Painterly);
			CustomSettings cs = new CustomSettings();
			cs.Name = "Painterly";
			// The preset is passed as the file the built-in settings were loaded from, with its
			// method number, as a built-in rather than custom entry.
			cs.FileName = preset.LastFileNameLoaded;
			cs.ProcessingMethod = preset.MethodNumber;
			cs.Type = CustomSettings.SettingsType.BuiltInPreset;
			return new List<CustomSettings> { cs };
		}

		private class Run
		{
			public readonly List<string> Messages = new List<string>();
			/// <summary>
			/// Progress starts at -1 so a run that never reported global progress cannot match a
			/// maximum of 0; Cancelled stays null until BatchFinished is raised.
			/// </summary>
			public int Progress = -1, MaxProgress, SetProgress, MaxSetProgress;
			public bool? Cancelled;
		}

		private BatchProcessor NewBatch(string[] files, int[] sets)
		{
			BatchProcessor batch = new BatchProcessor();
			batch.InputImages = files;
			batch.NumberOfImagesInSet = sets;
			batch.OutputPath = output;
			batch.HdrGenerationSettings = new HdrSettings();
			// With alignment off and the HDR deleted, the single Painterly preset gives exactly
			// one JPEG per set in the output folder.
			batch.AlignImages = false;
			batch.DeleteHdr = true;
			batch.InputPresets = Painterly();
			return batch;
		}

		/// <summary>Starts the batch as the Batch window does and waits for BatchFinished.</summary>
		private static Run Start(BatchProcessor batch, Action<BatchProcessor> onLocalProgress = null)
		{
			Run run = new Run();
			using (ManualResetEvent done = new ManualResetEvent(false))
			{
				// Messages is locked because the handlers are raised while the test thread is
				// blocked in WaitOne, so they come from another thread.
				batch.BatchProgressing += delegate(string text, ELoggingType type) { lock (run.Messages) run.Messages.Add(text); };
				batch.BatchProgressedGlobally += delegate(int value, int max) { run.Progress = value; run.MaxProgress = max; };
				batch.BatchProgressedLocally += delegate(int value, int max)
				{
					run.SetProgress = value;
					run.MaxSetProgress = max;
					// The callback runs only once a set reports progress above 0, so StopBatch in
					// the stop test lands while the batch is under way.
					if (onLocalProgress != null && value > 0)
						onLocalProgress(batch);
				};
				batch.BatchFinished += delegate(bool cancelled) { run.Cancelled = cancelled; done.Set(); };
				batch.StartBatch();
				// Fails the test if the batch has not finished within two minutes.
				Assert.True(done.WaitOne(120000));
			}
			return run;
		}

		private string[] Outputs()
		{
			string[] names = Array.ConvertAll(Directory.GetFiles(output), Path.GetFileName);
			// Sorting makes the comparison with the expected arrays independent of the order the
			// directory returns.
			Array.Sort(names);
			return names;
		}

		private static void AssertOpens(string path, int bitsPerSample)
		{
			using (PhotoImage image = new PhotoImage(path))
			{
				Assert.Equal(Width, image.Width);
				Assert.Equal(Height, image.Height);
				Assert.Equal(bitsPerSample, image.BitsPerSample);
			}
		}

		[Fact]
		public void TwoSetsOfThreeExposuresGiveOneOutputEachNamedAfterTheirFiles()
		{
			List<string> files = new List<string>(Set("a"));
			files.AddRange(Set("b"));
			// The sizes { 3, 3 } split the six files into sets a and b.
			Run run = Start(NewBatch(files.ToArray(), new[] { 3, 3 }));

			Assert.Equal(false, run.Cancelled);
			Assert.Equal(new[] { "a_1_2_3.jpg", "b_1_2_3.jpg" }, Outputs());
			foreach (string name in Outputs())
				AssertOpens(Path.Combine(output, name), 8);
			// The second set is announced with its size 3 and its first file, b_1.jpg.
			Assert.Contains(string.Format(LocalText.TextMsgBatchHdri, 3, "b_1.jpg"), run.Messages);
			Assert.Contains(string.Format(LocalText.TextMsgBatchProcessingWithPreset, "Painterly"), run.Messages);
			Assert.True(run.MaxProgress > 0);
			Assert.Equal(run.MaxProgress, run.Progress);
			// Both the global bar and the last set's bar must end at their maxima.
			Assert.Equal(run.MaxSetProgress, run.SetProgress);
			Assert.StartsWith(LocalText.TextMsgBatchEnd.Substring(0, 20), run.Messages[run.Messages.Count - 1]);
		}

		[Fact]
		public void ASetWithAMissingOrUnreadableFileReportsItsErrorAndTheBatchGoesOn()
		{
			string[] a = Set("a"), b = Set("b"), c = Set("c");
			// Set a loses its second file and set b's third file is text, so both sets fail to
			// load. The expected message carries -113, and only set c gives an output.
			a[1] = Path.Combine(folder, "missing.jpg");
			File.WriteAllText(b[2], "not an image");
			List<string> files = new List<string>(a);
			files.AddRange(b);
			files.AddRange(c);
			Run run = Start(NewBatch(files.ToArray(), new[] { 3, 3, 3 }));

			Assert.Equal(false, run.Cancelled);
			string error = string.Format("{0} {1}\n{2}", LocalText.TextMsgBatchErrCode, -113, LocalText.TextMsgBatchErrload);
			Assert.Equal(2, run.Messages.FindAll(m => m == error).Count);
			Assert.Equal(new[] { "c_1_2_3.jpg" }, Outputs());
		}

		[Fact]
		public void CustomSettingsAreSavedIntoTheOutputFolderBesideTheSources()
		{
			BatchProcessor batch = NewBatch(Set("a"), new[] { 3 });
			// A relative OutputPath with OutputRelativeToSource resolves beside the source files
			// in folder, which is the same "out" folder that Outputs lists.
			batch.OutputPath = "out";
			batch.OutputRelativeToSource = true;
			batch.SaveCustomSettings = true;
			CustomSettings cs = new CustomSettings();
			cs.Name = "Mine";
			cs.Settings = new ToneMappingSettings(EToneMappingMethod.Details, XmpSettings.ESettingsType.Default);
			cs.ProcessingMethod = cs.Settings.MethodNumber;
			cs.Type = CustomSettings.SettingsType.CustomSettings;
			batch.InputPresets = new List<CustomSettings> { cs };
			Assert.Equal(false, Start(batch).Cancelled);
			Assert.Contains("Enhancer01.xmp", Outputs());
		}

		[Fact]
		public void StopEndsTheBatchAsCancelled()
		{
			List<string> files = new List<string>();
			foreach (string name in new[] { "a", "b", "c" })
				files.AddRange(Set(name));
			// Stops at the first local progress, so at most two of the three sets can be written.
			Run run = Start(NewBatch(files.ToArray(), new[] { 3, 3, 3 }), batch => batch.StopBatch());

			Assert.Equal(true, run.Cancelled);
			Assert.Equal(LocalText.TextMsgBatchStop, run.Messages[run.Messages.Count - 1]);
			Assert.True(Outputs().Length < 3);
		}

		[Fact]
		public void SavingTheAlignedImagesWritesEachExposureAlignedInsteadOfThePresets()
		{
			// Three exposures of a ramp with a dark square, the scene shifted by (-2, -1), (0, 0) and (2, 1).
			string[] files = new string[3];
			for (int i = 0; i < 3; i++)
			{
				files[i] = Path.Combine(folder, "s_" + (i + 1) + ".jpg");
				using (Bitmap bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb))
				{
					for (int y = 0; y < Height; y++)
						for (int x = 0; x < Width; x++)
						{
							// Image i shifts the scene by 2·(i−1) pixels across and i−1 down, and
							// its exposure is 4^(i−1): 0.25, 1 and 4.
							int sx = x - 2 * (i - 1), sy = y - (i - 1);
							// The square covers scene columns 26 to 37 and rows 18 to 29 at a
							// tenth of the ramp's light.
							double light = 0.02 * Math.Pow(50, (double)sx / Width) * Math.Pow(4, i - 1) * (sx >= 26 && sx < 38 && sy >= 18 && sy < 30 ? 0.1 : 1);
							int v = (int)Math.Min(255, Math.Pow(light, 1 / 2.2) * 255);
							bitmap.SetPixel(x, y, Color.FromArgb(v, v, v));
						}
					bitmap.Save(files[i], ImageFormat.Jpeg);
				}
			}
			BatchProcessor batch = NewBatch(files, new[] { 3 });
			batch.AlignImages = true;
			batch.SaveAlignedOutput = true;
			Run run = Start(batch);

			Assert.Equal(false, run.Cancelled);
			Assert.Equal(new[] { "s_1_aligned.jpg", "s_2_aligned.jpg", "s_3_aligned.jpg" }, Outputs());
			Size size = Size.Empty;
			Point square = Point.Empty;
			foreach (string name in Outputs())
				using (PhotoImage image = new PhotoImage(Path.Combine(output, name)))
				{
					// The square's left and top edges: where the light falls to under 60 % of its neighbour's.
					int left = 1, top = 1, middle = image.Height / 2;
					// Walks right along the middle row, then down column left + 2, until a sample
					// drops below 60 % of the previous one. This finds the square's corner in each
					// aligned output.
					while (Sample(image, left, middle) >= 0.6 * Sample(image, left - 1, middle))
						left++;
					while (Sample(image, left + 2, top) >= 0.6 * Sample(image, left + 2, top - 1))
						top++;
					if (size.IsEmpty)
					{
						size = image.Size;
						square = new Point(left, top);
					}
					Assert.Equal(size, image.Size);
					Assert.Equal(square, new Point(left, top));
				}
			// The shifts span 4 pixels across (−2 to +2), so an aligned and cropped width lies
			// between 60 and 63.
			Assert.InRange(size.Width, Width - 4, Width - 1);
		}

		[Fact]
		public void TiffAt16BitsChosenInTheBatchWindowIsStillChosenWhenItOpensAgain()
		{
			FieldInfo format = typeof(BatchForm).GetField("format", BindingFlags.NonPublic | BindingFlags.Instance);
			using (BatchForm form = new BatchForm())
			{
				((ComboBox)format.GetValue(form)).SelectedIndex = 2;
				typeof(BatchForm).GetMethod("SaveChoices", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
			}
			using (BatchForm form = new BatchForm())
				Assert.Equal(2, ((ComboBox)format.GetValue(form)).SelectedIndex);
		}

		private Converter NewConverter(EConvertType type, string input)
		{
			Converter converter = new Converter();
			converter.ConversionType = type;
			converter.InputImages = new[] { input };
			converter.OutputPath = output;
			return converter;
		}

		/// <summary>Converts the file to an HDR file of that format as File > Convert does; the files in the output folder.</summary>
		private string[] Ldr2Hdr(string input, EImageFormatType format)
		{
			Converter converter = NewConverter(EConvertType.Ldr2Hdr, input);
			converter.OutputImageFormat = format;
			// The folder is read as soon as StartBatchProcess returns, so the conversion must have
			// finished by then.
			converter.StartBatchProcess();
			return Outputs();
		}

		[Fact]
		public void Ldr2HdrTurnsAnEightBitJpegIntoAnHdrFile()
		{
			Assert.Equal(new[] { "scene.hdr" }, Ldr2Hdr(Exposure("scene", 1), EImageFormatType.Hdr));
			AssertOpens(Path.Combine(output, "scene.hdr"), 32);
		}

		[Fact]
		public void Ldr2HdrTurnsASixteenBitTiffIntoAnHdrFile()
		{
			string tiff = Path.Combine(folder, "deep.tif");
			// Needs ImageMagick's convert-im6.q16hdri on the path to turn the JPEG into an
			// uncompressed 16-bit TIFF; the test waits for it to exit.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("convert-im6.q16hdri", Exposure("deep", 1) + " -depth 16 -compress none " + tiff) { UseShellExecute = false }).WaitForExit();
			Assert.Equal(new[] { "deep.hdr" }, Ldr2Hdr(tiff, EImageFormatType.Hdr));
			AssertOpens(Path.Combine(output, "deep.hdr"), 32);
		}

		[Fact]
		public void Ldr2HdrWritesAnOpenExrIntoTheChosenFolder()
		{
			Assert.Equal(new[] { "scene.exr" }, Ldr2Hdr(Exposure("scene", 1), EImageFormatType.Exr));
		}

		/// <summary>An RGBE file of about 6 stops, brighter to the right.</summary>
		private string MakeHdr()
		{
			string hdr = Path.Combine(folder, "scene.hdr");
			using (PhotoImage made = new PhotoImage(Width, Height, 3, 32))
			{
				// Four bytes per pixel, R, G, B mantissas and a shared exponent, as SaveAsRgbe
				// writes them.
				made.ImageBuffer = MemoryManager.AllocOptimal((long)Width * Height * 4, false);
				for (int i = 0; i < Width * Height; i++)
				{
					// RGBE: mantissa 128 + x, exponent rising across the image (about 6 stops).
					int x = i % Width;
					for (int c = 0; c < 3; c++)
						made.ImageBuffer.SetByte(i * 4L + c, (byte)(128 + x));
					// The exponent is 124 + x/10 (integer division), so 124 to 130. x = 0 gives
					// 0.5·2^−4 ≈ 0.031 and x = 63 gives 191/256·2^2 ≈ 2.98, a ratio near 95.
					made.ImageBuffer.SetByte(i * 4L + 3, (byte)(124 + x / 10));
				}
				made.FileName = hdr;
				made.SaveAsRgbe();
			}
			return hdr;
		}

		[Fact]
		public void Hdr2LdrWritesOneFileForEachMethodNamedAfterIt()
		{
			string hdr = MakeHdr();
			Converter converter = NewConverter(EConvertType.Hdr2Ldr, hdr);
			converter.OutputImageFormat = EImageFormatType.Jpeg;
			converter.DetailsEnhance = true;
			converter.ContrastOptimize = true;
			converter.DetailsEnhancerSettings = new ToneMappingSettings(EToneMappingMethod.Details, XmpSettings.ESettingsType.Default);
			converter.ContrastOptimizerSettings = new ToneMappingSettings(EToneMappingMethod.ContrastOptimizer, XmpSettings.ESettingsType.Default);
			converter.StartBatchProcess();

			// Each enabled method gives its own file, named after the source with the method's
			// name as suffix.
			Assert.Equal(new[] { "scene_Enhancer.jpg", "scene_Optimizer.jpg" }, Outputs());
			AssertOpens(Path.Combine(output, "scene_Enhancer.jpg"), 8);
			AssertOpens(Path.Combine(output, "scene_Optimizer.jpg"), 8);
		}

		[Fact]
		public void ALargeHdrIsToneMappedThroughTheConverterIntoItsDestination()
		{
			string hdr = MakeHdr(), destination = Path.Combine(output, "large.jpg");
			using (LargeFileToneMapper mapper = new LargeFileToneMapper(EToneMappingMethod.ContrastOptimizer, hdr, destination, EImageFormatType.Jpeg))
			{
				mapper.ApplySettings(new ToneMappingSettings(EToneMappingMethod.ContrastOptimizer, XmpSettings.ESettingsType.Default));
				// The file is not loaded here: the converter loads it.
				mapper.InputPhoto = new PhotoImage(hdr, false);
				Assert.True(mapper.ExecuteProcess());
			}
			AssertOpens(destination, 8);
		}

		[Fact]
		public void RemovingTheWatermarkOfAnUnregisteredCopyLeavesIt()
		{
			string stamped = Path.Combine(folder, "stamped.jpg");
			byte ring;
			using (PhotoImage image = new PhotoImage(Exposure("dark", 0.01)))
			{
				image.Qwertyuiop();
				// The dark source peaks near 0.01^(1/2.2)·255 ≈ 31, so a sample above 100 here can
				// only come from what Qwertyuiop drew.
				ring = Sample(image, Width - 3, Height - 10);
				image.FileName = stamped;
				image.SaveAsJpeg(100);
			}
			Assert.True(ring > 100);
			NewConverter(EConvertType.RemoveWatermark, stamped).StartBatchProcess();

			using (PhotoImage result = new PhotoImage(Path.Combine(output, "stamped_unwatermarked.jpg")))
				Assert.InRange(Sample(result, Width - 3, Height - 10), ring - 8, ring + 8);
		}

		[Fact]
		public void AConversionThatFailsInTheBackgroundIsNotReportedAsASuccess()
		{
			Converter converter = NewConverter(EConvertType.RemoveWatermark, Path.Combine(folder, "missing.jpg"));
			bool? cancelled = null;
			using (ManualResetEvent done = new ManualResetEvent(false))
			{
				converter.BatchFinished += delegate(bool c) { cancelled = c; done.Set(); };
				// StartBatch returns before the work is done; only BatchFinished tells the
				// outcome, and a missing input must end with cancelled set to true.
				converter.StartBatch();
				Assert.True(done.WaitOne(30000));
			}
			Assert.Equal(true, cancelled);
		}

		private static byte Sample(PhotoImage image, int x, int y)
		{
			// Reads the second byte of pixel (x, y) of an 8-bit image, where RowStride, counted in
			// samples, equals the row's bytes.
			return image.ImageBuffer.GetByte((long)y * image.RowStride + x * image.SamplesPerPixel + 1);
		}
	}
}
