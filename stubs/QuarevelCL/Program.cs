// Stand-in for QuarevelCL.exe, the maker's command-line engine, which cannot be had here.
// BatchProcessor starts it once per set of bracketed files, with the options BuildArguments writes and the set's
// files last, and reads its standard output. This stand-in does the set's work with the program's own classes:
// HdrGenerator merges the files to an HDR image (-3: it is written, unless "-h remove"), ToneMapper applies each
// tone-mapping preset (-x files of methods 1 to 3) to it, Blender fuses the files for each blending preset (-x files
// of methods 10 and above, -0 averaging, -1 automatic fusion), PostProcessor sharpens (-sa, -sr, -st) and applies the
// contrast curve (-ch, -cl, -cs, -cd), InteropWrapper resizes (-rs); the results are written to -d as -s (jpg, -j
// quality; tif, -bi 16 keeps 16 bits).
//
// Lines printed: "code" or "code index" for each step (1001 RAW file, 1005 noise reduction, 1010 alignment, 1103 or
// 1110 (strip by strip) HDR merging, 1110 for the -3 step too (the floating-point HDR, written unless "-h remove"),
// 1201 to 1203 tone mapping with the preset of that index, 1100 to 1105 blending, 5000 once a file is written); any
// other line is a message. The exit code is 0, or the negative code of the
// failure BatchProcessor knows (on Unix its magnitude): -113 a file of the set cannot be loaded, -201 sizes,
// -202 channels, -203 depths differ, -4 out of memory, -1 anything else (bad arguments, an unreadable preset).
//
// Output names (-n digit, or -ns digit "suffix"): the set's name is 0 the first file's name followed by the parts
// in which the others differ (PhotoProcessor.GetCombinedFileName, e.g. IMG_1, IMG_2, IMG_3 give IMG_1_2_3), 5 the
// first file's name, 1 and 2 the set number (-q) then "_" and the name of 0 or 5, 3 and 4 that name then "_" and the
// set number, 9 the folder name (-o). Then comes the suffix, then "_" and the preset's name where -xn gives one, then
// the extension; an existing file is never overwritten: "_1", "_2"... go before the extension.
// With -a?s (BatchProcessor.SaveAlignedOutput, which then passes no presets) an ImageLoader loads and aligns the set's
// files first, and each aligned file is written as its own name followed by "_aligned", in the -s format.
// -Z (the code CalcSumCode gives), -z, -mp, -tr, -k (PhotoImage adds the registry's keyword itself), -r, -sd and
// -go are accepted and need nothing here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;

namespace QuarevelCL
{
	public static class Program
	{
		private const int CodeRaw = 1001, CodeNoise = 1005, CodeAlign = 1010, CodeHdr = 1103, CodeStripHdr = 1110, CodeToneMap = 1200, CodeOutput = 5000;
		private const int ErrLoad = -113, ErrSize = -201, ErrChannels = -202, ErrDepth = -203, ErrMemory = -4, ErrOther = -1;

		/// <summary>A -x file (with its -xn name), or -0 / -1 (File null, Blending given).</summary>
		private class Preset
		{
			public string File, Name;
			public EBlendingType Blending;
		}

		private class ArgumentsException : Exception
		{
			public ArgumentsException(string message) : base(message) { }
		}

		private static readonly List<Preset> presets = new List<Preset>();
		private static readonly List<string> files = new List<string>();
		private static bool saveHdr, removeHdr, exr, reduceCA, linearCurve, stripByStrip, align, noCrop, saveAligned, tif, proportional;
		private static int forceEv, noiseStrength, ghosting, colorTemperature, colorSpace = 1, naming, bits = 8, jpegQuality = 100;
		private static int contrastHighlights, contrastLights, contrastShadows, contrastDarks, sharpenAmount, sharpenThreshold, resizeLong, resizeShort;
		private static float defaultEv, sharpenRadius, maxShift = 0.12f;
		private static ENoiseReductionType noise = ENoiseReductionType.None;
		private static EAlignmentType alignmentType = EAlignmentType.Translation;
		private static string suffix = string.Empty, setNumber, folderName, outputFolder;

		public static int Main(string[] args)
		{
			int code;
			try
			{
				MemoryManager.Initialize(RegistryAccess.UseMemoryManager, true);
				RegistryAccess.MainAssembly = typeof(Program).Assembly;
				ReadArguments(args);
				code = ProcessSet();
			}
			catch (ArgumentsException e)
			{
				Console.WriteLine(e.Message);
				code = ErrOther;
			}
			Console.Out.Flush();
			// The engine's threads must not keep the process alive. A Unix exit status holds 0 to 255 only: there the
			// code's magnitude is given, which BatchProcessor negates back.
			Environment.Exit(Environment.OSVersion.Platform == PlatformID.Unix ? -code : code);
			return code;
		}

