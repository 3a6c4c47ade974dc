/*
 * Turns one raw source image into NumExposures 8-bit exposures through one native call. The
 * constructor puts the source in OutputPhotos and prepares PhotoImage slots in InputPhotos that
 * copy its metadata. ProcessPhoto then reads from OutputPhotos[0] and fills one shared buffer with
 * all exposures. It then picks a reduced size, requests a preview buffer, writes the full buffer
 * out and disposes it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;
using AldeFen;
using AldeFen.Processing;

namespace AldeFen.Processing
{
	public class RawExposureGenerator : PhotoProcessor
	{
		/// <summary>
		/// Number of exposures produced; it sets both the InputPhotos count and the multiplier on
		/// the shared buffer size.
		/// </summary>
		private const int NumExposures = 4;
		private const float EnhanceBlackPointPct = 20.0f;
		private const float EnhanceWhitePointPct = 100.0f;
		private const float EnhanceGamma = 1.7f;
		private const float EnhanceSaturationPct = 130.0f;
		/// <summary>
		/// Upper bound on w when the low-resolution size is chosen in ProcessPhoto.
		/// </summary>
		private const int LowResMaxWidth = 3000;

		public RawExposureGenerator(PhotoImage rawSource) : base()
		{
			OutputPhotos = new PhotoImage[] {rawSource};
			
			useGlobalBuffer = true;
			DisposeInput = false;
			DisposeOutput = false;

			LoadImagesRequired = false;

			bpsOut = rawSource.BitsPerSample;
			bpsIn  = 8;
			
			InputPhotos = new PhotoImage[NumExposures];
			// Each slot copies the source's metadata but is marked 8-bit and linked to the shared
			// buffer through GlobalIndex i.
			for (int i = 0; i < InputPhotos.Length; i++)
			{
				InputPhotos[i] =  new PhotoImage(rawSource);
				InputPhotos[i].BitsPerSample = 8;
				InputPhotos[i].Info = rawSource.Info;
				InputPhotos[i].LensInfo = rawSource.LensInfo;
				InputPhotos[i].Flip = rawSource.Flip;
				InputPhotos[i].ExifBuffer = rawSource.ExifBuffer;
				InputPhotos[i].IptcBuffer = rawSource.IptcBuffer;
				InputPhotos[i].IptcLen = rawSource.IptcLen;
				InputPhotos[i].GpsBuffer = rawSource.GpsBuffer;
				InputPhotos[i].GlobalImageBuffer = imagesBuffer;
				InputPhotos[i].GlobalIndex = i;
				InputPhotos[i].FileName = rawSource.FileName;
			}
			UseGlobalBuffer = true;
			
			SetImageProperties();
		}

		/// <summary>
		/// Returns 1 without reading any files, since the exposures are produced in memory by
		/// ProcessPhoto.
		/// </summary>
		protected override int LoadImages(bool keepIndividualBuffers)
		{
			return 1;
		}
		
		protected override void ProcessPhoto()
		{
			ProgressMeter.SetProgress(LocalText.TextTxtGenerateExposures, 0, 100);

			PhotoImage inputImg = OutputPhotos[0];
			// Sizes the shared buffer for all exposures at the source depth, halved for a 16-bit
			// source since the outputs are 8-bit; e.g. a 1,000-byte 16-bit source gives 4,000 then
			// 2,000 bytes, 500 per exposure.
			long bufferLen = inputImg.ImageBuffer.Length * (long)NumExposures;
			int bpsOutTemp = inputImg.BitsPerSample;
			int bpsInTemp = bpsOutTemp;
			if (inputImg.BitsPerSample == 16)
			{
				bpsInTemp = 8;
				bufferLen /= 2;
			}
			imagesBuffer = MemoryManager.AllocMem(bufferLen, false);

#region ------- Generate raw images -------
			int numProcessors = RegistryAccess.NumberOfProcessorsToUse;
			// Clamps the configured count to the number reported by
			// RegistryAccess.NumberOfProcessors.
			if (numProcessors > RegistryAccess.NumberOfProcessors)
				numProcessors = RegistryAccess.NumberOfProcessors;
			
			int ret = InteropPM.createFakeExposures(numProcessors, inputImg.Width, inputImg.Height, inputImg.SamplesPerPixel,
			                                        1, inputImg.RowStride, bpsOutTemp, bpsInTemp, 
			                                        EnhanceBlackPointPct, EnhanceWhitePointPct, EnhanceGamma, EnhanceSaturationPct,
			                                        inputImg.ImageBuffer, imagesBuffer,
			                                        new GarroLio.QuarevelCallbacks.ProgressCallback(ProgressCallback));
			// An out-of-memory code becomes OutOfMemoryException and any other negative code
			// becomes ProcessException; zero or positive continues.
			if (ret == (int)EReturnCode.OutOfMemory)
				throw new OutOfMemoryException();
			else if (ret < 0)
				throw new ProcessException(ret);
			
			// Keeps w by h when w is at most LowResMaxWidth; otherwise h is scaled by the same
			// ratio, e.g. w=6000, h=4000 gives 3000 by 2000.
			if (LowResMaxWidth >= w)
				lowResSize = new Size(w, h);
			else
				lowResSize = new Size(LowResMaxWidth, (int)((float)LowResMaxWidth*h/w));
			
			// Requested before the write and dispose calls below, while imagesBuffer still holds
			// the native result.
			lowResImagesBuffer = GetPreviewBigBuffer(lowResSize, false);
			
			WriteBigBufferToDisk();
			DisposeImagesBuffer(true);
			
			lowResImagesBuffer.Reallocate();
#endregion
		}
		
		/// <summary>
		/// Progress callback expects: amount = [0,1] and returns cancel = 0
		/// </summary>
		private void ProgressCallback(float amount, ref int cancel)
		{
			// Turns the native fraction into a percentage capped at 100, e.g. 0.42 gives 42 and
			// 1.3 gives 100; cancel is left untouched.
			ProgressMeter.SetProgress(LocalText.TextTxtGenerateExposures, (int)(amount * 100d > 100d ? 100d : amount * 100d), 100);
		}
	}
}
