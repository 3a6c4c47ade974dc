/*
 * Static wrappers around the native InteropPM image routines: reading HDR, EXR, raw, JPEG, TIFF
 * and PSD files, HDR statistics, exposure alignment and fusion, writers for several formats,
 * resize, rotate, crop, unwrap, chromatic-aberration correction and denoising. Most methods
 * allocate a PBuffer through MemoryManager, pass it with the caller's arguments to one native
 * call, turn a negative return code into a typed exception, and on any exception dispose the
 * half-built buffer before rethrowing. Scratch buffers are released in finally blocks, while
 * returned buffers belong to the caller. The HDR statistics chain in order: GetHdrPixelDimensions
 * yields pixDim, GetHdrHistogram uses it, and GetInfoHdrHisto reads that histogram.
 */
using System;
using System.IO;
using System.Drawing;

using Quarevel;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;

namespace AldeFen {
	/// <summary>
	/// Holds no fields and keeps no state between calls, so every method depends only on its
	/// arguments and on the native library.
	/// </summary>
	public class InteropWrapper {
		// HDR Reconstruction
		public static int[] GetHdrHistogram(int w, int h, PBuffer pBuffer, long offset, float[] pixDim) {
			// Fixed 65536-bin histogram that the native call fills in place; the caller gets the
			// array, not a copy.
			int[] histo = new int[65536];
			// pixDim is the three-float array returned by GetHdrPixelDimensions.
			int retCode = InteropPM.GetHdrHistogram(w, h, pBuffer, pixDim, histo);
			// Any negative native code becomes CantOpenHdrException tagged with the Histogram
			// location; zero and positive codes count as success.
			if (retCode < 0) throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.Histogram);
			return histo;
		}
		