		private static string Next(string[] args, ref int i)
		{
			if (++i >= args.Length)
				throw new ArgumentsException("Missing value after " + args[i - 1]);
			return args[i];
		}

		private static int NextInt(string[] args, ref int i)
		{
			return int.Parse(Next(args, ref i), CultureInfo.CurrentCulture);
		}

		private static float NextFloat(string[] args, ref int i)
		{
			return float.Parse(Next(args, ref i), CultureInfo.CurrentCulture);
		}

		private static void ReadArguments(string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				string a = args[i];
				if (!a.StartsWith("-"))
				{
					files.Add(a);
					continue;
				}
				try
				{
					switch (a)
					{
						case "-z": case "-tr": break;
						case "-mp": case "-k": case "-r": case "-sd": case "-go": case "-Z": Next(args, ref i); break;
						case "-x": presets.Add(new Preset { File = Next(args, ref i) }); break;
						case "-xn": presets[presets.Count - 1].Name = Next(args, ref i); break;
						case "-0": presets.Add(new Preset { Blending = EBlendingType.EBT_COLORBLENDING_AVERAGING }); break;
						case "-1": presets.Add(new Preset { Blending = EBlendingType.FusionAuto }); break;
						case "-3": saveHdr = true; break;
						case "-e": forceEv = 1; defaultEv = NextFloat(args, ref i); break;
						case "-ef": forceEv = 2; defaultEv = NextFloat(args, ref i); break;
						case "-ca": reduceCA = true; break;
						case "-no0": noise = ENoiseReductionType.Uniform; break;
						case "-no1": noise = ENoiseReductionType.Heavy; break;
						case "-no2": noise = ENoiseReductionType.CyanMagenta; break;
						case "-no9": noise = ENoiseReductionType.Extreme; break;
						case "-nr": noiseStrength = NextInt(args, ref i); break;
						case "-cu": linearCurve = NextInt(args, ref i) == 1; break;
						case "-mh": stripByStrip = true; break;
						case "-wb": colorTemperature = NextInt(args, ref i); break;
						case "-co": colorSpace = NextInt(args, ref i); break;
						case "-g": ghosting = NextInt(args, ref i); break;
						case "-am": maxShift = NextFloat(args, ref i) / 100; break;
						case "-ch": contrastHighlights = NextInt(args, ref i); break;
						case "-cl": contrastLights = NextInt(args, ref i); break;
						case "-cs": contrastShadows = NextInt(args, ref i); break;
						case "-cd": contrastDarks = NextInt(args, ref i); break;
						case "-sa": sharpenAmount = NextInt(args, ref i); break;
						case "-sr": sharpenRadius = NextFloat(args, ref i); break;
						case "-st": sharpenThreshold = NextInt(args, ref i); break;
						case "-rs":
							resizeLong = NextInt(args, ref i);
							resizeShort = NextInt(args, ref i);
							proportional = NextInt(args, ref i) == 1;
							break;
						case "-n": naming = NextInt(args, ref i); break;
						case "-ns":
							naming = NextInt(args, ref i);
							suffix = Next(args, ref i);
							break;
						case "-q": setNumber = Next(args, ref i); break;
						case "-o": folderName = Next(args, ref i); break;
						case "-bi": bits = NextInt(args, ref i); break;
						case "-h":
							string h = Next(args, ref i);
							exr |= h == "exr";
							removeHdr |= h == "remove";
							break;
						case "-j": jpegQuality = NextInt(args, ref i); break;
						case "-s": tif = Next(args, ref i) == "tif"; break;
						case "-d": outputFolder = ExternalTool.LocalPath(Next(args, ref i)); break;
						default:
							// -a, then the alignment type + 1, then n (no crop) and s (save the aligned images).
							if (a.Length >= 3 && a.StartsWith("-a") && char.IsDigit(a[2]))
							{
								align = true;
								alignmentType = (EAlignmentType)(a[2] - '1');
								noCrop = a.IndexOf('n', 3) > 0;
								saveAligned = a.IndexOf('s', 3) > 0;
								break;
							}
							throw new ArgumentsException("Unknown option " + a);
					}
				}
				catch (FormatException)
				{
					throw new ArgumentsException("Bad value after " + a);
				}
			}
			if (files.Count == 0)
				throw new ArgumentsException("No input files");
			if (outputFolder == null)
				throw new ArgumentsException("No output folder (-d)");
		}

