// Stand-in for the native image engine (InteropPM), which cannot be had here: reading and writing image files, colour profiles, pixel conversions, display, HDR statistics.
// These members throw NotSupportedException until the issue of their job writes them.
using System;

using GarroLio;

namespace AldeFen
{
	public static partial class InteropPM
	{
		public static int ReadRadianceFileWithLoadingInMem(string fileName, int[] dims, PBuffer image)
		{
			throw NotYet("ReadRadianceFileWithLoadingInMem");
		}

		public static void Read_Preview_RGBE(int width, int height, int previewWidth, int previewHeight, string fileName, PBuffer preview)
		{
			throw NotYet("Read_Preview_RGBE");
		}

		public static int ReadExrFile(string fileName, float[] pixDim, PBuffer image)
		{
			throw NotYet("ReadExrFile");
		}

		public static void ReadJpegFile(string fileName, PBuffer image, long offset)
		{
			throw NotYet("ReadJpegFile");
		}

		public static void ReadJpegFileAsDib(string fileName, int rowStride, PBuffer image, long offset)
		{
			throw NotYet("ReadJpegFileAsDib");
		}

		public static int ReadJpgThumbnail(PBuffer jpegData, int length, int pass, int[] width, int[] height, int[] samplesPerPixel, int[] rowStride, PBuffer image)
		{
			throw NotYet("ReadJpgThumbnail");
		}

		public static int ReadTiffFile(string fileName, int page, int width, int height, int spp, int bps, PBuffer image, long offset)
		{
			throw NotYet("ReadTiffFile");
		}

		public static int ReadTiffFileAsDib(string fileName, int page, int width, int height, int rowStride, int spp, int bps, PBuffer image, long offset)
		{
			throw NotYet("ReadTiffFileAsDib");
		}

		public static void GetTiffInfoMac(string fileName, int[] info)
		{
			throw NotYet("GetTiffInfoMac");
		}

		public static int FloatingPointTiff2Rgbe(string fileName, int[] info, float[] pixMin, float[] pixMax, float[] pixAverage, PBuffer image)
		{
			throw NotYet("FloatingPointTiff2Rgbe");
		}

		public static int ReadPsdFile(int isRgb, string fileName, int[] info, int rowStride, PBuffer image, long offset)
		{
			throw NotYet("ReadPsdFile");
		}

		public static int raw_convert(int nbProc, string fileName, int[] convParams, int[] info, int rowOut, int isBgr, int applySrgb, PBuffer image, long offset)
		{
			throw NotYet("raw_convert");
		}

		public static int enhanceRawConvertedImage(int width, int height, int bps, float rawColorScalingNoHL, PBuffer image, long offset)
		{
			throw NotYet("enhanceRawConvertedImage");
		}

		public static int WriteJpeg(string fileName, int quality, int[] info, int rowStride, byte[] profile, int[] exif, int[] gps, int iptcLen, byte[] iptc, int method, float[] tmParams, PBuffer image)
		{
			throw NotYet("WriteJpeg");
		}

		public static int Buf2Tif(PBuffer image, int[] info, int rowStride, byte[] profile, int[] exif, int[] gps, int iptcLen, byte[] iptc, int method, float[] tmParams, int xmpLen, byte[] xmp, string fileName)
		{
			throw NotYet("Buf2Tif");
		}

		public static int WriteBmp(string fileName, int width, int height, int rowStride, int spp, int bps, PBuffer image)
		{
			throw NotYet("WriteBmp");
		}

		public static int WriteRgbe(string fileName, int width, int height, int[] exif, float[] rgbwCoords, byte[] profileName32, PBuffer image)
		{
			throw NotYet("WriteRgbe");
		}

		public static int WriteExr(string fileName, int width, int height, int compressionType, PBuffer image)
		{
			throw NotYet("WriteExr");
		}

		public static int WriteFloatingPointTiff(string fileName, int width, int height, int needNormalise, PBuffer image)
		{
			throw NotYet("WriteFloatingPointTiff");
		}

		public static int AddIptcKeyword(int iptcLenIn, byte[] iptcIn, int keywordLen, string keyword, byte[] iptcOut)
		{
			throw NotYet("AddIptcKeyword");
		}

		public static int wrapMetadata(string sourceFile, string targetFile, string exiftoolPath, string thumbFile, string logFile, string originMeta, int mode)
		{
			throw NotYet("wrapMetadata");
		}

		public static int ExtractColorProfile(string iccFileName, byte[] profile)
		{
			throw NotYet("ExtractColorProfile");
		}