		public static float[] GetInfoHdrHisto(float[] pixDim, int bps, int[] histoHDR) {
			// Eleven summary values that the native call writes from pixDim, bps and the histogram
			// from GetHdrHistogram.
			float[] histoInfo = new float[11];
			int retCode = InteropPM.GetInfoHdrHisto(pixDim, bps, histoHDR, histoInfo);
			if (retCode < 0) throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.Histogram);
			return histoInfo;
		}

		public static PBuffer GetHdrImage(string fileName, int w, int h) {
			PBuffer imageBuffer = null;
			try {
				// Four bytes per pixel, computed in long so large frames do not overflow int:
				// 30000 x 30000 x 4 = 3,600,000,000, which is above int.MaxValue.
				imageBuffer = MemoryManager.AllocOptimal((long)w*(long)h*4, false);
                int[] hdrNewDims = null;
				hdrNewDims = new int[]{ w, h };
				// The width and height travel to the native reader as a two-element int array.
				int retCode = InteropPM.ReadRadianceFileWithLoadingInMem(fileName, hdrNewDims, imageBuffer);
				if (retCode < 0) throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.Reading);
				return imageBuffer;
			} catch(Exception) {
				// Disposing here means a failed read never leaks the buffer; the bare throw keeps
				// the original exception and stack trace.
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}

		public static float[] GetHdrPixelDimensions(int w, int h, PBuffer pBuffer, long offset) {
			float[] pixDim = new float[3];
			// The offset is forwarded, so the min and max can be measured from a position inside a
			// larger buffer.
			int retCode = InteropPM.GetHdrMinMax(w, h, pBuffer, offset, pixDim);
			if (retCode < 0) throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.MinMax);
			return pixDim;
		}
		public static float[] GetHdrPixelDimensions(int w, int h, PBuffer pBuffer) {
			// Measures from the start of the buffer.
			return GetHdrPixelDimensions(w, h, pBuffer, 0);
		}

		/// <summary>Get the min and max pixel values of an exr image</summary>
		/// <param name="fileName">EXR file name</param>
		/// <param name="bufImage">Buffer receiving the image</param>
		/// <returns>Array of the pixel dimensions.</returns>
		public static float[] GetExrPixelDimensionsAndBuffer(string fileName, PBuffer bufImage) {
			float[] pixDim = new float[3];
			// Reads the whole file into the caller-allocated bufImage and fills pixDim in the same
			// call; a failure is tagged MinMax, not Reading.
			int retCode = InteropPM.ReadExrFile(fileName, pixDim, bufImage);
			if (retCode < 0) throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.MinMax);
			return pixDim;
		}

		public static int RawConvert(string fileName, int conversionType, bool highlightRecovery, int outColorSpace, int whiteBalance, int[] infos, int rowOut, bool isBgr, bool applySRGB, PBuffer pImage, long offset) {
			int retCode = int.MinValue;
			try {
				// Packed in the order conversion type, colour space, white balance, highlight
				// recovery, with the bool sent as 1 or 0.
				int[] convParams = new int[4]{ conversionType, outColorSpace, whiteBalance, highlightRecovery?1:0 };
				retCode = InteropPM.raw_convert(RegistryAccess.NumberOfProcessorsToUse, fileName, convParams, infos, rowOut, isBgr?1:0, applySRGB?1:0, pImage, offset);
				// Tested before the general negative check, so the native out-of-memory code
				// surfaces as OutOfMemoryException, not as a file-open error.
				if (retCode == (int)EReturnCode.OutOfMemory) throw new OutOfMemoryException();
				if (retCode < 0) throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.Reading);
			} finally {
				// Runs on success and on failure; retCode still shows int.MinValue if raw_convert
				// throws before returning.
				MiscUtils.TraceMsg("Out of RawConvert retCode={0}", retCode);
			}
			return retCode;
		}

		#region PrivateMisc
		/// <summary>
		/// Load a file locally as byte buffer from disk
		/// </summary>
		/// <param name="fileName"></param>
		public static PBuffer ReadTemporaryBytes(string fileName) {
			DateTime tNow = DateTime.Now;

			FileInfo fi = new FileInfo(fileName);
			// FileInfo.Length throws for a missing file, which happens before anything is
			// allocated.
			long len = fi.Length;
			PBuffer buf = null;
			
			try {
				buf = MemoryManager.AllocMem(len, false);

				System.IntPtr[] bytes = new System.IntPtr[1];
				// load_buffer reports the number of bytes read through bytes[0].
				InteropPM.load_buffer(fileName, buf, len, bytes);
				// A short read counts as failure: the catch below disposes the buffer and the
				// exception reaches the caller.
				if ((long)bytes[0] != len) throw new QuarevelException("Can't load temporary buffer");

				TimeSpan t = DateTime.Now - tNow;
				MiscUtils.TracePerf("Time to read {0} bytes from disk: {1}", len, t);
				
				return buf;
			} catch(Exception) {
				if (buf != null) buf.Dispose();
				throw;
			}
		}

		public static string WriteTemporaryBytes(PBuffer buf, long len) {
			DateTime tNow = DateTime.Now;
			string fileName = null;
			// A fresh temporary name each call; the caller owns the resulting file and must delete
			// it.
			fileName = RegistryAccess.GetTemporaryFileName();
			
			// Writes the first len bytes of buf; the elapsed time is traced afterwards.
			InteropPM.save_buffer(fileName, buf, len);

			TimeSpan t = DateTime.Now - tNow;
			MiscUtils.TracePerf("Time to write {0} bytes to disk: {1}", len, t);
			return fileName;
		}
		
		public static void GetEV(int nbImages, float[] exifArray) {
			InteropPM.GetEV(nbImages, exifArray);
		}

		public static void GuessEV(bool isThumbnail, int nbImages, float evSpacing, int[] averageBuffer, float[] exifArray) {
			// Converts the bool to 1 or 0 for the native side.
			InteropPM.GuessEV(isThumbnail?1:0, nbImages, evSpacing, averageBuffer, exifArray);
		}

		public static int LoadImagesBufferFlat(int imageIndex, long imagesSize, PBuffer sourceImage, PBuffer imagesBuffer) {
			return InteropPM.LoadImagesBufferFlat(imageIndex, imagesSize, sourceImage, imagesBuffer);
		}

		public static int LoadImagesBuffer(int imageIndex, int width, int height, int rowStride, int spp, int bps, PBuffer sourceImage, PBuffer imagesBuffer) {
			return InteropPM.LoadImagesBuffer(imageIndex, width, height, rowStride, spp, bps, sourceImage, imagesBuffer);
		}

		public static int CalculateCurve(int nbImages, int width, int height, int bps, int spp, float[] deltaT, PBuffer imagesBuffer, float[] curve) {
			return InteropPM.CalculateCurve(nbImages, width, height, bps, spp, deltaT, imagesBuffer, curve);
		}

		public static int GetExpLut(float[] expLut) {
			// The second native argument is fixed at -8 for every caller.
			return InteropPM.exp_lut(expLut, -8);
		}

		public static int TrcFromProfile(byte[] profileBuffer, int lenProfile, float[] fgamma) {
			return InteropPM.trc_from_profile(profileBuffer, lenProfile, fgamma);
		}

		public static int ExtractColorProfile(EColorProfile outColorSpace, byte[] profileBuf) {
			string iccName = "sRGB Profile.icc";
			// Every enum value outside sRGB and AdobeRGB, including any unnamed value, falls to
			// the ProPhoto profile.
			switch (outColorSpace) {
				case EColorProfile.sRGB: iccName = "sRGB Profile.icc"; break;
				case EColorProfile.AdobeRGB: iccName = "AdobeRGB1998.icc"; break;
				default: iccName = "ProPhoto.icm"; break;
			}
			// Plain concatenation with no separator added, so IccProfilesPath must already end
			// with a path separator.
			string src = string.Format("{0}{1}", RegistryAccess.IccProfilesPath, iccName);
			return InteropPM.ExtractColorProfile(src, profileBuf);
		}

		public static int ExtractColorProfile(int iOutColorSpace, byte[] profileBuf) {
			// Casting an int to an enum does not check its range, so an unknown number reaches the
			// default branch and selects ProPhoto.
			EColorProfile outColorSpace = (EColorProfile)iOutColorSpace;
			return ExtractColorProfile(outColorSpace, profileBuf);
		}

		public static int[] AlignImagesTranslation(float maxShift, int noCrop, int nbImages, int width, int height, int spp, int bps, PBuffer imagesBuffer, QuarevelCallbacks.ProgressCallback callback) {
			// Element 0 enters holding noCrop and element 1 zero; the native aligner reads and
			// overwrites them in place.
			int[] outOffsetShift = new int[2]{noCrop, 0};
			int retCode = InteropPM.tr_align(maxShift, nbImages, width, height, spp, bps, outOffsetShift, imagesBuffer, callback);
			MiscUtils.TraceMsg("tr_align returned: {0}", retCode);
			// Failure is reported as null, not as an exception, so callers must test the result.
			if (retCode < 0) return null;
			return outOffsetShift;
		}

		/// <returns>An array of two elements. Element [0] representing whether crop is needed. And element [1] representing whether one of the source images was perspective corrected</returns>		
		public static int[] AlignImagesRotation(
            int nbProc, int noCrop, int shiftMaxX, int shiftMaxY, bool perspectiveCorrection, int nbImages,
            int width, int height, int spp, int bps, PBuffer imagesBuffer, QuarevelCallbacks.ProgressCallback callback) {
			// Same in/out layout as the translation aligner: the noCrop seed in element 0, zero in
			// element 1.
			int[] outOffsetShift = new int[2]{noCrop, 0};
			int retCode = InteropPM.rt_align(nbProc, shiftMaxX, shiftMaxY, perspectiveCorrection?1:0,
                nbImages, width, height, spp, bps, outOffsetShift, imagesBuffer, callback);
			MiscUtils.TraceMsg("rt_align returned: {0}", retCode);
			// A negative code returns null, and the trace above still records it.
			if (retCode < 0) return null;
            else {
                return outOffsetShift;
            }
		}

		/// <summary>Get the statistical mode (the most repeated value)
		/// Handy for overexposed images because that's the value on saturated pixels</summary>
		public static int[] GetImageMedian(int nbImages, int width, int height, int rowStride, int spp, int bps, PBuffer imageBuf) {
			// One value per image, written by the native call.
			int[] vMode = new int[nbImages];
			InteropPM.ImageMedian(nbImages, width, height, rowStride, spp, bps, imageBuf, vMode);
			return vMode;
		}

		/// <summary>Get image downsampled by factor 'factor'</summary>
		/// <param name="factor">Given factor, must be a power of 2</param>
		/// <param name="inRowStride">Input row stride. This is not checked by the API 
		/// so you should use QuarevelLib.CalcRowStride()</param>
		/// <param name="outWidth">Resampled image width. Is normally
		/// inWidth/factor with integer divison</param>
		/// <param name="outHeight">Resampled image height. Is normally
		/// inHeight/factor with integer divison</param>
		/// <param name="outRowStride">Output row stride</param>
		/// <returns>Resampled image buffer.</returns>
		public static PBuffer GetZoomedImage(float factor, int inWidth, int inHeight, int inRowStride,
			int outWidth, int outHeight, int outRowStride, int spp, int bps, PBuffer inImage) {
			// Allocated as outHeight x outRowStride computed in long; the input and output offsets
			// passed below are both 0.
			PBuffer outImage = MemoryManager.AllocOptimal((long)outHeight*(long)outRowStride, false);
			InteropPM.pm_downsample(inWidth, inHeight, inRowStride,
				outWidth, outHeight, outRowStride, spp, bps, inImage, 0, outImage, 0);
			return outImage;
		}

		/// <summary>
		/// Allocates a buffer for an image of the given dimensions.
		/// </summary>
		/// <param name="isBatch">set IsBatch when saving files from the command line</param>
		/// <param name="w">image width</param>
		/// <param name="h">image height</param>
		/// <param name="rowStride">row stride</param>
		/// <param name="spp">samples per pixel</param>
		/// <param name="nBytes">bytes per sample</param>
		/// <returns>Allocated PBuffer</returns>
		public static PBuffer AllocateImageBuffer(bool isBatch, int w, int h, int rowStride, int spp, int nBytes) {
			// Same as the full overload with a non-shareable buffer.
			return AllocateImageBuffer(isBatch, w, h, rowStride, spp, nBytes, false);
		}

		public static PBuffer AllocateImageBuffer(bool isBatch, int w, int h, int rowStride, int spp, int nBytes, bool shareable) {
			PBuffer imageBuffer = null;
			try {
				MiscUtils.TraceMsg("In alloc buff: ib={0}, w={1}, h={2}, rs={3}, spp={4}, nb={5}", isBatch, w, h, rowStride, spp, nBytes);
				// The size comes from QuarevelLib, not from w*h*rowStride here, because batch and
				// display layouts can differ.
				long bufLen = QuarevelLib.GetImageBufferSize(isBatch, w, h, rowStride, spp, nBytes);
				MiscUtils.TraceMsg("BufLen is: {0}", bufLen);
				// The shareable flag is passed through to MemoryManager unchanged.
				imageBuffer = MemoryManager.AllocOptimal(bufLen, shareable);
				MiscUtils.TraceMsg("Allocated image buffer of {0} length", imageBuffer.Length);
				return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}
        public static void ReadJpegFile(bool isBatch, string fileName, int w, int h,
            int rowStride, int spp, PBuffer pImage, long offset) {
            // Batch mode reads in the plain layout; otherwise the file is read as a DIB using
            // rowStride, writing at offset into the caller's buffer.
            if (isBatch) {
				InteropPM.ReadJpegFile(fileName, pImage, offset);
			} else {
				InteropPM.ReadJpegFileAsDib(fileName, rowStride, pImage, offset);
			}
        }
		public static PBuffer ReadJpegFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp) {
			PBuffer imageBuffer = null;
			try {
				// JPEG samples take one byte each, so nBytes is fixed at 1.
				imageBuffer = AllocateImageBuffer(isBatch, w, h, rowStride, spp, 1);
				if (isBatch) InteropPM.ReadJpegFile(fileName, imageBuffer, 0);
				else InteropPM.ReadJpegFileAsDib(fileName, rowStride, imageBuffer, 0);
				return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Writes into a caller-supplied buffer at offset; the native calls take bits per sample,
		/// so nBytes is multiplied by 8, for example 2 bytes becomes 16.
		/// </summary>
		public static void ReadTiffFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp, int nBytes, PBuffer pImage, long offset) {
            int retCode;
            // The batch path reads without a row stride and is traced as RGB; the display path
            // reads as a DIB with rowStride and is traced as BGR.
            if (isBatch) {
                MiscUtils.TraceMsg("Reading tiff file RGB: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes*8);
                retCode = InteropPM.ReadTiffFile(fileName, 0, w, h, spp, nBytes*8, pImage, offset);
            } else {
                MiscUtils.TraceMsg("Reading tiff file BGR: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes*8);

				retCode = InteropPM.ReadTiffFileAsDib(fileName, 0, w, h, rowStride, spp, nBytes*8, pImage, offset);

            }
        }
        public static PBuffer ReadTiffFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp, int nBytes) {
			PBuffer imageBuffer = null;
			try {
                MiscUtils.TraceMsg("In read tiff file: ib={0}, w={1}, h={2}, rs={3}, nb={4}", isBatch, w, h, rowStride, spp, nBytes);

                // Sized by AllocateImageBuffer, so the layout chosen for isBatch matches the
                // reader picked below.
                imageBuffer = AllocateImageBuffer(isBatch, w, h, rowStride, spp, nBytes);
				MiscUtils.TraceMsg("read tiff before pinning");
				MiscUtils.TraceMsg("read tiff after pinning");
                int retCode;
                if (isBatch) {
                    MiscUtils.TraceMsg("Reading tiff file RGB: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes*8);
                    retCode = InteropPM.ReadTiffFile(fileName, 0, w, h, spp, nBytes*8, imageBuffer, 0);
                } else {
                    MiscUtils.TraceMsg("Reading tiff file BGR: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes*8);
                    retCode = InteropPM.ReadTiffFileAsDib(fileName, 0, w, h, rowStride, spp, nBytes*8, imageBuffer, 0);

                }
				MiscUtils.TraceMsg("read tiff after read");
				return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}

        public static void ReadPsdFile(bool isBatch, bool isBgr, string fileName, ImageInfo psdInfo, int rowStride, PBuffer pImage, long offset) {
            // The colour-order flag is inverted: 0 for BGR, 1 for RGB. In batch mode each row is
            // Width x SamplesPerPixel, for example 4000 x 3 = 12000; otherwise rowStride is used.
            int retCode = InteropPM.ReadPsdFile(isBgr?0:1, fileName, psdInfo.InfoBuffer, isBatch?psdInfo.Width*psdInfo.SamplesPerPixel:rowStride, pImage, offset);
        }
		public static PBuffer ReadPsdFile(bool isBatch, bool isBgr, string fileName, ImageInfo psdInfo, int rowStride) {
			PBuffer imageBuffer = null;
			try {
				// Below 32 bits, the bytes per sample come from BitsPerSample/8 (8 gives 1, 16
				// gives 2); a 32-bit PSD gets a flat Width x Height x 4 buffer instead.
				imageBuffer = (psdInfo.BitsPerSample < 32) ?
					AllocateImageBuffer(isBatch, psdInfo.Width, psdInfo.Height, rowStride, psdInfo.SamplesPerPixel, psdInfo.BitsPerSample/8) :
					MemoryManager.AllocOptimal((long)psdInfo.Width * (long)psdInfo.Height * 4, false);

                int retCode = InteropPM.ReadPsdFile(isBgr?0:1, fileName, psdInfo.InfoBuffer, isBatch?psdInfo.Width*psdInfo.SamplesPerPixel:rowStride, imageBuffer, 0);

                return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}

		public static int BgrToRgb(int w, int h, int rowStride, int spp, int bps, PBuffer pImage) {
			return InteropPM.BgrToRgb(w, h, rowStride, spp, bps, pImage);
		}

		public static int CropAndMoveImage(int w, int h, int wIn, int hIn, int offset, int imageIndex, int bps, int bpsOut, int spp, int sppOut, PBuffer pImage, PBuffer pDestination) {
			// The native function takes the two buffers first, so the argument order differs from
			// the wrapper.
			return InteropPM.CropAndMoveImage(pImage, pDestination, w, h, wIn, hIn, offset, imageIndex, bps, bpsOut, spp, sppOut);
		}
		
		// JPEG
		public static int WriteJpeg(string fileName, int quality, int[] infos, int rowStride, byte[] profileBuf,
			int[] exifBuffer, int[] gpsBuffer, int iptcLen, byte[] iptcBuf, int method, float[] tmParam, PBuffer imageBuffer) {

			// Returns the native code unchanged; nothing is checked or thrown here.
			return InteropPM.WriteJpeg(fileName, quality, infos, rowStride, profileBuf, exifBuffer, gpsBuffer,
				iptcLen, iptcBuf, method, tmParam, imageBuffer);
		}

		// TIFF
		public static int Buf2Tif(PBuffer imageBuffer, int[] dimInfos, int rowStride, byte[] profileBuf, 
			int[] exifBuf, int[] gpsBuf, int iptcLen, byte[] iptcBuf, int tmMethod, float[] tmParam,
			int xmpLen, byte[] xmpData, string fileName) {

			int retCode = -1;
            MiscUtils.TraceMsg("In But2Tif");

			// Each input array is dumped to the trace before the write.
			MiscUtils.TraceMsg("dim={0}", MiscUtils.DumpArray(dimInfos));
			MiscUtils.TraceMsg("profile={0}", MiscUtils.DumpArray(profileBuf));
			MiscUtils.TraceMsg("exif={0}", MiscUtils.DumpArray(exifBuf));
			MiscUtils.TraceMsg("gps={0}", MiscUtils.DumpArray(gpsBuf));
			MiscUtils.TraceMsg("iptc={0}", MiscUtils.DumpArray(iptcBuf));
			MiscUtils.TraceMsg("tmparam={0}", MiscUtils.DumpArray(tmParam));

			MiscUtils.TraceMsg("blen={0}, stride={1}, ilen={2}, method={3}, filename={4}", imageBuffer.Length, rowStride, iptcLen, tmMethod, fileName);
				MiscUtils.TraceMsg("ints pinned");

				MiscUtils.TraceMsg("bytes pinned: fileName={0}", fileName);
			    // The XMP array is sent only when xmpLen is positive, otherwise null; the result
			    // code is returned to the caller without a check.
			    retCode = InteropPM.Buf2Tif(imageBuffer, dimInfos, rowStride, profileBuf, exifBuf, gpsBuf, iptcLen, iptcBuf, tmMethod, tmParam, xmpLen, xmpLen>0?xmpData:null, fileName);
			    
				MiscUtils.TraceMsg("ret={0}", retCode);
            MiscUtils.TraceMsg("OutBut2Tif");
			
			return retCode;
		}

		// Diagnostic BMP files
		public static int WriteBmp(string fileName, int w, int h, int rowStride, int spp, int bps, PBuffer imageBuffer) {
			// Thin pass-through; the return code is not inspected.
			return InteropPM.WriteBmp(fileName, w, h, rowStride, spp, bps, imageBuffer);
		}

		public static int GetProfileName(int profileLen, byte[] profileBuf, byte[] profileName32) {
			// Pass-through; profileName32 is the caller's output array.
			return InteropPM.GetProfileName(profileLen, profileBuf, profileName32);
		}

		// Radiance RGBE
		public static int WriteRgbe(string fileName, int w, int h, int[] exifBuffer, float[] rgbwCoords, byte[] profileName32, PBuffer imageBuffer) {
			// Pass-through; profileName32 can come from GetProfileName.
			return InteropPM.WriteRgbe(fileName, w, h, exifBuffer, rgbwCoords, profileName32, imageBuffer);
		}
        
		// OpenEXR
		public static int WriteExr(string fileName, int w, int h, int compressionType, PBuffer imageBuffer) {
			// Pass-through with the compression type as given.
			return InteropPM.WriteExr(fileName, w, h, compressionType, imageBuffer);
		}

		// FP-Tiff
		public static int WriteFloatingPointTiff(string fileName, int w, int h, int needNormalise, PBuffer imageBuffer) {
			// needNormalise is forwarded as an int flag.
			return InteropPM.WriteFloatingPointTiff(fileName, w, h, needNormalise, imageBuffer);
		}

		// Misc
		public static int EnhanceRawConvertedImage(int wImage, int hImage, int bps, float rawColorScalingNoHL, PBuffer convertedImage, long offset) {
			// Works on the buffer in place, starting at offset.
			return InteropPM.enhanceRawConvertedImage(wImage, hImage, bps, rawColorScalingNoHL, convertedImage, offset);
		}

		public static PBuffer Average(int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp,
			int bps, int bpsOut, PBuffer imagesBuffer) {
			PBuffer imageBuffer = null;
			try {
				// Display layout (isBatch false) with bytes per sample bpsOut>>3, for example 16
				// bits gives 2.
				imageBuffer = AllocateImageBuffer(false, w, h, outRowStride, spp, bpsOut>>3);

				int retCode = InteropPM.Average(nbImages, w, h, outRowStride, rgb2bgr, spp, bps, bpsOut, imagesBuffer,
					imageBuffer);
				
				if (retCode < 0) {
					// A negative code throws ProcessException; the catch disposes the output
					// buffer.
					throw new ProcessException(retCode);
				}
				return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}

		public static PBuffer HSAuto(int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer imagesBuffer) {
			PBuffer imageBuffer = null;
			PBuffer gradientBuf = null;
			try {
				imageBuffer = AllocateImageBuffer(false, w, h, outRowStride, spp, bpsOut/8);
				// Scratch gradient buffer of w x h x 2 bytes, released in finally whether or not
				// fusion succeeds.
				gradientBuf = MemoryManager.AllocMem((long)w*(long)h*2);

				// The native argument order is bpsIn, bpsOut, spp, unlike the wrapper's spp,
				// bpsIn, bpsOut.
				int retCode = InteropPM.HSAuto(nbImages, w, h, outRowStride, rgb2bgr, bpsIn, bpsOut, spp, gradientBuf, imagesBuffer, imageBuffer);
				
				if (retCode < 0) throw new ProcessException(retCode);
				
				return imageBuffer;
			} catch(Exception) {
				// Only the output buffer is disposed here; the gradient buffer is left to the
				// finally block.
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			} finally {
				if (gradientBuf != null) MemoryManager.FreeMem(gradientBuf);
			}
		}

		public static PBuffer HS2images(int nbImages, int indexImage1, int indexImage2, int w, int h, int rowOut, int rgb2bgr, int bpsIn, int bpsOut, int spp, PBuffer imagesBuffer) {
				PBuffer imageBuffer = null;
				try {
					// Output sized for the display layout with bpsOut/8 bytes per sample.
					imageBuffer = AllocateImageBuffer(false, w, h, rowOut, spp, bpsOut/8);
					
					// Blends only the two images at indexImage1 and indexImage2.
					int retCode = InteropPM.HS2images(nbImages, indexImage1, indexImage2, w, h, rowOut, rgb2bgr, bpsIn, bpsOut, spp, imagesBuffer, imageBuffer);
					
					if (retCode < 0) {
						throw new ProcessException(retCode);
					}
					
					return imageBuffer;
				} catch(Exception) {
					if (imageBuffer != null) imageBuffer.Dispose();
					throw;
				}
			}

		public static PBuffer HSAdjust(QuarevelCallbacks.ProgressCallback callback,
			float[] adjustParam, int nbImages, 
			int w, int h, int outRowStride, 
			int rgb2bgr, int spp, int bpsIn, int bpsOut, 
			PBuffer imagesBuffer, int[] indexFixedExpo, PBuffer ghostMask, bool useScratchDisk, bool isPreview) {
			
			// Base size of the fusion work buffer, scaled below by spp and 2.
			long pyramLen = GetPyramLen2(w, h);

			PBuffer imageBuffer = null;
			PBuffer redmaskBuf = null;
			InteropPMStructs.optim_param_struct optimParams = new InteropPMStructs.optim_param_struct();

			try {
				// A value of 1 in adjustParam[9] turns on the extra mask buffer of w x h x spp x 2
				// bytes; that same slot also selects the mode passed to mem4fusion.
				if (adjustParam[9]==1) {
					redmaskBuf = MemoryManager.AllocMem((long)w*(long)h*spp*2, false);
				}
				
				optimParams.nbProc = RegistryAccess.NumberOfProcessorsToUse;
				// Caps the configured thread count at the machine's processor count.
				if (optimParams.nbProc > RegistryAccess.NumberOfProcessors) optimParams.nbProc = RegistryAccess.NumberOfProcessors;	// Just in case
				optimParams.readFromDisk = useScratchDisk?1:0;
				optimParams.methodType = 0;	// No contrast enhancement
				
				string[] fileNames;
				// Six slots, but only the first three receive temporary names when useScratchDisk
				// is set; the other three stay null.
				fileNames = new string[6];
				
				if(useScratchDisk) {
					for (int k=0; k<3; k++) fileNames[k] = RegistryAccess.GetTemporaryFileName();
				}
				optimParams.sourceFile = fileNames[0]; // OBSOLETE
				optimParams.tempFile0 = null;
				optimParams.tempFile1 = fileNames[1];
				optimParams.tempFile2 = fileNames[2];
				optimParams.tempFile3 = fileNames[3];
				optimParams.tempFile4 = fileNames[4];
				optimParams.tempFile5 = fileNames[5];
				
				InteropPMStructs.dim_param_struct dimParams;
				dimParams.bpsIn = bpsIn;
				dimParams.bpsOut = bpsOut;
				dimParams.hImage = h;
				dimParams.wImage = w;
				dimParams.isBGR = rgb2bgr;
				// Input rows are packed with no padding: w x spp.
				dimParams.rowIn = w*spp;
				dimParams.rowOut = outRowStride;
				dimParams.spp = spp;
				
				dimParams.colorPlanes = 0;
				dimParams.pluginPS = 0;

				int retCode = 0;
				long localM = 0;

				System.IntPtr[] mem = new System.IntPtr[1];
				// The first argument is 1 when adjustParam[9] is 0 and 2 otherwise; mem[0] is read
				// only when the call returns a positive code.
				retCode = InteropPM.mem4fusion((adjustParam[9]==0)?1:2, nbImages, dimParams, 16, 16, mem);
				if(retCode > 0) localM = (long)mem[0];
				// Pyramid space plus native working memory: with pyramLen 1,000,000, spp 3 and
				// localM 0 the buffer is 6,000,000 bytes.
				imageBuffer = MemoryManager.AllocOptimal(pyramLen*spp*2+localM, false);
				retCode = InteropPM.pm_fusion5(optimParams, callback,
					adjustParam, nbImages, dimParams, 16, 16, 0f, null,
					redmaskBuf,
					imagesBuffer, indexFixedExpo, ghostMask, localM, imageBuffer);

				// PS3 : Delete temporary files from disk, if needed
				if(useScratchDisk) {
					// Runs before the result code is examined, so the temporary files are removed
					// even when fusion returned a negative code.
					for (int k=0; k<3; k++) FileUtils.DeleteFile(fileNames[k]);
				}

				if (retCode < 0) throw new ProcessException(retCode);
				// A positive code returns the pyramid buffer as it is; zero means the rows still
				// need converting into the requested stride and bit depth.
				if (retCode == 0) {		// Need to convert pixel resolution
					// Sized as outRowStride x h x bytes per sample (bpsOut>>3).
					PBuffer lpImage = MemoryManager.AllocMem((long)outRowStride*(long)h*(bpsOut>>3));
					InteropPM.copyAndConvertImageRows(w, h, w*spp, outRowStride, spp, bpsOut, 0, imageBuffer, lpImage);
					// The pyramid buffer is freed and the converted buffer is what gets returned.
					imageBuffer.Dispose();
					imageBuffer = lpImage;
				}

				return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			} finally {
				// The mask buffer is freed on every path; imageBuffer is disposed only when an
				// exception escapes.
				if (redmaskBuf != null) MemoryManager.FreeMem(redmaskBuf);
			}
		}

		public static PBuffer HSIntensive(int nbProc, int rMax, float sldCompression, float sldSat, int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer imagesBuffer) {
				PBuffer imageBuffer = null;
				try {
					// Same allocation pattern as the other blends; the native result is not
					// inspected.
					imageBuffer = AllocateImageBuffer(false, w, h, outRowStride, spp, bpsOut/8);

					InteropPM.HSIntensive(nbProc, rMax, sldCompression, sldSat, nbImages, w, h, outRowStride, rgb2bgr, spp, bpsIn, bpsOut, imagesBuffer, imageBuffer);
					
					return imageBuffer;
				} catch(Exception) {
					if (imageBuffer != null) imageBuffer.Dispose();
					throw;
				}
			}

		public static float[] GetXmpParams(string xmpFileName, EToneMappingMethod method) {
			// The length comes from a shared constant, so every XMP parameter array has the same
			// size.
			float[] xmpParams = new float[QuarevelConstants.XmpParamsLength];
			int retCode = InteropPM.ParseXmp(xmpFileName, (int)method, xmpParams);
			if (retCode < 0) {
				// The exception carries the code, the file name and the method number.
				throw new XmpSettingsException(retCode, xmpFileName, (int)method);
			}
			return xmpParams;
		}

		public static float[] GetXmpParams(string xmpFileName, EBlendingType method) {
			float[] xmpParams = new float[QuarevelConstants.XmpParamsLength];
			// Blending types other than these three return an all-zero array without opening the
			// file.
			if (method != EBlendingType.Exposure && method != EBlendingType.ExposureFusion && method != EBlendingType.Average) {
				return xmpParams;
			}
			int retCode = InteropPM.ParseXmp(xmpFileName, (int)method, xmpParams);
			if (retCode < 0) {
				throw new XmpSettingsException(retCode, xmpFileName, (int)method);
			}
			return xmpParams;
		}

		public static float[] GetDefaultXmpParams(int method, int docType) {
			// Any method number not matched below comes back as all zeros.
			float[] curParams = new float[QuarevelConstants.XmpParamsLength];		// EToneMappingMethod
 
			// Case labels mix constants from several enums, so the compiler requires their numeric
			// values to be distinct.
			switch (method) {
				case (int)EToneMappingMethod.Details: {
					// Microcontrast is 40 for LDR, 70 for HDR
					if (docType>0) curParams[1] = 40;
					else curParams[1] = 70;	
					curParams[2] = 46;		// Luminosity threshold
					curParams[3] = 0.25F;
					curParams[5] = 1;		// Smoothing radius
					curParams[16] = 1;		// Strength at 100%
					// (3.2.1) Default for gamma was 1, but since jpegs look blurry with it,
					// changed to 2.
					curParams[7] = 2;		// (3.2.1) Default for gamma was 1, but since jpegs look blurry with it, changed to 2.
					curParams[8] = 50;		// Saturation default 50
					break;
				}
				
				case (int)EToneMappingMethod.Painterly: {
					curParams[0] = 50;		// Painterly
					curParams[2] = 20;
					curParams[3] = 0.6F;
					curParams[4] = 0.25F;
					break;
				}

				case (int)EBlendingType.Average: {
					curParams[8] = 2;
					break;
				}
				
				case (int)EBlendingType.Exposure: {
					curParams[2] = 70;
					break;
				}
				
				case (int)EBlendingType.Contrast:  case (int)EBlendingType.ExposureFusion: {
					curParams[8] = 2;		// Amount of smoothing of the weights w.r.t. image
					curParams[9] = 1;		// Soft Corners
					break;
				}
					
				// These methods keep the all-zero defaults.
				case (int)EToneMappingMethod.Highlights:
					break;
				case (int)ECompressionMethod.SelectedLayer:
					break;
				case (int)ECompressionMethod.Standard:
					break;
			}
			
			return curParams;
		}

		public static float[] GetDefaultXmpParams(int method) {
			// docType 0 selects the second microcontrast branch, giving 70.
			return GetDefaultXmpParams(method, 0);
		}

		public static long[] TM1init(int width, int height, float[] tmParams) {
			// Twenty values that tm_dim fills from the image size and tmParams.
			long[] tmParamsOut = new long[20];

			InteropPM.tm_dim(width, height, tmParams, tmParamsOut);

			return tmParamsOut;
		}

		/// <summary>Insert a new keyword at the end of the Iptc buffer</summary>
		public static byte[] AddIptcKeyword(byte[] iptcBufIn, int bufLenIn, int bufLenOut, string strKeyword) {
			// An unset keyword yields null without calling native code.
			if (!MiscUtils.StringIsSet(strKeyword)) return null;
			// bufLenOut must already allow for the added keyword; the native call writes into this
			// array.
			byte[] iptcBufOut = new byte[bufLenOut];
			int outSize = InteropPM.AddIptcKeyword(bufLenIn, iptcBufIn, strKeyword.Length, strKeyword, iptcBufOut);
			// A zero or negative size from the native call is reported as null.
			if (outSize <= 0) return null;
			return iptcBufOut;
		}

		public static PBuffer GetResizedImage(PhotoImage srcImage, int newWidth, int newHeight) {
			// The new row stride is derived from the new width and the source's samples per pixel.
			return GetResizedImage(srcImage, srcImage.RowStride, newWidth, newHeight, QuarevelLib.CalcRowStride(newWidth, srcImage.SamplesPerPixel));
		}

		public static PBuffer GetResizedImage(PhotoImage srcImage, int inRowStride, int newWidth, int newHeight, int newRowStride) {
			int outRowStride = newRowStride;
			PBuffer imageBuffer = null;
			try {
				// BytesPerPixel is passed as AllocateImageBuffer's bytes-per-sample argument.
				imageBuffer = AllocateImageBuffer(false, newWidth, newHeight, outRowStride, srcImage.SamplesPerPixel, srcImage.BytesPerPixel);
				InteropPM.pm_downsample(srcImage.Width, srcImage.Height, inRowStride, newWidth, newHeight,
					outRowStride, srcImage.SamplesPerPixel, srcImage.BitsPerSample, srcImage.ImageBuffer, 0, imageBuffer, 0);
				return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}

		public static PBuffer GetRotatedLdr(PhotoImage srcImage, int angle) {
			int retCode = -1;

			// Width and height are swapped for the output: a 4000 x 3000 source gives a 3000-wide,
			// 4000-high result.
			int w = srcImage.Height;
			int h = srcImage.Width;
			int bpr = QuarevelLib.CalcRowStride(w, srcImage.SamplesPerPixel);

			PBuffer imageBuffer = null;
			
			try {
				// Row stride for the swapped width times the new height times BytesPerPixel,
				// computed in long.
				imageBuffer = MemoryManager.AllocOptimal((long)bpr*(long)h*srcImage.BytesPerPixel, false);

				retCode = InteropPM.RotateLdr(angle, srcImage.BitsPerSample,
					srcImage.Width, srcImage.Height,
					srcImage.RowStride, srcImage.SamplesPerPixel, bpr, srcImage.ImageBuffer,
					imageBuffer);

				return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}

		public static PBuffer GetRotatedHdr(PhotoImage srcImage, int angle) {
			int retCode = -1;

			int w = srcImage.Height;
			int h = srcImage.Width;
			int bpr = QuarevelLib.CalcRowStride(w, srcImage.SamplesPerPixel);

			PBuffer imageBuffer = null;
			try {
				// Four bytes per pixel for the swapped frame; no row stride is used for HDR data.
				imageBuffer = MemoryManager.AllocOptimal((long)h*(long)w*4, false);

				retCode = InteropPM.RotateHdr(angle, srcImage.Width, srcImage.Height, srcImage.ImageBuffer, imageBuffer);

				return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}

		public static PBuffer GetRotatedBuffer(PhotoImage srcImage, int angle) {
			int retCode = -1;

			int w = srcImage.Height;
			int h = srcImage.Width;
			int bpr = QuarevelLib.CalcRowStride(w, srcImage.SamplesPerPixel);

			PBuffer imageBuffer = null;
			try {
				// Unlike the LDR variant, the size comes from AllocateImageBuffer in display
				// layout.
				imageBuffer = AllocateImageBuffer(false, w, h, bpr, srcImage.SamplesPerPixel, srcImage.BytesPerPixel);

				retCode = InteropPM.pm_rotate(angle, srcImage.Width, srcImage.Height, srcImage.SamplesPerPixel,
					srcImage.BitsPerSample, srcImage.ImageBuffer, 0, imageBuffer, 0);

				return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}

		public static PBuffer GetCroppedImage(PhotoImage srcImage, Rectangle cropRect) {
			// The destination stride is computed from the crop width, not the source width.
			int bpr = QuarevelLib.CalcRowStride(cropRect.Width, srcImage.SamplesPerPixel);

			PBuffer imageBuffer = null;
			try {
				imageBuffer = AllocateImageBuffer(false, cropRect.Width, cropRect.Height, bpr, srcImage.SamplesPerPixel, srcImage.BytesPerPixel);
				// The source rows are addressed with srcImage.RowStride starting at the crop
				// origin (X, Y).
				InteropPM.CropLdr(srcImage.BitsPerSample,
					srcImage.RowStride, cropRect.Width, cropRect.Height, bpr, srcImage.SamplesPerPixel,
					cropRect.X, cropRect.Y, srcImage.ImageBuffer, imageBuffer);
				
				return imageBuffer;
			} catch(Exception) {
				if (imageBuffer != null) imageBuffer.Dispose();
				throw;
			}
		}

		public static PBuffer getUnwrappedImage(int interpMethod, int bps, int width, int height, int spp, int rowStrideIn, int rowStrideOut, PBuffer sourceImage) {
			int retCode = 0;
			// Only 8, 16 and 32 bits are handled; any other depth returns null before allocating.
			if (bps != 8 && bps != 16 && bps != 32) return null;

			long destLen;
			// For LDR the size is rowStrideOut x height x bytes per sample, for example 16 bits
			// gives 2; 32-bit data gets twice the source length.
			if (bps < 32) destLen = (long)rowStrideOut * (long)height * (bps >> 3);
			else destLen = sourceImage.Length * 2;

			PBuffer destImage = null;
			try {
				destImage = MemoryManager.AllocOptimal(destLen, false);
				// 32-bit data goes to the HDR remapper, which takes no strides or spp.
				if (bps == 32) {
					retCode = InteropPM.remap_hdr(interpMethod, width, height, sourceImage, destImage);
				} else {
					retCode = InteropPM.remap_ldr(interpMethod, bps, width, height, rowStrideIn, rowStrideOut, spp, sourceImage, destImage);
				}

				return destImage;
			} catch(Exception) {
				if (destImage != null) destImage.Dispose();
				throw;
			}
		}

		public static float[] GetCamCurve(bool isLinear, EHdrDocumentType docType) {
			int tableLen;
			switch (docType) {
				// 0 not allowed: we'll create NaNs below
				case EHdrDocumentType.Hdr: tableLen = 10; break;		// 0 not allowed: we'll create NaNs below
				case EHdrDocumentType.Ldr16bits: tableLen = 65536; break;
				default: tableLen = 256; break;
			}
			float[] outCurve = new float[tableLen];
			// HDR tables stay all zero; 16-bit and other documents are filled by the native camera
			// curve, linear or not.
			if (docType != EHdrDocumentType.Hdr) {
				InteropPM.CamCurve(isLinear?1:0, outCurve.Length, outCurve);
			}
			return outCurve;
		}

		public static long GetPyramLen(int width, int height) {
			return InteropPM.pyram_len(width, height);
		}

		public static long GetPyramLen2(int width, int height) {
			return InteropPM.pyram_len2(width, height);
		}
#region CorrectCA
		public static int CorrectCA(int w, int h, int bpr, int bps, PBuffer workBuff, PBuffer imageBuff, int debugMode) {
			int retCode = 0;
			
			// Candidate scratch sizes: a full frame at 4 bytes per pixel, and the image's own
			// rows.
			long len32 = (long)w*(long)h*4;
			long len = (long)bpr*(long)h;
			// For depths other than 16 the larger wins: w 1000, h 1000, bpr 3000 at 8 bits gives
			// 3,000,000 < 4,000,000, so 4,000,000 bytes are allocated.
			if (bps != 16 && len < len32) len = len32;

			PBuffer tmpBuff = null;
			try {
				tmpBuff = MemoryManager.AllocMem(len, false);
				retCode = InteropPM.ca_correct(w, h, bpr, bps, workBuff, imageBuff, debugMode, tmpBuff);
				// On success the corrected result, bpr x h bytes, is copied from scratch back over
				// imageBuff, and the copy's code becomes the return value.
				if (retCode >= 0) retCode = InteropPM.CopyMem(tmpBuff, 0, (long)bpr*(long)h, imageBuff, 0);
				else {
					// Out of memory gets its own exception; any other negative code becomes
					// ProcessException.
					if (retCode == (int)EReturnCode.OutOfMemory) throw new OutOfMemoryHdrGenerationReduceCA();
					throw new ProcessException(retCode);
				}
				return retCode;
			} finally {
				// The scratch buffer is freed on both the success and the throwing paths.
				if (tmpBuff != null) MemoryManager.FreeMem(tmpBuff);
			}
		}
		public static int CorrectCA(int w, int h, int bpr, int bps, PBuffer workBuff, PBuffer imageBuff) {
			// Runs with debugMode 0 and a caller-supplied work buffer.
			return CorrectCA(w, h, bpr, bps, workBuff, imageBuff, 0);
		}
		public static int CorrectCA(int w, int h, int bpr, int bps, PBuffer imageBuff) {
			// Allocates the work buffer itself at w x h x 17 bytes and releases it after the
			// correction.
			long workBuffSize = (long)w*(long)h*17;
			PBuffer workBuff = null;
			try {
				workBuff = MemoryManager.AllocMem(workBuffSize, false);
				return CorrectCA(w, h, bpr, bps, workBuff, imageBuff, 0);
			} finally {
				MemoryManager.FreeMem(workBuff);
			}
		}
#endregion
		
		public static int Denoise1(int denoisingType, int w, int h, int rowStride, int spp, int bps, PBuffer imageBuff) {
			// Only 32-bit images are handled; any other depth returns -1 and leaves the buffer
			// untouched.
			if (bps != 32) return -1;
			int retCode = 0;
			long lenLong = (long)w*(long)h*4;
			PBuffer tmpBuff = null;
			try {
				tmpBuff = MemoryManager.AllocMem(lenLong, false);
				retCode = InteropPM.Denoise1(denoisingType, w, h, rowStride, spp, bps, imageBuff, tmpBuff);
				// Unlike CorrectCA, only a positive code counts as success; zero falls into the
				// error branch and throws ProcessException. On success w x h x 4 bytes are copied
				// back into imageBuff.
				if (retCode > 0 ) retCode = InteropPM.CopyMem(tmpBuff, 0, lenLong, imageBuff, 0);
				else {
					// Out of memory is reported with its own exception type.
					if (retCode == (int)EReturnCode.OutOfMemory) throw new OutOfMemoryHdrGenerationReduceNoise();
					throw new ProcessException(retCode);
				}
				return retCode;
			} finally {
				if (tmpBuff != null) MemoryManager.FreeMem(tmpBuff);
			}
		}
#endregion
	}
}