		/// <summary>The code of a failure, its message printed.</summary>
		private static int Failure(Exception e, string fileName)
		{
			QuarevelException qe = e as QuarevelException;
			Console.WriteLine(qe != null ? qe.GetFullErrorMessage(fileName) : e.Message);
			if (e is OutOfMemoryException)
				return ErrMemory;
			if (e is CantOpenImageException || e is IOException)
				return ErrLoad;
			return ErrOther;
		}

		private static int ProcessSet()
		{
			// The set's files, without their pixels yet: what each is, its size and depth.
			PhotoImage[] photos = new PhotoImage[files.Count];
			for (int i = 0; i < files.Count; i++)
			{
				try
				{
					if (!File.Exists(files[i]))
						throw new FileNotFoundException(string.Format("Cannot find {0}", files[i]), files[i]);
					photos[i] = new PhotoImage(files[i], false);
				}
				catch (Exception e)
				{
					return Failure(e, files[i]);
				}
				if (photos[i].ImageFormat == EImageFormatType.Unknown)
				{
					Console.WriteLine("Cannot read {0}", files[i]);
					return ErrLoad;
				}
				if (photos[i].IsRaw)
					Print(CodeRaw);
				if (photos[i].Width != photos[0].Width || photos[i].Height != photos[0].Height)
					return ErrSize;
				if (photos[i].SamplesPerPixel != photos[0].SamplesPerPixel)
					return ErrChannels;
				if (photos[i].BitsPerSample != photos[0].BitsPerSample)
					return ErrDepth;
			}
			string setName = SetName();
			Directory.CreateDirectory(outputFolder);

			PhotoImage hdr = null;
			try
			{
				if (saveAligned)
					SaveAligned();
				// The merge and the blending both align the set's images: one step for the set.
				else if (align)
					Print(CodeAlign);
				bool toneMapping = false;
				foreach (Preset preset in presets)
					toneMapping |= preset.File != null && MethodOf(preset) < (int)EBlendingType.Fusion;
				if (saveHdr || toneMapping)
				{
					hdr = MergeToHdr(photos);
					if (saveHdr)
						Print(CodeStripHdr);
					if (saveHdr && !removeHdr)
					{
						hdr.FileName = FreeName(setName + suffix, exr ? QuarevelConstants.ExrDefaultExtension : QuarevelConstants.HdrDefaultExtension);
						if (exr)
							hdr.SaveAsExr(false);
						else
							hdr.SaveAsRgbe();
						Print(CodeOutput);
					}
				}
				for (int i = 0; i < presets.Count; i++)
				{
					Preset preset = presets[i];
					int method = MethodOf(preset);
					PhotoImage result = method < (int)EBlendingType.Fusion ? ToneMap(hdr, preset, (EToneMappingMethod)method, i) : Blend(preset, (EBlendingType)method, i);
					try
					{
						Finish(result);
						SaveOutput(result, setName + suffix + (preset.Name != null ? "_" + preset.Name : string.Empty));
					}
					finally
					{
						result.Dispose();
					}
				}
			}
			catch (Exception e)
			{
				return Failure(e, null);
			}
			finally
			{
				if (hdr != null)
					hdr.Dispose();
				foreach (PhotoImage p in photos)
					if (p != null)
						p.Dispose();
			}
			return 0;
		}

		private static void Print(int code)
		{
			Console.WriteLine(code);
		}

		private static void Print(int code, int index)
		{
			Console.WriteLine("{0} {1}", code, index);
		}

		/// <summary>The set's name by the -n rule (see the top of this file).</summary>
		private static string SetName()
		{
			string[] names = new string[files.Count];
			for (int i = 0; i < names.Length; i++)
				names[i] = FileUtils.GetFileWithoutImageExt(files[i], false);
			string first = names[0];
			string combined = PhotoProcessor.GetCombinedFileName(names);
			switch (naming)
			{
				case 1: return setNumber + "_" + combined;
				case 2: return setNumber + "_" + first;
				case 3: return combined + "_" + setNumber;
				case 4: return first + "_" + setNumber;
				case 5: return first;
				case 9: return Path.GetFileName(ExternalTool.LocalPath(folderName).TrimEnd(Path.DirectorySeparatorChar));
				default: return combined;
			}
		}