		public static int GetProfileName(int profileLen, byte[] profile, byte[] profileName32)
		{
			throw NotYet("GetProfileName");
		}

		public static int trc_from_profile(byte[] profile, int profileLen, float[] gamma)
		{
			throw NotYet("trc_from_profile");
		}

		public static void transformThruColorProfile(int width, int height, int spp, int rowStride, PBuffer source, PBuffer dest, byte[] profile, int profileLen, string profileName)
		{
			throw NotYet("transformThruColorProfile");
		}

		public static int GetRgbwToMatrix(float[] rgbwCoords, float[] matrix)
		{
			throw NotYet("GetRgbwToMatrix");
		}

		public static int GetInToOutMatrix(float[] inMatrix, float[] inToOutMatrix)
		{
			throw NotYet("GetInToOutMatrix");
		}

		public static int BgrToRgb(int width, int height, int rowStride, int spp, int bps, PBuffer image)
		{
			throw NotYet("BgrToRgb");
		}

		public static void ZoomImage(float ratio, int width, int height, int rowStride, int outWidth, int outHeight, int outRowStride, int spp, int bps, PBuffer source, PBuffer dest)
		{
			throw NotYet("ZoomImage");
		}

		public static void Extract_Preview(int mode, int width, int height, int spp, int rowStride, int outRowStride, int outWidth, int outHeight, PBuffer source, PBuffer dest)
		{
			throw NotYet("Extract_Preview");
		}

		public static int pm_rotate(int angle, int width, int height, int spp, int bps, PBuffer source, long sourceOffset, PBuffer dest, long destOffset)
		{
			throw NotYet("pm_rotate");
		}

		public static int RotateLdr(int angle, int bps, int width, int height, int rowStrideIn, int spp, int rowStrideOut, PBuffer source, PBuffer dest)
		{
			throw NotYet("RotateLdr");
		}

		public static int RotateHdr(int angle, int width, int height, PBuffer source, PBuffer dest)
		{
			throw NotYet("RotateHdr");
		}

		public static void from16to8(int width, int height, int spp, int rowStride, PBuffer image, long offset)
		{
			throw NotYet("from16to8");
		}

		public static void from16to8copy(int width, int height, int spp, int rowStride, PBuffer source, long sourceOffset, PBuffer dest, long destOffset)
		{
			throw NotYet("from16to8copy");
		}

		public static void apply_srgb_curve(int nbProc, int quality, int width, int height, int spp, int bps, int rowStride, PBuffer image)
		{
			throw NotYet("apply_srgb_curve");
		}

		public static void apply_srgb_curve(int nbProc, int quality, int width, int height, int spp, int bps, int rowStride, PBuffer image, long offset)
		{
			throw NotYet("apply_srgb_curve");
		}

		public static void adjustImageLevels(int nbProc, int width, int height, int spp, int sppIn, int sppOut, int rowStrideIn, int rowStrideOut, int bpsIn, int bpsOut, int mode, int blackPoint, int whitePoint, float gamma, int saturation, PBuffer source, PBuffer dest)
		{
			throw NotYet("adjustImageLevels");
		}

		public static void ReproduceRgbe(int width, int height, int rowStride, float pixAverage, PBuffer source, PBuffer dest)
		{
			throw NotYet("ReproduceRgbe");
		}

		public static void createDibDrawableBitmap(int width, int height, int rowStrideIn, int rowStrideOut, int spp, int bps, float exposure, float[] scalingRatios, float[] exponentsOfTwo, byte[] profile, int profileLen, string displayProfileName, PBuffer source, PBuffer dest)
		{
			throw NotYet("createDibDrawableBitmap");
		}

		public static void CopyScaledBitmapFromBufferOptimized(int drawWidth, int drawHeight, int width, int height, int rowStrideOut, int rowStrideIn, int spp, int bps, int fromX, int fromY, int toX, int toY, float factor, float exposure, PBuffer dest, PBuffer source, float[] scalingRatios, float[] exponentsOfTwo, byte[] profile, int profileLen, string displayProfileName)
		{
			throw NotYet("CopyScaledBitmapFromBufferOptimized");
		}

		public static int GetHdrMinMax(int width, int height, PBuffer image, long offset, float[] pixDim)
		{
			throw NotYet("GetHdrMinMax");
		}

		public static int GetHdrHistogram(int width, int height, PBuffer image, float[] pixDim, int[] histogram)
		{
			throw NotYet("GetHdrHistogram");
		}

		public static int GetInfoHdrHisto(float[] pixDim, int bps, int[] histogram, float[] histoInfo)
		{
			throw NotYet("GetInfoHdrHisto");
		}
	}
}