		/// <summary>Saves an output under that name in the chosen format (8-bit JPEG, 8 or 16-bit TIFF) and reports it.</summary>
		private static void SaveOutput(PhotoImage image, string name)
		{
			image.FileName = FreeName(name, tif ? QuarevelConstants.TiffDefaultExtension : QuarevelConstants.JpegDefaultExtension);
			if (tif)
			{
				if (bits != 16)
					image.From16To8();
				image.SaveAsTiff();
			}
			else
			{
				image.From16To8();
				image.SaveAsJpeg(jpegQuality);
			}
			Print(CodeOutput);
		}

		/// <summary>The output file of that name and extension; "_1", "_2"... are added while such a file exists.</summary>
		private static string FreeName(string name, string extension)
		{
			string path = Path.Combine(outputFolder, name + "." + extension);
			for (int n = 1; File.Exists(path); n++)
				path = Path.Combine(outputFolder, string.Format("{0}_{1}.{2}", name, n, extension));
			return path;
		}

		/// <summary>The method number of a preset: its blending type, or the method its XMP file names.</summary>
		private static int MethodOf(Preset preset)
		{
			if (preset.File == null)
				return (int)preset.Blending;
			int method = InteropPM.ParseXmp(preset.File, -1, null);
			if (method <= 0)
				throw new ArgumentsException("Cannot read the preset " + preset.File);
			return method;
		}

		/// <summary>The HDR image of the set, merged as Merge to HDR does, with the options of the command line.</summary>
		private static PhotoImage MergeToHdr(PhotoImage[] photos)
		{
			HdrSettings settings = new HdrSettings();
			settings.AlignImages = align;
			settings.AlignmentType = alignmentType;
			settings.AlignmentCrop = !noCrop;
			settings.AlignmentMaxShiftProportion = maxShift;
			if (linearCurve)
				settings.CurveType = ECurveType.Linear;
			settings.ReduceChromaticAberrations = reduceCA;
			settings.ReduceNoise = noise;
			settings.NoiseReductionStrength = noiseStrength;
			settings.StripByStrip = stripByStrip;
			settings.ColorTemperature = colorTemperature;
			settings.OutputColorSpace = colorSpace;
			settings.GhostingType = ghosting > 0 ? EGhostingType.DetectAndRemove : EGhostingType.None;
			using (HdrGenerator generator = new HdrGenerator())
			{
				generator.InputPhotos = photos;
				generator.DisposeInput = false;
				generator.ApplySettings(settings);
				if (ghosting > 0)
					generator.GhostingStrength = ghosting;
				EExposureInfo exposureInfo = generator.ExifMissing();
				if (exposureInfo == EExposureInfo.ExifMissing || forceEv == 2)
				{
					// Without EXIF exposures (or when told), they are guessed from the images' medians, -e apart.
					int[] medians = new int[photos.Length];
					for (int i = 0; i < photos.Length; i++)
					{
						using (PhotoImage p = new PhotoImage(files[i]))
							medians[i] = InteropWrapper.GetImageMedian(1, p.Width, p.Height, p.RowStride, p.SamplesPerPixel, p.BitsPerSample, p.ImageBuffer)[0];
					}
					float[] exposures = new float[photos.Length];
					InteropWrapper.GuessEV(false, photos.Length, defaultEv, medians, exposures);
					generator.SetDelta(exposures);
				}
				else if (exposureInfo == EExposureInfo.Different)
					generator.GuessMultipleEV = true;
				if (noise != ENoiseReductionType.None)
					Print(CodeNoise);
				Print(stripByStrip ? CodeStripHdr : CodeHdr);
				generator.ExecuteProcess();
				return generator.OutputPhoto;
			}
		}

		/// <summary>
		/// The set's files loaded and aligned by an ImageLoader, each aligned image written to -d in the -s format as
		/// its file's name followed by "_aligned".
		/// </summary>
		private static void SaveAligned()
		{
			using (ImageLoader loader = new ImageLoader())
			{
				loader.InputPhotos = Array.ConvertAll(files.ToArray(), f => new PhotoImage(f, false));
				loader.AlignmentType = alignmentType;
				loader.AlignmentCrop = !noCrop;
				loader.AligmentMaxShiftProportion = maxShift;
				loader.alignOnExit = true;
				Print(CodeAlign);
				loader.ExecuteProcess();
				// The aligned images lie one after the other in the loader's buffer, rows without padding.
				PBuffer stack = loader.InputPhotosBuffer;
				for (int i = 0; i < files.Count; i++)
				{
					PhotoImage image = loader.InputPhotos[i];
					int bytes = image.BitsPerSample >> 3;
					long row = (long)image.Width * image.SamplesPerPixel * bytes, stride = (long)image.RowStride * bytes;
					PBuffer own = MemoryManager.AllocMem(stride * image.Height);
					for (int y = 0; y < image.Height; y++)
						MemoryManager.CopyPBuffer(stack, ((long)i * image.Height + y) * row, own, y * stride, row);
					image.GlobalIndex = -1;
					image.GlobalImageBuffer = null;
					image.ImageBuffer = own;
					SaveOutput(image, FileUtils.GetFileWithoutImageExt(files[i], false) + "_aligned");
				}
			}
		}

		private static PhotoImage ToneMap(PhotoImage hdr, Preset preset, EToneMappingMethod method, int index)
		{
			ToneMappingSettings settings = new ToneMappingSettings(method, hdr.DocumentType);
			settings.LoadXmpParams(preset.File);
			Print(CodeToneMap + (int)method, index);
			using (ToneMapper mapper = new ToneMapper(method, hdr.DocumentType))
			{
				mapper.ApplySettings(settings);
				mapper.InputPhoto = hdr;
				mapper.DisposeInput = false;
				mapper.IsPreview = false;
				mapper.ExecuteProcess();
				return mapper.OutputPhoto;
			}
		}

		private static PhotoImage Blend(Preset preset, EBlendingType type, int index)
		{
			BlendingSettings settings = preset.File != null ? new BlendingSettings(type, preset.File) : new BlendingSettings(type);
			switch (type)
			{
				case EBlendingType.EBT_COLORBLENDING_AVERAGING: Print(1100, index); break;
				case EBlendingType.FusionAuto: Print(1101, index); break;
				case EBlendingType.Intensive: Print(1104, index); break;
				case EBlendingType.Realistic: Print(1105, index); break;
				default: Print(1102, index); break;
			}
			using (Blender blender = new Blender(type))
			{
				blender.ApplySettings(settings);
				blender.InputPhotos = Array.ConvertAll(files.ToArray(), f => new PhotoImage(f));
				blender.AlignImages = align;
				blender.AlignmentType = alignmentType;
				blender.AlignmentCrop = !noCrop;
				blender.AligmentMaxShiftProportion = maxShift;
				blender.ExecuteProcess();
				return blender.OutputPhoto;
			}
		}

		/// <summary>Resizing, then sharpening and the contrast curve, in place.</summary>
		private static void Finish(PhotoImage image)
		{
			if (resizeLong > 0 && resizeShort > 0)
			{
				bool landscape = image.Width >= image.Height;
				int longEdge = landscape ? image.Width : image.Height, shortEdge = landscape ? image.Height : image.Width;
				int newShort = proportional ? Math.Max(1, (int)Math.Round((double)shortEdge * resizeLong / longEdge)) : resizeShort;
				int w = landscape ? resizeLong : newShort, h = landscape ? newShort : resizeLong;
				PBuffer resized = InteropWrapper.GetResizedImage(image, w, h);
				image.ImageBuffer = resized;
				image.Width = w;
				image.Height = h;
			}
			bool contrast = contrastHighlights > 0 || contrastLights > 0 || contrastShadows > 0 || contrastDarks > 0;
			if (sharpenAmount <= 0 && !contrast)
				return;
			using (PostProcessor processor = new PostProcessor())
			{
				processor.CurrentSettings.SetDefault();
				if (sharpenAmount > 0)
				{
					processor.CurrentSettings.SharpenAmount = sharpenAmount;
					processor.CurrentSettings.SharpenRadius = sharpenRadius;
					processor.CurrentSettings.SharpenThreshold = sharpenThreshold;
				}
				if (contrast)
				{
					// The engine's contrast curve: lights add contrast, darks and highlights set the darkest and
					// brightest histogram positions, shadows brighten (all 0 to 100).
					float[] factors = { -contrastLights / 100f, contrastDarks / 100f, contrastHighlights / 100f, contrastShadows / 100f };
					int[] lut = new int[0x10000];
					InteropPM.get_contrast_lut(factors, lut);
					ushort[] lut16 = new ushort[0x10000];
					for (int i = 0; i < lut.Length; i++)
						lut16[i] = (ushort)lut[i];
					processor.CurrentSettings.Lut16 = lut16;
				}
				processor.InputPhoto = image;
				processor.LoadImagesRequired = false;
				processor.DisposeInput = false;
				processor.DisposeOutput = false;
				processor.ExecuteProcess();
			}
		}
	}
}
