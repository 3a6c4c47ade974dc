/*
 * Holds one photo as a pixel buffer plus its header values and metadata arrays (EXIF, GPS, ICC,
 * IPTC, XMP), and moves it between files and memory through native interop calls chosen by format.
 * Loading from a file name runs SetFileInfo first. It guesses the format from the extension,
 * copies the header into width, height, samples and bits, and may recast Tiff as Raw or Tif32 and
 * Psd8 as Psd32; LoadBuffer then dispatches on that format. Pixels sit either in the image's own
 * PBuffer or, when GlobalIndex is zero or more, in a slot of a shared GlobalImageBuffer. Freeing
 * is reference counted through GetNewRef and Dispose.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms ;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using Quarevel.Utils ;
using System.Xml.XPath ;
using System.Xml.Xsl ;
using System.Diagnostics ;
using System.Runtime.InteropServices;
using Microsoft.Win32 ;
using GarroLio ;
using GarroLio.Exceptions;

namespace AldeFen
{
	/// <summary>
	/// Reference counted: a new instance starts with a count of 1, GetNewRef adds one and Dispose
	/// removes one. Only the Dispose call that brings the count to exactly zero frees the buffer
	/// and the metadata arrays, so each holder that got its reference from GetNewRef must call
	/// Dispose once.
	/// </summary>
	public class PhotoImage: IDisposable
	{

		#region [ P r i v a t e ] M e m b e r s 
		/***********************************************************/



		private int w;
		private int h;
		/// <summary>
		/// Samples per pixel. SetFileInfo turns a single-sample header into 3 for every format
		/// except JPEG. The TIFF and PSD imports lower 4 to 3 and 2 to 1 before reading.
		/// </summary>
		private int spp;
		/// <summary>
		/// Bits per sample, 8, 16 or 32 in the paths shown. BytesPerPixel divides it by 8, so 16
		/// gives 2 bytes per sample.
		/// </summary>
		private int bps;

		/// <summary>
		/// Byte count of iccProfile, kept apart from the array. It goes into slot 6 of the save
		/// info, and to GetProfileName and transformThruColorProfile together with the array.
		/// </summary>
		private int profileLen;
		/// <summary>
		/// Byte count of iptcBuffer. AddIptcKeyword replaces it with the length it computes, and
		/// the writers receive it next to the buffer.
		/// </summary>
		private int iptcLen;


		/// <summary>
		/// Written to save info slots 4 and 5. GetSaveInfoBuffer raises any value below 72 to 300
		/// and stores that back here.
		/// </summary>
		private int dpi;
		/// <summary>
		/// Goes to save slot 10 and to GetBinaryMetadata. Rotation decisions use Flip, not this
		/// value.
		/// </summary>
		private int orientation;
		/// <summary>
		/// The loaders and the raw preview compare it with EOrientation.Rotate90CW and Rotate270CW
		/// to decide whether to turn the pixels a quarter turn.
		/// </summary>
		private int flip;

		private int bpsSave; //bps to be used when saving file.

		/// <summary>
		/// Counts successful AddIptcKeyword calls. The JPEG and TIFF writers add the tag keyword
		/// only while it is zero, so once a keyword has been added, later saves do not add it
		/// again. SetFileInfo resets it to 0.
		/// </summary>
		private int keywordAdded;
		private EPhotoImageType pType;
		/// <summary>
		/// ImportFromRaw fills this and outputColorSpace from the registry defaults, and
		/// GetRawBuffer(bool, int) passes both to the raw converter.
		/// </summary>
		private int colorTemperature;
		private EColorProfile outputColorSpace;

		private EImageFormatType imageFormat;
		/// <summary>
		/// LoadBuffer copies imageFormat here before importing. RealFormat reports it only while
		/// the image holds its own buffer, and falls back to ImageFormat otherwise.
		/// </summary>
		private EImageFormatType realType;

		private string photoFileName;

		/// <summary>
		/// WrapMetaData copies metadata from this file into the saved file, and does nothing when
		/// it is null or does not exist.
		/// </summary>
		private string srcMetaFile;

		/// <summary>
		/// The image's own pixels. Rows are RowStride samples apart, unless isBufferFlat is set, in
		/// which case they are Width*SamplesPerPixel apart.
		/// </summary>
		private PBuffer bufImage;

		/// <summary>
		/// LoadBuffer sets it from isBatch, and ReduceBitDepth() reads it to pick the source row
		/// length.
		/// </summary>
		private bool isBufferFlat = false; //row stride = width*spp

		/// <summary>
		/// Header data from QuarevelLib.GetImageFileInfo. SetFileInfo copies most of its fields
		/// into this object, and Dispose disposes it.
		/// </summary>
		private ImageInfo info;

		/// <summary>
		/// When set, 16-bit TIFF, PSD and raw data are reduced to 8 bits right after reading, and
		/// offsets into the shared global buffer are halved to match.
		/// </summary>
		private bool load16As8 = false;

		/// <summary>
		/// Set by the noise and chromatic aberration steps, and exposed read-only through
		/// NoiseHasBeenReduced and CAReductionHasBeenApplied.
		/// </summary>
		private bool denoised;
		private bool caReduced;

		/// <summary>
		/// Optional. ImportFromRaw reports progress through it before the CA and noise steps, and
		/// skips reporting when it is null.
		/// </summary>
		private ProgressNotifier progNotifier = null;


		private object refLock = new object();
		/// <summary>
		/// Starts at 1 for the creator and is changed only while refLock is held.
		/// </summary>
		private int refCount = 1;

		/// <summary>
		/// Embedded XMP, which SetFileInfo copies into a buffer one byte longer than the embedded
		/// length. SaveAsTiff passes it to Buf2Tif together with xmpLen, which is set only through
		/// XmpLen.
		/// </summary>
		private byte[] xmpData;

		private int xmpLen;

		/// <summary>
		/// Holds either the 64-byte settings buffer that SetFileInfo gets from the XMP, or the EXIF
		/// lens info when that step gives nothing. LensInfoString turns it into text.
		/// </summary>
		private byte[] lensInfo;


		/// <summary>
		/// Stays 0 unless ExtractXmp returns 1, 2, 3, 10, 11, 12 or 15. In that case the code is
		/// kept and handed to the JPEG and TIFF writers.
		/// </summary>
		private int processingMethod = 0;
		/// <summary>
		/// Taken from the header. ImportFromHdr builds inToOutMatrix from it when its first entry
		/// is positive, and SaveAsRgbe writes 7 zeros in its place when it is null.
		/// </summary>
		private float[] rgbwCoords;
		/// <summary>
		/// exifBuffer, gpsBuffer, iccProfile and iptcBuffer are header arrays that SetFileInfo
		/// takes from info and hands to the writers. Dispose drops the references.
		/// </summary>
		private int[] exifBuffer;
		private int[] gpsBuffer;
		private byte[] iccProfile;

		private byte[] iptcBuffer;
		/// <summary>
		/// Written into saved files. GetToneMappingSettings substitutes 21 zeros when it is null.
		/// </summary>
		private float[] toneMappingSettings;

		/// <summary>
		/// HDR statistics. PixelDimensions packs them as min, max, average, and the histogram code
		/// reads them through it.
		/// </summary>
		private float pixelMin;
		private float pixelMax;
		private float pixelAverage;

		/// <summary>
		/// Filled by SetHdrHistogram after HDR, EXR, Tif32 and Psd32 loads. GetInfoHdrHisto returns
		/// null while it is null.
		/// </summary>
		private int[] histogram;

		/// <summary>
		/// Ten floats, rebuilt by each ImportFromHdr call.
		/// </summary>
		private float[] inToOutMatrix;

		/// <summary>
		/// Copied from info after a raw conversion. A positive value other than 1.0 makes
		/// ImportFromRaw call EnhanceRawConvertedImage with it.
		/// </summary>
		private float rawColorScalingNoHL;


		/// <summary>
		/// When true, raw conversion and the sRGB curve use EDemosaicingQuality.Fast instead of the
		/// registry setting.
		/// </summary>
		private bool lowQuality = false; //related to quick-preview decoding.

		
		/***********************************************************/
		#endregion
		#region [ P u b l i c ] M e m b e r s 
		/***********************************************************/
		public float PixelMin
		{
			get{return this.pixelMin;}
			set{this.pixelMin = value;}

		}
		public float PixelMax
		{
			get{return this.pixelMax;}
			set{this.pixelMax = value;}

		}

		public float PixelAverage
		{
			get{return this.pixelAverage;}
			set{this.pixelAverage = value;}

		}

		/// <summary>
		/// Bits per pixel: a 16-bit, 3-sample image gives 48.
		/// </summary>
		public int PixelDepth
		{
			get{return this.BitsPerSample * this.SamplesPerPixel;}
		}

		public  EColorProfile OutputColorSpace
		{
			get{return this.outputColorSpace;}
			set{outputColorSpace = value;}

		}

		public  int ColorTemperature
		{
			get{return this.colorTemperature;}
			set{colorTemperature = value;}

		}



		/// <summary>
		/// Returns the same instance, not a copy, after adding one to the reference count. Every
		/// call needs a matching Dispose, or the count never reaches zero and the buffer is never
		/// freed.
		/// </summary>
		public  PhotoImage GetNewRef()
		{
			lock(refLock)
			
			{
				refCount++;
			}

			return this;
		}


		/// <summary>
		/// Counted in samples, not bytes: BytesPerRow multiplies it by BytesPerPixel, and the
		/// 16-bit paths double it. CalcRowStride may pad it beyond Width*SamplesPerPixel, which is
		/// why the JPEG import repacks rows when the two differ.
		/// </summary>
		public  int RowStride
		{
			get{return QuarevelLib.CalcRowStride(this.w, this.spp);}		
		}



		/// <summary>
		/// Unpadded byte size of the pixels. A 4000x3000, 3-sample, 16-bit image gives
		/// 4000*3000*3*2 = 72,000,000. Height is cast to long before the multiplications, so large
		/// images do not overflow int.
		/// </summary>
		public  long ImageStride
		{
			get{return (long)(	this.Width * (long)	this.Height * this.SamplesPerPixel * this.BytesPerPixel		);}		
		}



		public  int Width
		{
			get{return this.w;}		
			set{w = value;}

		}

		public  int Height
		{
			get{return this.h;}		
			set{h = value;}
		}

		public int LongestSide
		{
			get
			{
				return Math.Max(w, h);
				

			}
		}

		/// <summary>
		/// The setter only rewrites the two dimensions and leaves the buffer alone. The rotation
		/// code uses it to swap width and height after the pixels have been turned.
		/// </summary>
		public  Size Size
		{
			get
			{
                return new Size(w, h);

			}
			set
			{
				this.w = value.Width;
				this.h = value.Height;
			}
		}

        /// <summary>
        /// When it is not Size.Empty, GetBoundedImageBufferSize sizes global-buffer slots from it
        /// instead of from the current dimensions, so every slot offset depends on it rather than
        /// on each image's own size.
        /// </summary>
        private Size boundedSize = Size.Empty;


		public  int SamplesPerPixel
		{
			get{return this.spp;	}		
			set{spp = value;}
		}

		public  int BitsPerSample
		{
			get{return bps;}		
			set{bps = value;}
		}

		public  int BitsPerSampleForSave
		{
			get{return bpsSave;}		
			set{bpsSave = value;}
		}



		public  int ProfileLen
		{
			get{return  profileLen;}		
			set{profileLen = value;}
		}


        public int IptcLen
        {
            get { return iptcLen; }
            set { iptcLen = value; }
        }


		public  int KeywordAdded
		{
			get{return  keywordAdded;}		
			set{keywordAdded = value;}
		}

		public  int DPI
		{
			get{return dpi;}		
			set{dpi = value;}
		}

		public  int Orientation
		{
			get{return orientation;}		
			set{orientation = value;}
		}

		public  int Flip
		{
			get{return flip;}		
			set{flip = value;}
		}



		/// <summary>
		/// Despite the name this is bytes per sample: 8 gives 1, 16 gives 2 and 32 gives 4.
		/// </summary>
		public  int BytesPerPixel
		{
			get{return bps/8;}		
		}

		/// <summary>
		/// Row length in bytes: RowStride samples times bytes per sample.
		/// </summary>
		public  int BytesPerRow
		{
			get{return (RowStride * BytesPerPixel);}		
		}


		public  EPhotoImageType PhotoType
		{
			get{return pType;}		
			set{pType = value;}
		}


		public  EImageFormatType ImageFormat
		{
			get{return imageFormat;}		
			set{imageFormat = value;}
		}

		/// <summary>
		/// The setter writes realType, which the getter returns only while HasBuffer is true.
		/// </summary>
		public  EImageFormatType RealFormat
		{
			get{return this.HasBuffer? realType : this.ImageFormat;	}		
			set{realType = value;}
		}


		public  string FileName
		{
			get{return photoFileName;}		
			set{photoFileName = value;}
		}


		public  string SourceImageFileForMetaData
		{
			get{return srcMetaFile;}		
			set{srcMetaFile = value;}
		}

		/// <summary>
		/// ShortFileName, ShortFileNameNoExt and FilePath are recomputed from FileName through
		/// FileUtils on every read.
		/// </summary>
		public  string ShortFileName
		{
			get{
			

			return 	 FileUtils.GetFileOnly(photoFileName);}		
		}


		public  string ShortFileNameNoExt
		{
			get{

				return FileUtils.GetFileWithoutImageExt(photoFileName, false);
			}		

		}


		public  string FilePath
		{
			get{
			
				return FileUtils.GetFilePath(this.photoFileName);
			}
		

		}


		/// <summary>
		/// Assigning disposes the buffer the image holds before storing the new one, so a caller
		/// must not keep using the old PBuffer after replacing it.
		/// </summary>
		public  PBuffer ImageBuffer
		{
			get{return bufImage;}
			set{
				if (this.HasBuffer)
					RemoveBuffer();
				bufImage = value;
			}
		}


		
		/// <summary>
		/// Shared buffer holding several images one after another. GlobalIndex picks this image's
		/// slot.
		/// </summary>
		private PBuffer globalBuffer;

		public  PBuffer GlobalImageBuffer
		{
			get{return this.globalBuffer;}		
			set{globalBuffer = value;}
		}


		/// <summary>
		/// -1 means the image uses its own buffer. At 0 or more, the loaders, SetHdrHistogram,
		/// SetHdrPixelDimensions, UnFlip, ReduceBitDepth and GammaCorrectRAW work at offset
		/// GlobalIndex * GetBoundedImageBufferSize in GlobalImageBuffer.
		/// </summary>
		private int globIndex = -1;

		public  int GlobalIndex
		{
			get{return this.globIndex;}		
			set{globIndex = value;}
		}


	
		/// <summary>
		/// Returns null when there is no buffer; otherwise returns a clone made by MemoryManager,
		/// which belongs to the caller.
		/// </summary>
		public  PBuffer GetImageBufferCopy()
		{
			if(this.bufImage != null)
				return MemoryManager.ClonePBuffer(this.bufImage);
			else return null;

		}








		public  bool IsBufferFlat
		{
			get{return this.isBufferFlat;}		
			set{isBufferFlat = value;}
		}




		public  ImageInfo Info
		{
			get{return info;}		
			set{info = value;}
		}

		public  int[] ExifBuffer
		{
			get{return  exifBuffer;}		
			set{exifBuffer = value;}
		}

		public  int[] GpsBuffer
		{
			get{return  this.gpsBuffer;}		
			set{gpsBuffer = value;}
		}

		public  byte[] IccProfile
		{
			get{return this.iccProfile;}		
			set{iccProfile = value;}
		}






		public  byte[] IptcBuffer
		{
			get{return this.iptcBuffer;}		
			set{iptcBuffer = value;}
		}




		public  float[] ToneMappingSettings
		{
			get{return this.toneMappingSettings;}		
			set{toneMappingSettings = value;}
		}




		/// <summary>
		/// The getter builds a new 3-element array on every read, so changing that array does not
		/// change the image. The setter reads the first three elements and needs at least that
		/// many.
		/// </summary>
		public  float[] PixelDimensions
		{
			get
			{
				float[] pd = new float[3];

				pd[0] = this.pixelMin;
				pd[1] = this.pixelMax;
				pd[2] = this.pixelAverage;

				return pd;
			}
			
			set
			{
				this.pixelMin = value[0];
				this.pixelMax = value[1];
				this.pixelAverage = value[2];

			}
		}




		/// <summary>
		/// Looks only at the image's own buffer; an image stored in a global-buffer slot reports
		/// false.
		/// </summary>
		public  bool HasBuffer
		{
			get{return (this.ImageBuffer != null ); }		
		}




		/// <summary>
		/// Only these four formats count as HDR. Raw is not among them, so IsLdr is true for raw
		/// images.
		/// </summary>
		public  bool IsHdr
		{
			get{return (	this.imageFormat == EImageFormatType.Hdr || 
				this.imageFormat == EImageFormatType.Exr || 
				this.imageFormat == EImageFormatType.Tif32 || 
				this.imageFormat == EImageFormatType.Psd32	);}		
		}


		/// <summary>
		/// True for 8, 16 and 32 bits per sample, and false for any other depth.
		/// </summary>
		public  bool IsToneMappable
		{
			get{return (	this.BitsPerSample == 32  || 
				this.BitsPerSample == 16 || 
				this.BitsPerSample == 8	);}	
		}

		public  bool IsLdr
		{
			get{return (	!this.IsHdr		);}		
		}


		public  bool IsPseudoHdr
		{
			get{return (	this.imageFormat == EImageFormatType.Raw		);}	
		}

		public  bool IsRaw
		{
			get{return (	this.imageFormat == EImageFormatType.Raw		);}		
		}

		public  bool IsPureHdr
		{
			get{return (	this.IsHdr && !IsPseudoHdr	);}	
		}

		public  bool IsVertical
		{
			get{return (	this.Height > this.Width	);}	
		}

		public  bool IsHorizontal
		{
			get{return (	!this.IsVertical);}	
		}

		public  bool IsLowQualityRaw
		{
			get{return lowQuality;}
			set{lowQuality = value;}
		}		

		private	bool	loadRAWWithoutGammaCorrection = false;

		public  bool LoadRAWWithoutGammaCorrection
		{
			get{return loadRAWWithoutGammaCorrection;}
			set{loadRAWWithoutGammaCorrection = value;}
		}		
		


		/// <summary>
		/// True only for raw images that use their own buffer, meaning GlobalIndex is below zero.
		/// It is passed to the raw conversions as the highlight recovery flag.
		/// </summary>
		public bool RAWHighlightRecovery
		{
			get
			{
				return this.GlobalIndex < 0	&&	this.IsRaw;
			}

		}



		/// <summary>
		/// Asks the native code for medians of bufImage and returns the first value, so the image
		/// must hold its own buffer.
		/// </summary>
		public  int ImageMedian
		{
			get
			{
				int[] medians = InteropWrapper.GetImageMedian(1, w, h, RowStride, spp, bps, bufImage);

				return medians[0];

			}		
		}


        /// <summary>
        /// Whole megapixels, rounded down: 6000x4000 gives 24, and 1999x500 gives 0. The long casts
        /// keep products above the int range correct.
        /// </summary>
        public int MegaPixels
        {
            get
            {
                return (int)((((long)w) * ((long)h)) / 1000000);
            }
            

        }



		/// <summary>
		/// All conditions must hold: at least the registry's megapixel trigger, 8, 16 or 32 bits
		/// per sample, and a format other than Raw, Exr, Psd32 or Tif32.
		/// </summary>
		public  bool IsLargeFile
		{
			get{
				return	this.MegaPixels >= RegistryAccess.LargeFileTriggerMP	&&
					this.IsToneMappable 	&&
					!this.IsRaw	&&	
					this.ImageFormat != EImageFormatType.Exr	&&	
					this.ImageFormat != EImageFormatType.Psd32	&&	
					this.ImageFormat != EImageFormatType.Tif32	;		
			}
		}

		/// <summary>
		/// 32 bits maps to Radiance, 16 to Cuvette, and every other depth to Pixel.
		/// </summary>
		public  EHdrDocumentType DocumentType
		{
			get{

				return	this.BitsPerSample == 32? EHdrDocumentType.Radiance	:  this.BitsPerSample == 16? EHdrDocumentType.Cuvette	: EHdrDocumentType.Pixel		; 


			}		
		}

		

		public  int[] Histogram
		{
			get{return this.histogram;}		
		}

		public  bool Load16As8
		{
			get{return this.load16As8;}		
			set{load16As8 = value;}
		}



		public  bool NoiseHasBeenReduced
		{
			get{return this.denoised;}		
		}

		public  bool CAReductionHasBeenApplied
		{
			get{return this.caReduced;}		
		}






		public  ProgressNotifier NotifierForProgress
		{
			get{return this.progNotifier;}		
			set{this.progNotifier = value;}
		}


        public Size BoundedSize
        {
            get { return this.boundedSize; }
            set { this.boundedSize = value; }
        }


		public  int ProcessingMethod 
		{
			
			
			get{return processingMethod;}		
			set{processingMethod = value;}
		}


		public  byte[] XmpData 
		{
			get{return this.xmpData;}		
			set{xmpData = value;}
		}

		public  int XmpLen 
		{
			get{return xmpLen;}		
			set{xmpLen = value;}
		}


		public  byte[] LensInfo 
		{
			get{return lensInfo;}		
			set{lensInfo = value;}
		}


		public  string LensInfoString 
		{
			get{return MiscUtils.GetStringFromArrayOfChar8(this.lensInfo);}		

		}





        /// <summary>
        /// When true, an own-buffer raw conversion is given RowStride, and the 16-to-8 reduction
        /// after it uses RowStride. When false, 0 is passed and rows are taken as
        /// Width*SamplesPerPixel.
        /// </summary>
        private  bool fillRawsRowStride = true;

        public  bool RawConvertFillsRowStride
        {
            get{return fillRawsRowStride;}
            set{fillRawsRowStride = value;}
        }





		/***********************************************************/
		#endregion
		#region [ P u b l i c ] M e t h o d s
		/***********************************************************/
		public PhotoImage(int w, int h, int spp, int bps, EImageFormatType format, EPhotoImageType type)
		{
			// Sets only geometry, format and type. No file is read and no buffer is allocated, so
			// callers assign ImageBuffer themselves.
			this.w = w;
			this.h = h;
			this.spp = spp;
			this.bps = bps;
			this.imageFormat = format;
			this.pType = type;
		}


		/// <summary>
		/// Picks Jpeg for 8 bits per sample and Tiff for any other depth.
		/// </summary>
		public PhotoImage(int w, int h, int spp, int bps): this( w,  h,  spp, bps, bps==8?EImageFormatType.Jpeg:EImageFormatType.Tiff , EPhotoImageType.Normal)
		{
		}


		/// <summary>
		/// Copies geometry, format and type only; the new image has no buffer, metadata or file
		/// name.
		/// </summary>
		public PhotoImage(PhotoImage srcImage): this(srcImage.Width, srcImage.Height, srcImage.SamplesPerPixel, srcImage.BitsPerSample , srcImage.ImageFormat, srcImage.PhotoType)
		{
		}




		/// <summary>
		/// SetFileInfo must run before LoadBuffer, because the import methods read the format,
		/// dimensions, samples and bits it sets. With loadBuffer false only the header is read,
		/// which lets GetLowQualityRaw set a flag before loading.
		/// </summary>
		public PhotoImage(string photoFileName, bool loadBuffer)
		{		
			this.pType = EPhotoImageType.Normal;

			this.photoFileName =  photoFileName;

			MiscUtils.TraceMsg("About to load image {0}", this.photoFileName	);

			this.SetFileInfo();
			MiscUtils.TraceMsg( "Info looaded for {0}", photoFileName	);

			if (loadBuffer)
				this.LoadBuffer();

			MiscUtils.TraceMsg( "PhotoImage {0} loaded", photoFileName		);
		}


		public PhotoImage(string photoFileName)
			:this(photoFileName, true)
		{
		}




		/// <summary>
		/// Dispatches on ImageFormat. Bmp and Unknown throw, and any value not listed leaves the
		/// buffer untouched. isBatch selects the packed row layout and is passed on to the
		/// importers that take it.
		/// </summary>
		public  void LoadBuffer(bool isBatch, int nbImages)
		{
			MemoryManager.ClearMemAddressSpace();

			isBufferFlat = isBatch; //row stride == spp*w

			// Recorded before importing, so RealFormat reports the format the buffer was read as
			// even if ImageFormat changes later.
			this.realType = this.imageFormat;

			
			MiscUtils.TraceMsg ("About to load buff w={0}, h={1}, spp={2} bps={3}", Width, Height, SamplesPerPixel, BitsPerSample);
			switch(imageFormat)
			{

				case EImageFormatType.Bmp :
					this.ImportFromBmp(isBatch);
					break;

				case EImageFormatType.Exr :
					this.ImportFromExr();
					break;

				case EImageFormatType.Hdr :
					this.ImportFromHdr();
					break;
				case EImageFormatType.Jpeg :
					this.ImportFromJpeg(isBatch);
					break;

				case EImageFormatType.Psd8 :
				case EImageFormatType.Psd32	:
					this.ImportFromPsd(isBatch);
					break;

				case EImageFormatType.Raw :
					this.ImportFromRaw(isBatch);
					break;

				case EImageFormatType.Tiff :
					this.ImportFromTiff(isBatch);
					break;


				case EImageFormatType.Tif32 :
					this.ImportFromTif32();
					break;

				case EImageFormatType.Unknown :
					this.ImportFromUnknown();
					break;

			}

		}


		public  void LoadBuffer(bool isBatch)
		{
			this.LoadBuffer(isBatch, 1);

		}

		public  void LoadBuffer()
		{
			this.LoadBuffer(false);
		}

		/// <summary>
		/// The no-argument overload passes true, so it assumes the batch layout.
		/// </summary>
		public  long GetImageBufferSize(bool isBatch)
		{		
			return QuarevelLib.GetImageBufferSize(isBatch, Width, h, RowStride, spp, BytesPerPixel);

		}

		public  long GetImageBufferSize(){ return this.GetImageBufferSize(true);		}

        /// <summary>
        /// Uses boundedSize when it is set, else the current size. With boundedSize 4000x3000 and a
        /// 3000x2000 image, the slot is sized for 4000x3000, though RowStride still comes from the
        /// current width.
        /// </summary>
        public long GetBoundedImageBufferSize(bool isBatch)
        {
            return QuarevelLib.GetImageBufferSize(isBatch, this.boundedSize != Size.Empty?  this.boundedSize.Width : Width , 
                this.boundedSize != Size.Empty ? this.boundedSize.Height: h, RowStride, spp, BytesPerPixel);

        }

        public long GetBoundedImageBufferSize(){ return this.GetBoundedImageBufferSize(true);		}





		/***********************************************************/
		#endregion
		#region [ P r i v a t e ] M e t h o d s
		/***********************************************************/


		

		private void ImportFromJpeg( bool isBatch )
		{
            // Global-buffer path: decodes straight into this image's slot, and skips the rotation
            // and grayscale expansion done for an own buffer.
            if (this.GlobalIndex >= 0)
            {
                // Slot offset: with GlobalIndex 2 and a bounded size of 36,000,000 bytes, the
                // image starts at byte 72,000,000.
                long offsetGlob = GlobalIndex * this.GetBoundedImageBufferSize(isBatch);
                InteropWrapper.ReadJpegFile(isBatch, this.photoFileName, w, h, RowStride, spp, this.globalBuffer, offsetGlob);
            }
            else
            {
                // Frees any earlier buffer before the decoder allocates the new one.
                if (this.HasBuffer)
                    RemoveBuffer();

                this.bufImage = InteropWrapper.ReadJpegFile( isBatch, this.photoFileName, w, h, RowStride, spp );

                // Only quarter turns are applied here. After rotation the size is swapped so that
                // Width and Height describe the rotated pixels, and assigning ImageBuffer disposes
                // the unrotated buffer.
                bool mustRotateLDR = (this.Flip == EOrientation.Rotate270CW)  || (this.Flip == EOrientation.Rotate90CW);

                if (mustRotateLDR)
                {
                    PBuffer rotated = InteropWrapper.GetRotatedLdr(this, Flip == EOrientation.Rotate270CW ? 270 : 90);
                    this.ImageBuffer = rotated;
                    Size = new Size (Height, Width);
                }

                
                // Grayscale JPEGs are widened to three samples in three steps. Padded rows are
                // repacked to Width*info.SamplesPerPixel, CropAndMoveImage copies each sample into
                // a Width*3 buffer, and rows are padded back to CalcRowStride for three samples.
                // Each ImageBuffer assignment disposes the buffer before it.
                if (this.bufImage != null && this.spp == 1 )
                {
                    int oldStride = QuarevelLib.CalcRowStride(Width, spp);
                    int newStride = Width * info.SamplesPerPixel;
                    PBuffer newBuf;

                    if (newStride != oldStride)
                    {
                        newBuf = MemoryManager.AllocMem(newStride * (long)h);
                        InteropPM.copyAndConvertImageRows(this.w, this.h, oldStride, newStride, this.spp, 8, 0, bufImage, newBuf);
                        ImageBuffer = newBuf;
                    }


                    newStride = Width * 3;

                    PBuffer dump = MemoryManager.AllocOptimal(newStride * (long)Height, false);

                    InteropPM.CropAndMoveImage(bufImage, dump, w, h, Width, Height, 0, 0, BitsPerSample, BitsPerSample, SamplesPerPixel, 3);
                    // Set before the strides below are recomputed, so that they use three samples.
                    this.SamplesPerPixel = 3;

                    this.ImageBuffer = dump;

                    // The buffer from CropAndMoveImage is packed, so the old stride is Width*3. It
                    // is repadded only if CalcRowStride gives a different value.
                    oldStride = Width * spp;
                    newStride = QuarevelLib.CalcRowStride(Width, spp);

                    if (newStride != oldStride)
                    {
                        newBuf = MemoryManager.AllocMem(newStride * (long)h);
                        InteropPM.copyAndConvertImageRows(this.w, this.h, oldStride, newStride, this.spp, 8, 0, bufImage, newBuf);
                        ImageBuffer = newBuf;
                    }


                }



            }

		}



		private	void ImportFromTiff( bool isBatch )
		{

			if (spp == 4 || spp ==2)//4 not supported anymore: handled in IP independently for CMYK 
				spp--;

			if (this.GlobalIndex >= 0)
			{
				long offsetGlob = GlobalIndex * this.GetBoundedImageBufferSize(isBatch);

                // Slots are sized for 16 bits, but after reduction the data is 8-bit, so the
                // offset is halved: a 48,000,000-byte slot at index 1 starts at 24,000,000.
                // ReduceBitDepth(bool, int) halves its offset the same way.
                if (this.Load16As8)
                    offsetGlob /= 2;
                

				InteropWrapper.ReadTiffFile(
					isBatch, 
					this.FileName, 
					w, h, RowStride, spp, BytesPerPixel, 
					this.globalBuffer, 
					offsetGlob); // row stride in output double size when loading 16-bit images as 8-bit
			}
			else
			{
				if (this.HasBuffer)
					RemoveBuffer();

				this.bufImage = InteropWrapper.ReadTiffFile(isBatch, this.FileName, w, h, RowStride, spp, BytesPerPixel); //RowStride is only
                                                    // used for CMYK fix, not CMYK TIF have RowStride == Width
			}

            // The reduction follows the read in both paths, works in place, and then sets bits per
            // sample to 8.
            if (this.Load16As8)
                this.ReduceBitDepth(isBatch, 8);


		}



		private void ImportFromPsd( bool isBatch )
		{
			// Same sample adjustment as the TIFF import: 4 becomes 3 and 2 becomes 1.
			if (spp == 4 || spp ==2)
				spp--;

			if (this.GlobalIndex >= 0)
			{
				long offsetGlob = GlobalIndex * this.GetBoundedImageBufferSize(isBatch);

                if (this.Load16As8)
                    offsetGlob /= 2;
                

				// The second flag is always the negation of isBatch.
				InteropWrapper.ReadPsdFile(isBatch, !isBatch, this.photoFileName, this.Info, RowStride, globalBuffer, offsetGlob);
			}
			else
			{
				if (this.HasBuffer)
					RemoveBuffer();

				this.bufImage = InteropWrapper.ReadPsdFile(isBatch, !isBatch, this.photoFileName, this.Info, RowStride);
			}

            // Psd8 needs only the optional 16-to-8 reduction. Psd32 gets HDR statistics, with
            // SetHdrPixelDimensions first because SetHdrHistogram reads PixelDimensions.
            if (this.ImageFormat == EImageFormatType.Psd8)
            {
                if (this.Load16As8)
                    this.ReduceBitDepth(isBatch, 8);
            }else
            {
				
				this.SetHdrPixelDimensions();
				this.SetHdrHistogram();
            }


		}

		private void ImportFromBmp( bool isBatch )
		{
			throw new NotImplementedException("Loading from BMP is no longer supported");


		}
		

		private void ImportFromHdr()
		{
			if (this.HasBuffer)
				RemoveBuffer();

			// Assigned through the property, which RemoveBuffer has just left empty.
			this.ImageBuffer = InteropWrapper.GetHdrImage(this.FileName, this.w, this.Height);

			// Statistics come first, then the histogram, which reads them.
			this.SetHdrPixelDimensions();
			this.SetHdrHistogram();

			// The matrix starts as ten zeros. It is filled only when rgbwCoords exists with a
			// positive first entry and GetRgbwToMatrix returns a positive result.
			this.inToOutMatrix = new float[10];

			int res;

			float[] inMatrix = new float[10];

			if (this.rgbwCoords != null && this.rgbwCoords[0] > 0)
			{
				res = InteropPM.GetRgbwToMatrix(this.rgbwCoords, inMatrix);
				
				if (res > 0)
					res = InteropPM.GetInToOutMatrix(inMatrix, this.inToOutMatrix);
				
			}

			// Element 0 is reset to 0 on both paths, whatever the native calls wrote there.
			this.inToOutMatrix[0] = 0;
		}




		private void ImportFromExr()
		{
			if (this.HasBuffer)
				RemoveBuffer();

			// Four bytes per pixel, with the long cast keeping Width*Height*4 from overflowing
			// int. The native call fills the buffer and returns min, max and average, which are
			// stored through PixelDimensions.
			this.bufImage = MemoryManager.AllocOptimal((long) Width *Height*4, false);
			this.PixelDimensions = InteropWrapper.GetExrPixelDimensionsAndBuffer(this.FileName, this.ImageBuffer);
			this.SetHdrHistogram();

		}

		private void ImportFromTif32()
		{
			if (this.HasBuffer)
				RemoveBuffer();
			int 	res;
			// Single-element arrays let the native call return min, max and average.
			float[] pmin  = new float[1], pmax = new float[1], pave = new float[1];
			PBuffer buf = null;

			try
			{
				int[]	info		= new int[20];

				// Reads the TIFF header into a 20-int array, which FloatingPointTiff2Rgbe then
				// consumes.
				InteropPM.GetTiffInfoMac(this.FileName, info);
			
				buf = MemoryManager.AllocOptimal(this.Width*Height*4, false);
				res = InteropPM.FloatingPointTiff2Rgbe(this.FileName, info, pmin, pmax, pave, buf);

				// A negative result becomes a CantOpenHdrException carrying that code. The catch
				// below disposes buf before rethrowing, so a failed read leaves no buffer
				// attached.
				if (res < 0)
					throw new CantOpenHdrException(res,  CantOpenHdrException.ExceptionLocation.None);
		

				this.ImageBuffer = buf;
				this.PixelMin = pmin[0];
				this.PixelMax = pmax[0];
				this.PixelAverage = pave[0];
			}catch(Exception ex)
			{
				if (buf != null)
					buf.Dispose();

				throw;
			}

			// Runs only after a successful read, once the statistics are set.
			this.SetHdrHistogram();
		}



		/// <summary>
		/// Converts the raw file either into a new buffer, which is returned and owned by the
		/// caller, or into the global slot, in which case null is returned. On any exception the
		/// new buffer is disposed and the exception rethrown.
		/// </summary>
		public  PBuffer GetRawBuffer(bool isBatch, int conversionType, int outColorSpace, int colorTemperature)
		{
			DateTime start = DateTime.Now;

            PBuffer rawBuf = null;
            
            try{


                if (this.GlobalIndex >= 0)
                {
                    // The bounded size is taken for the batch layout, and halved when loading 16
                    // bits as 8, as in the other loaders.
                    long offSetGlobal = GlobalIndex * this.GetBoundedImageBufferSize(true);
                    if (this.Load16As8)
                        offSetGlobal /= 2;

                    MiscUtils.TraceMsg("<*<*<*<*<*Raw Start Offset is: {0} ({1})>*>*>*>*>*", offSetGlobal, this.GlobalIndex);

                    InteropWrapper.RawConvert(
                        this.FileName, 
                        conversionType, 
                        this.RAWHighlightRecovery, 
                        outColorSpace , colorTemperature, 
                        this.info.InfoBuffer,
                        0, 
                        !isBatch, 
                        true, //must use rowstride 
                        this.GlobalImageBuffer, offSetGlobal );
                    
                }else
                {
                    // Room for eight bytes per pixel at the larger of XResolution*YResolution and
                    // Width*Height. For example, 6000x4000 needs 6000*4000*4*2 = 192,000,000
                    // bytes.
                    long totalSize = Math.Max((long)this.info.XResolution * this.info.YResolution *4*2, (long)info.Width*info.Height*4*2);

                    rawBuf = MemoryManager.AllocOptimal(totalSize, false);

                    // The info array is copied so that zeroing slots 4 to 8 below does not change
                    // info.InfoBuffer.
                    int[] rawInfo = new int[this.info.InfoBuffer.Length];

                    Array.Copy(this.info.InfoBuffer, rawInfo, rawInfo.Length);

                    //do not want to use uninitialized value, as it crashes
                    //when loading image taken by Canon 5D
                    rawInfo[4]  = rawInfo[5] = rawInfo[6] = rawInfo[7] = rawInfo[8] = 0;
                    
                    // 0 makes the converter pack rows; RowStride is passed only when
                    // RawConvertFillsRowStride is set.
                    int rowStride = this.GlobalIndex < 0 && this.RawConvertFillsRowStride? this.RowStride : 0;


                    InteropWrapper.RawConvert(
                        this.FileName, 
                        conversionType, 
                        this.RAWHighlightRecovery, 
                        outColorSpace, colorTemperature, 
                        rawInfo, 
                        rowStride,
                        !isBatch, 
                        !LoadRAWWithoutGammaCorrection, 
                        rawBuf, 0);

                    // The converter writes results back into rawInfo, and a new ImageInfo parsed
                    // from it supplies the color scaling value.
                    ImageInfo fromInfoBuffer = new ImageInfo(rawInfo, 0, EImageFormatType.Raw, this.rgbwCoords);

                    this.info.RawColorScalingNoHL = fromInfoBuffer.RawColorScalingNoHL;

                }

                //set dimension from raw
                this.Width = this.info.Width;
                this.Height = this.info.Height;

                // ImportFromRaw reads this later to decide whether to enhance the converted
                // pixels.
                this.RawColorScalingNoHL = this.info.RawColorScalingNoHL;
                

                MiscUtils.TraceMsg("Raw conversion took: {0}", (DateTime.Now - start).TotalMilliseconds);

                // An own buffer is reduced in place, with the 16-bit row length given in bytes: a
                // packed 6000-pixel, 3-sample row is 18000 samples, so 36000 is passed. The global
                // path goes through ReduceBitDepth(true, 8) instead.
                if (this.Load16As8 && rawBuf != null)
                {
                    InteropPM.from16to8(this.Width, this.Height, this.SamplesPerPixel, (this.RawConvertFillsRowStride ? this.RowStride : this.Width * this.SamplesPerPixel) * 2, rawBuf, 0);
                    this.bps = 8;
                }
                else if (this.Load16As8)
                    ReduceBitDepth(true, 8);



            }catch(Exception ex)
            {
                // Covers failures in both the conversion and the reduction.
                if (rawBuf != null)
                    rawBuf.Dispose();

                throw;
            }

			return rawBuf;

		}




		/// <summary>
		/// Uses the color space and temperature stored by ImportFromRaw.
		/// </summary>
		public  PBuffer GetRawBuffer(bool isBatch, int conversionType)
		{
			return this.GetRawBuffer(isBatch, conversionType, (int) this.OutputColorSpace, this.ColorTemperature);

		}

		public  PBuffer GetRawBuffer(bool isBatch)
		{
			// Fast demosaicing for low-quality previews, and the registry setting otherwise.
			EDemosaicingQuality qual = this.IsLowQualityRaw? EDemosaicingQuality.Fast : RegistryAccess.DemosaicingQuality; 

			return this.GetRawBuffer(isBatch, (int) qual);

		}

        /// <summary>
        /// Loads the registry's default profile, and keeps the current IccProfile and ProfileLen
        /// when the returned buffer is null or empty.
        /// </summary>
        public void SetDefaultColorProfile()
        {
            MiscUtils.TraceMsg("*PFN* In SetDefaultColorProfile");
            byte[] profileBuffer = QuarevelLib.GetColorProfileBuffer(RegistryAccess.DefaultColorProfile);

            if (profileBuffer != null && profileBuffer.Length > 0)
            {   
                this.IccProfile = profileBuffer;
                this.ProfileLen = profileBuffer.Length;

                MiscUtils.TraceMsg("*PFN* Loaded Profile:\n{0}", MiscUtils.DumpArray(this.IccProfile));
            }
            MiscUtils.TraceMsg("*PFN* Out of SetDefaultColorProfile");
        }


		public  float RawColorScalingNoHL
		{
			get{return this.rawColorScalingNoHL;}
			set{rawColorScalingNoHL = value;}
		}


        private int rotateByAngleAfterLoading = 0;

        public int RotateByAngleAfterLoading { get { return this.rotateByAngleAfterLoading; } set { this.rotateByAngleAfterLoading = value; } }


		private void ImportFromRaw(bool isBatch)
		{
			try{
				// A DefaultWhiteBalance of -2 selects the custom temperature instead of the stored
				// value.
				this.ColorTemperature = RegistryAccess.DefaultWhiteBalance == -2? RegistryAccess.DefaultWhiteBalanceCustomTemperature : RegistryAccess.DefaultWhiteBalance;  
				this.OutputColorSpace = RegistryAccess.DefaultColorProfile; 
				EDemosaicingQuality qual = this.IsLowQualityRaw? EDemosaicingQuality.Fast : RegistryAccess.DemosaicingQuality; 
				int convType = (int) qual;

				
				MiscUtils.TraceMsg("Before gcpb");
				// The default profile is applied only when header info has already been read.
				if (this.info != null)
					this.SetDefaultColorProfile();

					
				// Flip is captured before the header is read again below.
				int flipValue = this.Flip;

				bool mustRotateLDR =		(flipValue == EOrientation.Rotate270CW)  || (flipValue == EOrientation.Rotate90CW);


				MiscUtils.TraceMsg("Before Get Raw Buff");



				// The header is read again, and the result replaces the earlier ImageInfo
				// reference.
				this.info = QuarevelLib.GetImageFileInfo(this.FileName, this.ImageFormat);
			
				this.LensInfo = this.Info.ExifInfo.LensInfo ;

                // Because of this swap, the RowStride and global offset computed inside
                // GetRawBuffer use the swapped width. GetRawBuffer then resets Width and Height
                // from info.
                if (mustRotateLDR)
                    Size = new Size(Height, Width);



				this.ImageBuffer = this.GetRawBuffer(isBatch);

				// Net effect of the three swaps: GetRotatedLdr sees info's width and height
				// exchanged, and afterwards the image has info's dimensions again.
				if (mustRotateLDR)
				{
					Size = new Size(Height, Width);
					PBuffer rotated = InteropWrapper.GetRotatedLdr(this, flipValue == EOrientation.Rotate270CW ? 270 : 90);

					this.ImageBuffer = rotated;
					Size = new Size (Height, Width);


				}


                //Process low-level Raw settings: CA and noise
                if (( loadRAWWithoutGammaCorrection )  && ( RegistryAccess.RawCorrectCA || RegistryAccess.RawReduceNoise != ENoiseReductionType.None ))
                    InteropPM.adjustImageLevels(RegistryAccess.NumberOfProcessorsToUse, Width, Height, SamplesPerPixel, 1, 1, 
                        RowStride, RowStride, BitsPerSample, BitsPerSample, 1, 0, 100, 2.2f, 100, 
                        ImageBuffer, ImageBuffer);
 

                // The CA and noise steps are bracketed by two adjustImageLevels calls that differ
                // only in passing 2.2 versus 1/2.2. Both run only when the raw was loaded without
                // gamma correction and at least one of the steps is enabled.
                if (RegistryAccess.RawCorrectCA)
                {
                    if (this.progNotifier != null)
                        progNotifier.SetProgress(LocalText.TextTxtReduceCA, 0, 1);
                    // CA correction is given the real depth: 8 when loading 16 bits as 8, else 16.
                    this.ReduceCA(this.Load16As8 ? 8 : 16);
                }

                if (RegistryAccess.RawReduceNoise != ENoiseReductionType.None)
                {
                    if (this.progNotifier != null)
                        progNotifier.SetProgress(LocalText.TextTxtReduceNoise, 0, 1);
                    // The registry strength is a percentage, so 50 becomes 0.5.
                    this.ReduceNoise2( RegistryAccess.RawReduceNoiseStrenth/100f);
                }

                if (( loadRAWWithoutGammaCorrection )  && ( RegistryAccess.RawCorrectCA || RegistryAccess.RawReduceNoise != ENoiseReductionType.None ))
                    InteropPM.adjustImageLevels(RegistryAccess.NumberOfProcessorsToUse, Width, Height, SamplesPerPixel, 1, 1, 
                        RowStride, RowStride, BitsPerSample, BitsPerSample, 1, 0, 100, 1/2.2f, 100, 
                        ImageBuffer, ImageBuffer);








                // Enhancement runs for a positive scaling other than 1.0; 0 and 1.0 leave the
                // pixels as converted.
                if (this.RawColorScalingNoHL > 0 && this.RawColorScalingNoHL != 1.0)
					InteropWrapper.EnhanceRawConvertedImage(
						w, 
						h, 
						BitsPerSample, 
						RawColorScalingNoHL, 
						this.ImageBuffer, 0);



			}catch(SystemException e)
			{
				// Only SystemException is wrapped as a raw read error; other exceptions propagate
				// as they are.
				CantOpenImageException cant = new CantOpenImageException(CantOpenImageException.ELoadingImageError.RawUnableToRead,e);

				throw cant;

			}
			finally
			{



			}


		}


		/// <summary>
		/// The image is built without a buffer so that IsLowQualityRaw is set before LoadBuffer,
		/// which makes raw conversion use fast demosaicing. The caller owns the image and must
		/// dispose it.
		/// </summary>
		public static PhotoImage GetLowQualityRaw(string fileName)
		{
			PhotoImage img = new PhotoImage(fileName, false);
			img.IsLowQualityRaw = true;
			img.LoadBuffer();

			return img;
		}


		/// <summary>
		/// Acts only on an image stored in a global-buffer slot. It rotates the slot into a
		/// temporary buffer, copies the result back and swaps Width and Height; for an own buffer
		/// nothing happens.
		/// </summary>
		public  void UnFlip(int flipAngle)
		{
			DateTime start = DateTime.Now;
			if (this.GlobalIndex >= 0)
			{

				long offSetGlobal = GlobalIndex * this.GetBoundedImageBufferSize(true);


				int bps = this.BitsPerSample;

				// Unpadded slot size in bytes: 4000x3000 with 3 samples at 16 bits gives
				// 4000*3000*3*2 = 72,000,000.
				long imgSize = (long)this.Width * this.Height * this.SamplesPerPixel  * (bps >> 3);


				PBuffer buf = MemoryManager.AllocMem(imgSize, false);

				try
				{

					if (buf != null)
					{
						int res = InteropPM.pm_rotate(
							flipAngle,  
							Width,
							this.Height,
							this.SamplesPerPixel, 
							bps, this.GlobalImageBuffer,
							offSetGlobal, buf, 0);
						
						// The rotated data is copied back over the slot only when pm_rotate
						// reports success.
						if (res > 0)
						{
							InteropPM.CopyMem( buf,  0,   imgSize, this.GlobalImageBuffer,  offSetGlobal);

						}
					}

					Size = new Size(Height, Width);
					
				}finally
				{
					
					// The temporary buffer is freed in every case.
					MemoryManager.FreeMem( buf );
				}

				MiscUtils.TraceMsg("Unflip took: {0}", DateTime.Now - start);

			}

		

		}

		private void ImportFromUnknown()
		{
			throw new UknownFileTypeException(LocalText.TextMsgErrBadFileType);

		}

		/// <summary>
		/// Packs the save parameters into 72 ints; slots not set here stay zero. For a 16-bit image
		/// saved as 8-bit at 96 dpi it holds w, h, spp, 8, 96, 96, profileLen, 1, 0, 0,
		/// orientation, then zeros.
		/// </summary>
		private  int[] GetSaveInfoBuffer()
		{
			int[] saveInfo = new int[72];

	

			saveInfo[0]	= w;
			saveInfo[1]	= h;
			saveInfo[2]	= spp;
			saveInfo[3]	= bps;

			if (bpsSave == 8)
				saveInfo[3] = bpsSave;

				
			// A dpi below 72 becomes 300, and the change persists in the field.
			if (this.dpi < 72)
				dpi = 300;
				
			saveInfo[4] = dpi;
			saveInfo[5] = dpi;
			saveInfo[6]	= profileLen;
       
			saveInfo[7] = 0;

			// Slot 7 is 1 only when saving at 8 bits.
			if (this.bpsSave == 8)
				saveInfo[7] = 1;

			saveInfo[10] = orientation;
		
			return saveInfo;

		}

		

		/// <summary>
		/// Returns the stored array itself, not a copy, or 21 zeros when none is set.
		/// </summary>
		private  float[] GetToneMappingSettings()
		{
			if (ToneMappingSettings != null)
				return ToneMappingSettings;
			else
			{
				return new float[21];
			

			}

				

		}




		public  void ResetSaveTo16()
		{
			bpsSave = 16;

		}


		/// <summary>
		/// Changes only the depth used when saving; the buffer stays 16-bit.
		/// </summary>
		public  void From16To8()
		{
			bpsSave = 8;

		}


		/// <summary>
		/// The new length is the current IPTC length + 5 + the keyword's characters, plus 7 more
		/// when there is no IPTC data yet. The keyword sunset gives 0+5+6+7 = 18 on an empty
		/// buffer, and 100+5+6 = 111 on a 100-byte one. Buffer, length and counter change only if
		/// the native call returns a buffer.
		/// </summary>
		private void AddIptcKeyword(string strKeyword)
		{
			int keywordLen = IptcLen + 5+ strKeyword.Length;

			if ( IptcLen == 0)
				keywordLen += 7;
			
			byte[] newIptc = InteropWrapper.AddIptcKeyword(this.iptcBuffer, iptcLen, keywordLen, strKeyword);

			if (newIptc!=null)
			{
				this.IptcBuffer = newIptc;
				this.IptcLen = keywordLen;
				keywordAdded++;
			}

		}

		/// <summary>
		/// Encodes a preview fitting 160x160 as JPEG in memory. The stream position after Save
		/// equals the encoded length, so exactly those bytes are copied out.
		/// </summary>
		private byte[] WriteThumb()
		{


			Bitmap thumbBMP = this.GetPreview(160 , 160);

			MemoryStream buff = new MemoryStream(20000);

			thumbBMP.Save(buff, System.Drawing.Imaging.ImageFormat.Jpeg);
			long imgOffSet = buff.Position;

			byte[] thumbBuffer = new byte[imgOffSet];
			buff.Position = 0;
			buff.Read(thumbBuffer, 0, (int) imgOffSet);

			return thumbBuffer;




		}

        /// <summary>
        /// Writes the same 160x160 preview to disk, for WrapMetaData.
        /// </summary>
        void WriteThumbToDisk(string thumbFileName)
        {
            Bitmap thumbBMP = this.GetPreview(160, 160);
            thumbBMP.Save(thumbFileName, System.Drawing.Imaging.ImageFormat.Jpeg);
            MiscUtils.TraceMsg("Written thumb file as: {0}", thumbFileName);

        }


        /// <summary>
        /// Copies metadata from SourceImageFileForMetaData into the saved file using exiftool.exe
        /// from the application folder, passing a thumbnail and an origin string. Returns true only
        /// when the native call returns 0, and false when there is no usable source file.
        /// </summary>
        bool WrapMetaData()
        {
            if (this.srcMetaFile != null && File.Exists(srcMetaFile))
			{

				// The origin text is the application name and version, followed by the platform
				// bits in parentheses.
				string originMeta = String.Format("{0} ({1}-bit)",   LocalText.GetApplicationNameWithFullVersion(false),    RegistryAccess.RunningPlatformBits);


				string exiftoolPath = Path.Combine(RegistryAccess.MainApplicationPath, "exiftool.exe");
								
				// The thumbnail path is in the temporary directory: the file name without
				// extension, plus -thumb and the default JPEG extension.
				string thumbFile = Path.Combine(RegistryAccess.TemporaryDirectory, 
						string.Format("{0}-thumb.{1}", ShortFileNameNoExt, QuarevelConstants.JpegDefaultExtension));


                string logInfoFile = RegistryAccess.GetTemporaryFileName();
                string logErrFile = RegistryAccess.GetTemporaryFileName();


                List<string> toBeDeleted = new List<string>( new string[] { logInfoFile, logErrFile});


                // An existing thumbnail is reused and kept; only a thumbnail written here joins
                // the delete list.
                if (!File.Exists(thumbFile))
                {
                    this.WriteThumbToDisk(thumbFile);
                    toBeDeleted.Add(thumbFile);
                }

                // The files are registered as temporary before the call, so they are recorded even
                // if the call throws before the cleanup below.
                RegistryAccess.AddTemporaryFiles( toBeDeleted.ToArray()	);
                    

                //copy metadata to jpg/tif
				int res = InteropPM.wrapMetadata(this.srcMetaFile, this.photoFileName, exiftoolPath, thumbFile,  logInfoFile, originMeta, 1);


                MiscUtils.TraceMsg("Wrap metadata returned: {0}", res);


                //remove temp files
                FileUtils.CleanTempFiles(toBeDeleted.ToArray(), true);

                return res == 0;

			}

            return false;
        }

        /// <summary>
        /// Returns false when SourceImageFileForMetaData is unset or missing.
        /// </summary>
        bool EmbedMetaData()
        {
            if (this.srcMetaFile != null && File.Exists(srcMetaFile))
            {
                byte[] thumbBuffer = this.WriteThumb();


                int res = 0;


                MiscUtils.TraceMsg("Copy metadata returned: {0}", res);

                return res != 0;

            }

            return false;
        }

		/// <summary>
		/// The buffer is swapped between BGR and RGB in place before writing and swapped back
		/// after, so the in-memory order is the same on return. Single-sample images are not
		/// swapped.
		/// </summary>
		public bool SaveAsJpeg(int quality)
		{
            MiscUtils.TraceMsg("*PFN* In SaveAsJpeg");
            // The tag keyword is added once per image, because KeywordAdded is nonzero after the
            // first success.
            if (MiscUtils.StringIsSet(RegistryAccess.TagKeyword) && this.KeywordAdded == 0 )
				AddIptcKeyword(RegistryAccess.TagKeyword);

			if (this.SamplesPerPixel > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);

			float[] toneMappingSettings = GetToneMappingSettings();

			MiscUtils.TraceMsg("tmparams={0}", MiscUtils.DumpArray(toneMappingSettings));

            MiscUtils.TraceMsg("*PFN* About to write Jpeg Profile is:\n{0}",  MiscUtils.DumpArray(this.IccProfile));
            // Success means the native writer returned a positive value. The save info and tone
            // mapping settings are built at this point.
            bool ok = InteropWrapper.WriteJpeg(		photoFileName, quality, GetSaveInfoBuffer(), RowStride, IccProfile, ExifBuffer, GpsBuffer, 
				IptcLen, IptcBuffer, processingMethod , toneMappingSettings, 
				ImageBuffer	)>0; 

			if (this.SamplesPerPixel > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);


            // Runs after the file is written, because the metadata is copied into the finished
            // file; a failed write leaves none to copy into.
            if (ok)
                this.WrapMetaData();

			return ok;

		}

		public bool SaveAsJpeg()
		{
			return SaveAsJpeg( RegistryAccess.JpegQuality);

		}	




		/// <summary>
		/// Same sequence as SaveAsJpeg: optional keyword, channel swap, native write, swap back,
		/// then a metadata copy under the condition below.
		/// </summary>
		public bool SaveAsTiff()
		{
			MiscUtils.TraceMsg("In SaveAsTiff, spp={0} fileName={1}",  spp, FileName);

			if (MiscUtils.StringIsSet(RegistryAccess.TagKeyword) && this.KeywordAdded == 0 )
			{
				AddIptcKeyword(RegistryAccess.TagKeyword);
			}

			if (this.SamplesPerPixel > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);

			int[] saveInfo = GetSaveInfoBuffer();

			MiscUtils.TraceMsg("save info buf={0}", MiscUtils.DumpArray(saveInfo)	);

			float[] toneMappingSettings = GetToneMappingSettings();

			MiscUtils.TraceMsg("tmparams={0}", MiscUtils.DumpArray(toneMappingSettings)	);


			MiscUtils.TraceMsg("tmparams={0}", MiscUtils.DumpArray(toneMappingSettings)	);


			// The row stride in bytes follows the save depth: 8-bit output gives 1*RowStride, and
			// 16-bit output gives 2*RowStride, e.g. 36000 for an 18000-sample row.
			bool ok = InteropWrapper.Buf2Tif(
				ImageBuffer,
				saveInfo , 
				(saveInfo[3] >> 3) * RowStride, //short int (np to N byts per pixels)
				IccProfile, 
				ExifBuffer,
				GpsBuffer, IptcLen, IptcBuffer, this.processingMethod, toneMappingSettings, this.XmpLen, xmpData,  photoFileName	)>0; 

			MiscUtils.TraceMsg("After Buf2Tif");


			if (this.SamplesPerPixel > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);
			//on network or removable media: only meta data for 8bit tif  
			bool shouldNotWrapMetaDataTiffOnNetWorksOrRemovable = false;
			// The drive is found by matching the first three characters of FileName, such as D:\,
			// against each drive's name. A UNC path starting with two backslashes matches no drive
			// name, so the flag stays false for it.
			DriveInfo[] drives = DriveInfo.GetDrives();
			string tiffDrive = FileName.Substring(0, 3);


			foreach (DriveInfo d in drives)
			{
			if (d.Name == tiffDrive)
			{
				if (d.DriveType == DriveType.Network || d.DriveType == DriveType.Removable)
					shouldNotWrapMetaDataTiffOnNetWorksOrRemovable = true;

				break;
			}
			}
		
			// Metadata is copied into a written file unless the output is 16-bit, on a network or
			// removable drive, and the system is older than Vista.
			if (ok && (this.BitsPerSampleForSave == 8 || 	RegistryAccess.IsVistaOrGreater ||
				!shouldNotWrapMetaDataTiffOnNetWorksOrRemovable)) 
				WrapMetaData();


			MiscUtils.TraceMsg("Exiting SaveAsTiff");
			return ok;

		}


		public bool SaveAsBmp()
		{
			if (this.SamplesPerPixel > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);

			bool ok = InteropWrapper.WriteBmp( photoFileName, w, h, RowStride, spp, bps, ImageBuffer )>0; 


			if (this.SamplesPerPixel > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);

			return ok;

		}


		/// <summary>
		/// Missing EXIF and rgbw data are replaced by zero arrays, and the 32-byte profile name
		/// stays zero when there is no profile. The result comes only from WriteRgbe, because the
		/// GetProfileName result is overwritten.
		/// </summary>
		public bool SaveAsRgbe()
		{
			int[] exifBuf = (this.ExifBuffer != null)? this.ExifBuffer : new int[ImageInfo.ExifLength];

			float[] rgbwCoords = (this.rgbwCoords != null)? this.rgbwCoords : new float[7];

			byte[] profileName = new byte[32];

			bool ok = false;

			if (this.ProfileLen > 0 && this.IccProfile != null)
				ok = InteropWrapper.GetProfileName(this.ProfileLen, this.IccProfile, profileName)>0;

			ok = InteropWrapper.WriteRgbe(photoFileName, w, h, exifBuf, rgbwCoords, profileName, ImageBuffer)>0; 

			return ok;

		}


		/// <summary>
		/// compress selects the value 4 for the writer, otherwise 3.
		/// </summary>
		public bool SaveAsExr(bool compress)
		{

			return InteropWrapper.WriteExr(photoFileName, w, h, (compress? 4 : 3) , this.ImageBuffer)>0;
			


		}



		public bool SaveAsFloatingPointTiff()
		{


			return InteropWrapper.WriteFloatingPointTiff(photoFileName, w, h, 1 , this.ImageBuffer)>0;
			


		}



		/// <summary>
		/// Psd8, Psd32, Raw, Unknown and any other unlisted format have no writer here and throw
		/// UknownFileTypeException.
		/// </summary>
		public bool Save(EImageFormatType format)
		{
			switch(format)
			{

				case EImageFormatType.Jpeg :
					
					return SaveAsJpeg();

				case EImageFormatType.Tiff :
					return SaveAsTiff();

				case EImageFormatType.Bmp:
					return SaveAsBmp();

				case EImageFormatType.Hdr:
					return SaveAsRgbe();

				case EImageFormatType.Exr:
					return SaveAsExr(true);

				case EImageFormatType.Tif32:
					return SaveAsFloatingPointTiff();


				default :
					
					throw new UknownFileTypeException(LocalText.TextMsgErrBadFileType);

			}


			
		}



		/// <summary>
		/// Uses the format SetFileInfo settled on, so a file recognized as Tif32 is saved through
		/// SaveAsFloatingPointTiff.
		/// </summary>
		public bool Save()
		{
			return this.Save(this.imageFormat);
		}


		public void SetHdrHistogram()
		{
			// Images in the global buffer are read at their slot offset, which is computed here
			// with the bounded size.
			if (this.GlobalIndex >= 0)
			{
				long offSetGlobal = GlobalIndex * this.GetBoundedImageBufferSize(true);

				this.histogram = InteropWrapper.GetHdrHistogram(Width, this.Height, this.GlobalImageBuffer, offSetGlobal, 
					this.PixelDimensions);
			}else
				this.histogram = InteropWrapper.GetHdrHistogram(Width, this.Height, this.ImageBuffer, 0L, 
					this.PixelDimensions);
		}

		/// <summary>
		/// Null until SetHdrHistogram has run.
		/// </summary>
		public float[] GetInfoHdrHisto()
		{
			if (this.histogram == null)
				return null;
			else
				return InteropWrapper.GetInfoHdrHisto(PixelDimensions, BitsPerSample, this.histogram);

		}


		/// <summary>
		/// Reads min, max and average from the slot or the own buffer; a null result throws
		/// CantOpenHdrException.
		/// </summary>
		public void SetHdrPixelDimensions()
		{
			float[] pixelDimension = null;

			if (this.GlobalIndex >= 0)
			{
				long offSetGlobal = GlobalIndex * this.GetBoundedImageBufferSize(true);

				pixelDimension = InteropWrapper.GetHdrPixelDimensions(w, this.Height, this.GlobalImageBuffer, offSetGlobal);
			}else
				pixelDimension = InteropWrapper.GetHdrPixelDimensions(w, this.Height, this.ImageBuffer);

			if (pixelDimension == null)
				throw new CantOpenHdrException(0, CantOpenHdrException.ExceptionLocation.Remote);


			this.PixelDimensions  = pixelDimension; 


		}

		/// <summary>
		/// Exact, case-sensitive match against each entry.
		/// </summary>
		private static bool ListHasElement(string elem, string[] list)
		{
			foreach(string e  in list)
				if (e == elem)
					return true;

			return false;
		}

		/// <summary>
		/// Takes the text after the last dot, lowercased, and checks the extension lists in order:
		/// JPEG, TIFF, PSD, HDR, EXR, raw. photo.final.JPG gives jpg. A name with no dot, or
		/// C:\my.dir\file, whose last segment is dir\file, gives Unknown. PSD maps to Psd8 here,
		/// and SetFileInfo may change it later.
		/// </summary>
		public static EImageFormatType GetProbableFileFormat(string fileName)
		{

			EImageFormatType	fileType = EImageFormatType.Unknown;

			string[]	toks = fileName.Split(".".ToCharArray());

			if (toks != null && toks.Length >1)
			{
				string extension = toks[toks.Length - 1].ToLower();

				if (ListHasElement(extension, QuarevelConstants.JpegExtensions))
					fileType = EImageFormatType.Jpeg  ;

				else if (ListHasElement(extension, QuarevelConstants.TiffExtensions))
					fileType = EImageFormatType.Tiff ;

				else if (ListHasElement(extension, QuarevelConstants.PsdExtensions))
					fileType = EImageFormatType.Psd8 ;

				else if (ListHasElement(extension, QuarevelConstants.HdrExtensions))
					fileType =EImageFormatType.Hdr  ;

				else if (ListHasElement(extension, QuarevelConstants.ExrExtensions))
					fileType = EImageFormatType.Exr ;


				else if (ListHasElement(extension, QuarevelConstants.RawExtensions))
					fileType = EImageFormatType.Raw ;
	
			}

			return fileType;
		}


		/// <summary>
		/// Asks the raw reader for header info and compares one slot with the raw data marker.
		/// </summary>
		private  bool TifIsRaw(string fileName)
		{
			int[] info = new int[ImageInfo.InfoLength];

			float[] dummy = null;

			dummy = new float[13];
			
			InteropPM.GetRawInfo(fileName, dummy, info);
			
			return info[ImageInfo.SlotRawMarker] == ImageInfo.RawDataMarker;
		}





		/// <summary>
		/// Guesses the format, optionally re-checks a TIFF as raw, reads the header and copies its
		/// fields, extracts XMP, then promotes 32-bit TIFF and PSD to Tif32 and Psd32. A null
		/// header sets the format to Unknown, so a later LoadBuffer throws.
		/// </summary>
		public void SetFileInfo()
		{
			MiscUtils.TraceMsg("About to guess format");

			this.imageFormat = GetProbableFileFormat(photoFileName);

			MiscUtils.TraceMsg("Format is {0}", (int)this.imageFormat);


            // The file is probed only when the registry allows TIFFs to be treated as raw.
            if (this.imageFormat == EImageFormatType.Tiff && RegistryAccess.ConsiderTiffAsRaw)
                if (this.TifIsRaw(this.photoFileName))
                    this.imageFormat = EImageFormatType.Raw;
		

            MiscUtils.TraceMsg("Before info");

			if (this.imageFormat != EImageFormatType.Unknown)
			{
				this.info =QuarevelLib.GetImageFileInfo(this.photoFileName,  this.imageFormat);
				
				if (info !=null)
				{
					
					Width						= info.Width;
					Height				= info.Height;
					SamplesPerPixel				= (info.SamplesPerPixel == 1 && imageFormat != EImageFormatType.Jpeg)? 3 : info.SamplesPerPixel; //CMYK NOT SUPPORTED ANYMORE
					BitsPerSample				= info.BitsPerSample;
                    // Raw images get 300 dpi, whatever the header says.
                    this.DPI                    = this.IsRaw? 300 : info.XResolution;
					Orientation					= info.Orientation;
					Flip						= info.Flip;
					rgbwCoords					= info.RgbwCoords;
					exifBuffer					= info.ExifBuffer;
					gpsBuffer					= info.GpsBuffer;
					iccProfile					= info.IccProfile;
					iptcBuffer					= info.IptcBuffer;

					ProfileLen					= info.IccProfileLength;
					IptcLen						= info.IptcLen;

					xmpData					= null;

					// The XMP buffer gets one byte more than the embedded length.
					if (info.ExifInfo.EmbeddedXmpLength > 0)
					{
						byte[] xmpBuffer = new byte[info.ExifInfo.EmbeddedXmpLength + 1];

                        int copyResult = -1;

						copyResult = InteropPM.ExtractXmp(this.FileName, info.ExifInfo.EmbeddedXmpLength, 
							info.ExifInfo.EmbeddedXmpOffset, xmpBuffer);

                        if (copyResult == 1 || copyResult == 2 || copyResult == 3 ||
                            copyResult == 10 || copyResult == 11 || copyResult == 12 || copyResult == 15)
                            this.processingMethod = copyResult;

                        // Any non-negative result keeps the XMP. The settings parsed from it
                        // become lensInfo when that call returns a positive value; otherwise the
                        // EXIF lens info is used below.
                        if (copyResult >= 0)
                        {

                            xmpData = xmpBuffer;

                            byte[] setttingsBuffer = new byte[64];

                            copyResult = InteropPM.GetSettingsFromXmp(100, xmpData.Length, xmpBuffer, setttingsBuffer, null);

                            if (copyResult > 0)
                                this.lensInfo = setttingsBuffer;

                        }
					}



					if (this.LensInfo == null)
						this.LensInfo = this.Info.ExifInfo.LensInfo ;



					this.KeywordAdded = 0;

					

					// The depth decides the final format: 32 bits turns Psd8 into Psd32 and Tiff
					// into Tif32.
					if (this.imageFormat == EImageFormatType.Psd8)
					{
						if (info.BitsPerSample == 32)
							this.imageFormat = EImageFormatType.Psd32;
					}
				

					if (this.imageFormat == EImageFormatType.Tiff)
					{
						if (info.BitsPerSample == 32)
							this.imageFormat = EImageFormatType.Tif32;
					}
					

												
				}else
				{
					this.imageFormat = EImageFormatType.Unknown;
				}



			}


		}



		public byte[] GetBinaryMetadata()
		{
			return QuarevelLib.GetBinaryMetadata(this.exifBuffer, this.gpsBuffer, this.orientation);
		}



		public  Bitmap GetAsBitmap()
		{			
			return this.GetAsBitmap(false);

		}



		/// <summary>
		/// Copies the buffer into a 24-bit bitmap, or a 16-bit grayscale one for a single sample.
		/// At 16 bits per sample it keeps one byte of each sample, and other depths leave the
		/// bitmap unfilled. The caller owns the bitmap.
		/// </summary>
		public unsafe Bitmap GetAsBitmap( bool isFlat )
		{


			//assumes ldr
			PixelFormat pf = PixelFormat.Format24bppRgb;

			if (SamplesPerPixel == 1)
				pf =PixelFormat.Format16bppGrayScale;

			Bitmap bmp = new Bitmap(Width, Height, pf);
			

			Rectangle rect = new Rectangle (0, 0, Width, Height);

			BitmapData locker = bmp.LockBits( rect , ImageLockMode.WriteOnly, pf );


			GCHandle pinned = default( GCHandle );
			PBuffer temporaryBGR = null;



			IntPtr bufPtr = default(IntPtr);

			try
			{	
				// A managed buffer is pinned, a shareable one is used by address, and any other is
				// copied into a temporary buffer, so that a native pointer exists in every case.
				if (ImageBuffer.IsManaged)
				{
					pinned = GCHandle.Alloc(ImageBuffer.GetByteArray(), GCHandleType.Pinned);

					bufPtr = pinned.AddrOfPinnedObject();
				}else if (ImageBuffer.Shareable)
					bufPtr = ImageBuffer.Address;
				else 
				{
					temporaryBGR =  MemoryManager.AllocMem(ImageBuffer.FullLength, true);

					MemoryManager.CopyPBuffer(ImageBuffer, 0, temporaryBGR, 0, ImageBuffer.FullLength);
					bufPtr = temporaryBGR.Address;
				}


				// At 8 bits, a flat buffer is copied row by row. A padded buffer is copied in one
				// block of at most stride*height bytes, so its rows must already match the
				// bitmap's stride.
				if (BitsPerSample == 8)
				{
					// Flat rows are Width*spp bytes, but GDI+ pads bitmap rows to a multiple of
					// four bytes: a 101-pixel, 3-sample row is 303 bytes copied into a 304-byte
					// bitmap row.
					if (isFlat)
					{
						int from = 0;
						int imgWidth = Width * spp;

                        //if image width * sample != stride, we cannot have flat data
                        int imgPadding = locker.Stride - imgWidth;

						int destOffset = 0;
						for (int y = 0; y < Height; y++)
						{
							MiscUtils.memcpy(new IntPtr( locker.Scan0.ToInt64() + destOffset) , new IntPtr(bufPtr.ToInt64() + from), new UIntPtr((uint)imgWidth));

							from += imgWidth;
							destOffset += locker.Stride;
						}

					}else 
                        MiscUtils.memcpy(locker.Scan0, bufPtr, 
                            new UIntPtr((uint)Math.Min(ImageBuffer.Length, (long)  locker.Stride* bmp.Height)) );
				}
				else if (BitsPerSample == 16)
				{
					// Copies byte cpt*2+1 of each 2-byte sample, the byte that Resize fills with
					// the 8-bit value, into consecutive bitmap bytes.
					byte * p = (byte *) (void *) locker.Scan0;

					for (int cpt = 0; cpt < bufImage.Length/2; cpt ++)
					{
						p[cpt] = bufImage[cpt*2+1];
					}
				}

			}finally
			{
				// Unpins, frees the temporary copy and unlocks in every case.
				if (pinned != default( GCHandle ))
					pinned.Free();


				if (temporaryBGR != null)
					temporaryBGR.Dispose();

				bmp.UnlockBits(locker);
			}



			return bmp;
		}



		/// <summary>
		/// Fits the image into the box while keeping its shape: a landscape image takes the full
		/// width, otherwise the full height. 6000x4000 into 160x160 gives 160x106, and 4000x6000
		/// gives 106x160; a square image takes the else branch.
		/// </summary>
		public Size GetPreviewSize(int maxWidth, int maxHeight)
		{
		
			int pw, ph;

			pw = maxWidth;
			ph = maxHeight;

            float r = ((float)this.Height) / this.Width;

			if ( Width > Height  )
				ph = (int)(r * pw);
			else
			{
				r = 1/r;
				pw =  (int)(r * ph);

			}



			return new Size(pw, ph);


		}


        /// <summary>
        /// Returns null unless the real format is raw. Otherwise it returns an 8-bit preview buffer
        /// owned by the caller, which is disposed if conversion throws; doFlip swaps the requested
        /// output width and height.
        /// </summary>
        public PBuffer GetRawPreviewBuffer(int qvWidth, int qvHeight, int temperature, bool doFlip)
        {
            if (this.RealFormat != EImageFormatType.Raw)
                return null;

            Size qvSize = new Size(qvWidth, qvHeight);

            int stride = QuarevelLib.CalcRowStride(qvSize.Width, this.SamplesPerPixel);


            PBuffer rawPrevBuf = InteropWrapper.AllocateImageBuffer(false, 
                qvSize.Width, qvSize.Height, stride, this.SamplesPerPixel,
                                                    1, true);

            try
            {
                int[] info = new int[ImageInfo.InfoLength];
                info[ImageInfo.SlotWidth] = Width;
                info[ImageInfo.SlotHeight] = Height;
                info[ImageInfo.SlotOutputWidth] = doFlip? qvSize.Height : qvSize.Width;
                info[ImageInfo.SlotOutputHeight] = doFlip? qvSize.Width  : qvSize.Height;

                // Slots 4 to 8 are zeroed before conversion, as in GetRawBuffer.
                info[4] = info[5] = info[6] = info[7] = info[8] = 0;


                InteropWrapper.RawConvert(this.FileName, (int) EDemosaicingQuality.Fast, this.RAWHighlightRecovery,
                    0, temperature,
                    info,
                    stride, 
                    true, 
                    true, //use stride
                    rawPrevBuf, 
                    0);

                return rawPrevBuf;
            }catch(Exception ex)
            {
                rawPrevBuf.Dispose();
                throw;
            }
        }


        /// <summary>
        /// Trace for a 6000x4000 source with Flip Rotate90CW and a 160x160 box. qvSize is 160x106
        /// and the preview image is made 106x160; conversion outputs 106x160 into a buffer
        /// allocated for 160x106, then the buffer is rotated and the size swapped to 160x106. The
        /// preview shares this image's ImageInfo, and Dispose of either image disposes it.
        /// </summary>
        public PhotoImage GetRawpreviewImage(int maxWidth, int maxHeight, int temperature)
        {

            int flipValue = this.Flip;

            bool doFlip =		(flipValue == EOrientation.Rotate270CW)  || (flipValue == EOrientation.Rotate90CW);


            Size qvSize = GetPreviewSize(maxWidth, maxHeight);

            PhotoImage rawPrev = new PhotoImage(doFlip? qvSize.Height : qvSize.Width, 
                doFlip? qvSize.Width : qvSize.Height, this.SamplesPerPixel, 8);


            rawPrev.ImageBuffer = this.GetRawPreviewBuffer(qvSize.Width, qvSize.Height, temperature, doFlip);


            if (doFlip)
            {
                rawPrev.ImageBuffer = InteropWrapper.GetRotatedLdr(rawPrev, flipValue == EOrientation.Rotate270CW ? 270 : 90);

                rawPrev.Size = new Size (rawPrev.Height, rawPrev.Width);


            }

            rawPrev.Info = this.Info;

            rawPrev.IccProfile = this.IccProfile;

            rawPrev.ProfileLen = this.ProfileLen;



            return rawPrev;


        }






        /// <summary>
        /// Renders a 24-bit bitmap that fits the box. LDR images are zoomed from the buffer, which
        /// is loaded temporarily when absent. HDR images are first reproduced to 8 bits using
        /// PixelAverage and then zoomed, and the raw branch converts the file at fast quality
        /// straight to preview size.
        /// </summary>
        public Bitmap GetPreview(int maxWidth, int maxHeight, int temperature)
        {
            Bitmap prev = null;
            Size size = GetPreviewSize(maxWidth, maxHeight);

            // Source pixels per preview pixel: a 6000-pixel width shown at 160 gives 37.5.
            float ratio = (Width) * 1f / size.Width;

            


            prev = new Bitmap(size.Width, size.Height, 
                                            PixelFormat.Format24bppRgb);


            BitmapData bmpData = prev.LockBits(
                new Rectangle(new Point(0, 0), prev.Size), 
                ImageLockMode.WriteOnly, prev.PixelFormat); // image stride == 3*Width

            PBuffer buf = null;


            try
            {

                // Sized like the locked bitmap, so the final copy can move it in one block.
                buf = MemoryManager.AllocMem(typeof(byte), bmpData.Stride * bmpData.Height, true);
                if (IsLdr)
                {		
                    bool needLoadSource = this.HasBuffer == false;
                    int previousGlobal = -1;

                    // GlobalIndex is set to -1 so that LoadBuffer fills an own buffer instead of
                    // the shared slot. It is restored after the buffer is removed.
                    if ( needLoadSource)
                    {
                        previousGlobal = this.GlobalIndex;
                        this.GlobalIndex = -1;
                        LoadBuffer();
                    }

                    InteropPM.ZoomImage(ratio, Width, 
                        Height, RowStride, 
                        size.Width, size.Height,
                        bmpData.Stride, this.spp, this.bps,
                        ImageBuffer, buf);

                    if ( needLoadSource)
                    {
                        RemoveBuffer();
                        this.GlobalIndex = previousGlobal;
                    }


                }
                else if (IsRaw)
                {
                    int[] info = new int[ImageInfo.InfoLength];
                    info[ImageInfo.SlotWidth] = Width;
                    info[ImageInfo.SlotHeight] = Height;
                    info[ImageInfo.SlotOutputWidth] = size.Width;
                    info[ImageInfo.SlotOutputHeight] = size.Height;

                    info[4] = info[5] = info[6] = info[7] = info[8] = 0;

                    int convType = (int) EDemosaicingQuality.Fast;
                    int[] refinedLinInfo = new int[4];
                    refinedLinInfo[0] = convType;
                    refinedLinInfo[1] = 0;//color space
                    refinedLinInfo[2] = temperature;
                    // Flag slot 3 carries highlight recovery as 1 or 0.
                    refinedLinInfo[3] = this.RAWHighlightRecovery? 1 : 0;

                    InteropPM.raw_convert(RegistryAccess.NumberOfProcessorsToUse, this.FileName, refinedLinInfo, info, 0, 
                        this.GlobalIndex == 0? 1 : 0,
                        1, buf, 0);

                    
                    ImageInfo fromInfoBuffer = new ImageInfo(info, 0, EImageFormatType.Raw, null);

                    // Same enhancement rule as ImportFromRaw, using the value read back from the
                    // converter's info array.
                    if (fromInfoBuffer.RawColorScalingNoHL > 0 && fromInfoBuffer.RawColorScalingNoHL != 1.0)
                        InteropWrapper.EnhanceRawConvertedImage(
                            w, 
                            h, 
                            BitsPerSample, 
                            fromInfoBuffer.RawColorScalingNoHL, 
                            buf, 0);


                }
                else if (IsHdr)
                {
                    bool needLoadSource = this.HasBuffer == false;

                    if (needLoadSource)
                        this.LoadBuffer();


                    // Temporary 8-bit copy, freed in the finally block even if zooming throws.
                    PBuffer reproduced = MemoryManager.AllocMem((long) Height * RowStride*spp, false);
                    try
                    {
                        InteropPM.ReproduceRgbe(Width, Height, RowStride, 
                            PixelAverage, this.ImageBuffer, reproduced);

                        InteropPM.ZoomImage(ratio, Width, 
                            Height, RowStride, 
                            size.Width, size.Height,
                            bmpData.Stride, spp, 8,
                            reproduced, buf);
                    }finally
                    {
                        reproduced.Dispose();
                    }


                    if (needLoadSource)
                        RemoveBuffer();
                }

                MiscUtils.memcpy(bmpData.Scan0, buf.Address, new UIntPtr((ulong)buf.FullLength));

                


                return prev;
            }finally
            {
                // The bitmap is unlocked before it is returned, and the scratch buffer is freed.
                prev.UnlockBits(bmpData);
                if (buf != null)
                    buf.Dispose();
            }

        }

        public Bitmap GetPreview(int maxWidth, int maxHeight)
        {
            return this.GetPreview(maxWidth, maxHeight, RegistryAccess.DefaultWhiteBalance);
        }




        /// <summary>
        /// Reads the JPEG thumbnail embedded at the EXIF offset and length. It checks for the FF D8
        /// start marker and, if the last two bytes are not FF D9, searches for that pair from byte
        /// 100 on. Any failed check returns null; a decoded thumbnail becomes a new 3-sample, 8-bit
        /// image owned by the caller.
        /// </summary>
        public  PhotoImage GetThumbnailImage()
		{
			PhotoImage thumb = null;
			PBuffer jpgThumb = null;

			if (info != null && info.ExifBuffer != null && info.ExifBuffer.Length > QuarevelConstants.IndexExifThumbLength)
			{
				int thumbOffset = info.ExifBuffer[QuarevelConstants.IndexExifThumbOffset];
				int thumbLen = info.ExifBuffer[QuarevelConstants.IndexExifThumbLength];

				// Lengths of 32 bytes or less are not tried.
				if (thumbOffset > 0 && thumbLen > 32)
				{
					PBuffer buf = MemoryManager.AllocManaged(typeof(byte), thumbLen);
					FileStream fs = null;

					try
					{
						fs = new FileStream(this.FileName, FileMode.Open, FileAccess.Read);

						fs.Seek(thumbOffset, SeekOrigin.Begin);

						int[] tmbWidth = new int[1], tmbHeight = new int[1], tmbSpp = new int[1], tmbStride = new int[1];

						if (fs.Read(buf.GetByteArray(), 0, thumbLen) == thumbLen)
						{
							bool ok = (buf[0] == 0xFF && buf[1] == 0xD8);

							if (ok && (buf[thumbLen-2] != 0xFF || buf[thumbLen-1] != 0xD9))
							{
								int i;
								bool foundEOI = false;
								for (i = 100; i < thumbLen; i++)
								{//Find EOI
									if (buf[i] == 0xD9 && buf[i-1] == 0xFF)
									{
										foundEOI = true;
										break;
									}
								}

								MiscUtils.TraceMsg("-- Found EOI at: {0}  instead of  {1}", i, thumbLen - 2);

								if (!foundEOI)
									ok = false;
							}

							if (ok)
							{
								// The first pass (mode 1) only reports width, height, samples and
								// stride, so the output buffer can be sized. The second pass (mode
								// 2) decodes into it, with the stride set to CalcRowStride for
								// three samples.
								int res = InteropPM.ReadJpgThumbnail(buf, thumbLen, 1, tmbWidth,
									tmbHeight, tmbSpp, tmbStride, null);

								if (res > 0)
								{
									int tStride = QuarevelLib.CalcRowStride(tmbWidth[0], 3);
									jpgThumb = InteropWrapper.AllocateImageBuffer(false, tmbWidth[0], tmbHeight[0], tStride, 3, 1, true);

									int thumbWidth = tmbWidth[0];
									int thumbHeight = tmbHeight[0];

									tmbStride[0] = tStride;

									res = InteropPM.ReadJpgThumbnail(buf, thumbLen, 2, tmbWidth,
										tmbHeight, tmbSpp, tmbStride, jpgThumb);

									// The decoded height replaces the first-pass height when it is
									// positive.
									if (tmbHeight[0] > 0)
										thumbHeight = tmbHeight[0];

									if (res > 0)
									{
										thumb = new PhotoImage(thumbWidth, thumbHeight, 3, 8, EImageFormatType.Jpeg, EPhotoImageType.Normal);
										thumb.ImageBuffer = jpgThumb;
									}else
									{
										// The second pass failed, so the buffer is freed and null
										// is returned.
										jpgThumb.Dispose();
									}
								}
							}
						}
					}catch(Exception)
					{
						if (jpgThumb != null)
							jpgThumb.Dispose();

						throw;

					}finally
					{
						if (fs != null)
							fs.Close();
					}
				}
			}

			return thumb;

		}


		/// <summary>
		/// Source and destination are the same buffer, so the transform runs in place and the
		/// returned PBuffer is ImageBuffer itself, not a copy.
		/// </summary>
		public  PBuffer GetProfileTransformedBuffer(string profileName)
		{
			PBuffer processed = ImageBuffer;
			InteropPM.transformThruColorProfile(this.Width, this.Height, this.SamplesPerPixel, this.RowStride, 
				processed, ImageBuffer, this.IccProfile, this.ProfileLen, profileName);

			return processed;
		}









		/// <summary>
		/// Reads the buffer's GC generation before disposing it, then collects that generation
		/// after dropping the reference.
		/// </summary>
		public  void RemoveBuffer()
		{			
			if (this.bufImage != null)
			{
				int oldGeneration = GC.GetGeneration(this.bufImage);

				this.bufImage.Dispose();
				this.bufImage = null;
				GC.Collect(oldGeneration);
			}

		}


		/// <summary>
		/// Each call lowers the count, and only the call reaching exactly zero frees the own
		/// buffer, the ImageInfo and the metadata arrays. GlobalImageBuffer is not touched.
		/// WaitForPendingFinalizers between the two collections lets objects whose finalizers just
		/// ran be reclaimed in the second pass.
		/// </summary>
		public void Dispose()
		{
			bool mustreallyFree = false;

			lock(this.refLock)
			{
				this.refCount--;

				if (this.refCount == 0)
					mustreallyFree = true;
			}

			if (!mustreallyFree)
				return;


			if	(HasBuffer)
				RemoveBuffer();


			if (this.info != null)
				this.info.Dispose();


			this.exifBuffer = null;

			this.rgbwCoords = null;



			this.iptcBuffer = null;
			this.gpsBuffer = null;
			this.iccProfile = null;
			this.histogram = null;



			GC.Collect();
			GC.WaitForPendingFinalizers();



			GC.Collect();

		}


		/// <summary>
		/// Reads bytes i, i+1 and i+2 as blue, green and red at i = y*RowStride +
		/// x*SamplesPerPixel, treating the stride as bytes, which fits 8-bit buffers. For x=10,
		/// y=2, RowStride 3000 and 3 samples, i is 6030 and red comes from byte 6032. Out-of-range
		/// coordinates return black.
		/// </summary>
		public Color GetPixel(int x, int  y)
		{
			if (x < 0 || x>= Width || y < 0 || y >= Height  )
                return Color.Black;

			long i = y * (long)RowStride+ x * SamplesPerPixel;

			return Color.FromArgb((int) ImageBuffer.GetByte(i+2), (int)ImageBuffer.GetByte(i+1), (int)ImageBuffer.GetByte(i)  );

		}


		public override string ToString()
		{
			return ShortFileName;
		}





        /// <summary>
        /// Zooms the own buffer by Width/newSize.Width into a new padded buffer, replaces the
        /// buffer and sets the new size. A width below 1 does nothing.
        /// </summary>
        public void ResizeQuickly(Size newSize)
        {
            if (newSize.Width < 1) return;

            PBuffer resized = InteropWrapper.GetZoomedImage(((float) this.Width) / newSize.Width, this.Width, this.Height,  RowStride, 
                newSize.Width, newSize.Height ,
                            QuarevelLib.CalcRowStride(newSize.Width, this.SamplesPerPixel), 
                            this.SamplesPerPixel,  this.BitsPerSample,
                this.ImageBuffer);

            this.RemoveBuffer();

			this.ImageBuffer = resized;
			this.Size = newSize;

        }


		/// <summary>
		/// LDR images go through GDI+: 16-bit data is first reduced to 8, drawn bicubic at the new
		/// size and saved as BMP, then widened back to 16 bits. HDR images get four bytes per
		/// pixel, read from the Radiance file when it exists, else extracted from the buffer. On
		/// failure the new buffer is disposed and the exception rethrown.
		/// </summary>
		public void Resize(Size newSize, bool directlyFromFile)
		{

			
			PBuffer prev =  this.ImageBuffer;
			PBuffer resizedBmpBuf = null;

			MiscUtils.TraceMsg("rr.1 {0} {1}", newSize, directlyFromFile);

			// Radiance images can be reduced straight from their file, so their buffer need not be
			// loaded.
			bool hasSourceFile = directlyFromFile && this.photoFileName != null && File.Exists(this.photoFileName) && this.imageFormat == EImageFormatType.Hdr;
				

			MiscUtils.TraceMsg("rr.2 {0} {1}", this.HasBuffer, hasSourceFile);

			// Pixels are loaded only when there is neither a buffer nor a Radiance file to read
			// from.
			if (! this.HasBuffer && ! hasSourceFile )
				LoadBuffer();

			MiscUtils.TraceMsg("rr.3");
			try
			{

				if (IsLdr)
				{
					MiscUtils.TraceMsg("rr.31");
					int origBPS = this.BitsPerSample;
					if (this.BitsPerSample == 16)
					{
						ReduceBitDepth();
					}



					Bitmap prevBmp = this.GetAsBitmap();

					Bitmap zoomedBmp = new Bitmap(newSize.Width, newSize.Height, PixelFormat.Format24bppRgb);
					Graphics graph = Graphics.FromImage(zoomedBmp);

					try
					{
						graph.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
						graph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
						graph.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

						// BMP pixel data is stored bottom-up, so drawing upside down makes the
						// bytes after the header come out as rows in top-down order.
						graph.TranslateTransform(0, newSize.Height);
						graph.ScaleTransform(1, -1);

						graph.DrawImage(prevBmp, new Rectangle(0, 0, newSize.Width, newSize.Height));

					}finally
					{
						if (graph != null)
							graph.Dispose();
						prevBmp.Dispose();
					}

					byte[] imgBytes = new byte[0];

					MemoryStream ms = new MemoryStream();

					try
					{
						zoomedBmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
						ms.Close();

						imgBytes = ms.ToArray();

					}finally
					{
						if (ms != null)
							ms.Dispose();
						zoomedBmp.Dispose();
					}
				

					this.Size = newSize;

					
					if (origBPS == 16)
					{	
						this.BitsPerSample = 16;
						PBuffer destBuf = MemoryManager.AllocManaged(typeof(byte), this.GetImageBufferSize(false));

						int j = 0;

						// Skips the 54-byte header of a 24-bit BMP (14-byte file header plus
						// 40-byte info header). Each 8-bit value becomes a 2-byte sample whose
						// first byte is 0, so 200 becomes the bytes 0 and 200.
						for (int cpt = 54; cpt < imgBytes.Length; cpt++)
						{
							destBuf[j++] = 0;
							destBuf[j++] = imgBytes[cpt];
						}

						resizedBmpBuf = destBuf;
					}else
					{
						// 8-bit images keep the BMP pixel bytes after the 54-byte header as they
						// are.
						resizedBmpBuf = MemoryManager.AllocManaged(typeof(byte), imgBytes.Length - 54);

						Array.Copy(imgBytes, 54, resizedBmpBuf.GetByteArray(), 0, imgBytes.Length - 54);


					}



				}else
				{
					MiscUtils.TraceMsg("rr.4");
					
    
					// Four bytes per pixel for the HDR result; the long cast keeps the product
					// from overflowing int.
					resizedBmpBuf =  MemoryManager.AllocOptimal((long)newSize.Width * newSize.Height * 4 , false);



					MiscUtils.TraceMsg("rr.5");


					MiscUtils.TraceMsg("rr.6 {0}", this.photoFileName);
					MiscUtils.TraceMsg(this.GetDebugDump());

					if (this.photoFileName !=null && File.Exists(this.photoFileName) && this.imageFormat == EImageFormatType.Hdr)
						InteropPM.Read_Preview_RGBE(this.Width, this.Height, newSize.Width, newSize.Height, this.photoFileName, resizedBmpBuf);
				
					else
					{
						MiscUtils.TraceMsg("rr.7");

						InteropPM.Extract_Preview(0, Width, Height, this.SamplesPerPixel, RowStride, QuarevelLib.CalcRowStride(newSize.Width, this.SamplesPerPixel),
							newSize.Width, newSize.Height,  this.ImageBuffer, resizedBmpBuf);

					}



					MiscUtils.TraceMsg(this.GetDebugDump());


				}

				MiscUtils.TraceMsg("rr.8");
				this.Size = newSize;

				MiscUtils.TraceMsg("rr.9");

				this.ImageBuffer = resizedBmpBuf;


			}catch(Exception ex)
			{
				if (resizedBmpBuf != null)
					resizedBmpBuf.Dispose();

				throw;
			}

			MiscUtils.TraceMsg("rr.10");

		}

		public void Resize(Size newSize)
		{
			this.Resize(newSize, true);
		}

		/// <summary>
		/// Accepts only 16-to-8 and throws for anything else. It converts in place in the slot or
		/// the own buffer, passing twice the 16-bit stride as the row length in bytes. The slot
		/// offset is halved: index 1 with 48,000,000-byte slots gives 24,000,000.
		/// </summary>
		public  void ReduceBitDepth(bool isBatch, int newBps)
		{
			if ((this.bps != 16) ||(newBps != 8))
				throw new Exception("Invalid usage for ReduceBitDepth");

			// Batch data is packed at w*spp samples per row; otherwise rows are RowStride samples
			// long.
			int destStride = isBatch? w * spp : RowStride;
			long offSetGlobal = GlobalIndex * this.GetBoundedImageBufferSize(isBatch)/2;

			if (this.GlobalIndex >= 0)
				InteropPM.from16to8(this.Width, this.Height, this.SamplesPerPixel, destStride*2, this.GlobalImageBuffer, offSetGlobal    );
			else
				InteropPM.from16to8(this.Width, this.Height, this.SamplesPerPixel, destStride*2, this.bufImage, 0);
			this.bps = newBps;
		}

		/// <summary>
		/// Copy variant: writes 8-bit data into a new buffer half the size and replaces
		/// ImageBuffer, which disposes the 16-bit buffer.
		/// </summary>
		public  void ReduceBitDepth()
		{
			int newBps = 8;

			if ((this.bps != 16) || (newBps != 8))
				throw new Exception("Invalid usage for ReduceBitDepth");


			// The source rows are tightly packed in a flat buffer, else RowStride long; the stride is passed in bytes.
			int destStride = Width* SamplesPerPixel;

			PBuffer afterBitDepthRdc = MemoryManager.AllocOptimal(this.ImageBuffer.Length/2, false);
			InteropPM.from16to8copy(this.Width, this.Height, this.SamplesPerPixel, (isBufferFlat? w* spp : RowStride)*2, 
				this.ImageBuffer, 0, afterBitDepthRdc, 0);

			this.ImageBuffer = afterBitDepthRdc;

			this.bps = newBps;
		}

		/// <summary>
		/// Scales to the box edge that matches the image's orientation: 6000x4000 into 1000x1000
		/// gives 1000x666, and 4000x6000 gives 666x1000. It goes through Resize, which may read
		/// Radiance files directly.
		/// </summary>
		public  void Rescale(Size maxSize)
		{
			int aftWidth, aftHeight;

			float r = ((float)Width)/ Height;
		
			if (r >= 1f)
			{
				
				aftWidth = maxSize.Width;
				aftHeight = (int)(aftWidth/r); 
			}else
			{
				aftHeight = maxSize.Height;
				aftWidth = (int)(aftHeight*r); 
			}


			Resize(new Size(aftWidth, aftHeight));

		}

		/// <summary>
		/// Applies the sRGB curve to the slot or the own buffer. Quality is picked as in
		/// GetRawBuffer, and the slot offset is halved when loading 16 bits as 8.
		/// </summary>
		public  void GammaCorrectRAW()
		{			
			EDemosaicingQuality qual = this.IsLowQualityRaw? EDemosaicingQuality.Fast : RegistryAccess.DemosaicingQuality;


			int numThreads = RegistryAccess.NumberOfProcessorsToUse;

			if (numThreads > RegistryAccess.NumberOfProcessors)
				numThreads = RegistryAccess.NumberOfProcessors;//really important avoidCrash

			if (this.GlobalIndex >= 0)
			{
				long offSetGlobal = GlobalIndex * this.GetBoundedImageBufferSize(true);

                if (this.Load16As8)
                    offSetGlobal /= 2;
				InteropPM.apply_srgb_curve(numThreads, (int)qual, w, h, spp, bps, RowStride, this.GlobalImageBuffer, offSetGlobal);

			}else
			{
				InteropPM.apply_srgb_curve(numThreads, (int)qual, w, h, spp, bps, RowStride, this.ImageBuffer);
			}
		
		}



		public delegate bool BoolInvoker();
		/// <summary>
		/// Public and static, so the check can be replaced; by default it calls
		/// RegistrationController.UnregisteredVersion.
		/// </summary>
		public static BoolInvoker UnregisteredVersion = new BoolInvoker(RegistrationController.UnregisteredVersion);



        /// <summary>
        /// Only when UnregisteredVersion returns true, calls InteropPM.pmgj on the own buffer with
        /// the image geometry and pm.dat from the application folder; its result is not used.
        /// </summary>
        public void Qwertyuiop()
        {
			if (UnregisteredVersion()) 
			{
				int res = InteropPM.pmgj(Width, Height, RowStride, SamplesPerPixel, BitsPerSample, 
					String.Format("{0}\\pm.dat", RegistryAccess.MainApplicationPath), this.ImageBuffer);
			}

        }
		
		
        /// <summary>
        /// Returns an empty string unless tracing is on. Buffer bytes are dumped only for a
        /// shareable buffer.
        /// </summary>
        public string GetDebugDump()
        {
            StringBuilder sbm = new StringBuilder("");
            

            if (MiscUtils.TracingEnabled)
            {
				sbm.AppendFormat("***Begin Dump of image {0}\r\n", this.ToString());
				
				sbm.AppendFormat("Width={0}({1})\r\n",  Width, w);
				sbm.AppendFormat("Height={0}({1})\r\n",  Height, h);
				sbm.AppendFormat("BPS={0}({1})\r\n",  BitsPerSample, bps);
				sbm.AppendFormat("SPP={0}({1})\r\n",  SamplesPerPixel, spp);
				sbm.AppendFormat("Stride={0}\r\n",  RowStride, w);
			
					if (this.HasBuffer && this.ImageBuffer.Shareable)
						sbm.AppendFormat("Buff({0})={1}\r\n",  this.ImageBuffer.Length, MiscUtils.DumpArrayRange(this.ImageBuffer, 0, 10));
					else
						sbm.Append("---No buffer\r\n");



				if (this.ExifBuffer!=null)
				{
					sbm.AppendFormat("Exif({0})={1}\r\n",  this.ExifBuffer.Length, MiscUtils.DumpArrayRange(this.ExifBuffer, 0, 10));
				}else
					sbm.Append("---No Exif buffer\r\n");
			

				if (this.IccProfile!=null)
				{
					sbm.AppendFormat("IccProfile({0}({2}))={1}\r\n",  IccProfile.Length, MiscUtils.DumpArrayRange(this.IccProfile, 0, 10), this.profileLen);
				}else
					sbm.Append("---No IccProfile\r\n");

				if (this.Histogram!=null)
				{
					sbm.AppendFormat("Histogram({0})={1}\r\n",  this.Histogram.Length, MiscUtils.DumpArrayRange(this.Histogram, 0, 10));
				}else
					sbm.Append("---No Histogram\r\n");


				if (this.info == null)
					sbm.Append("!!!Info is null\r\n");


				sbm.AppendFormat("***End Dump of image {0}\r\n", this.ToString());

            }

            return sbm.ToString();

        }

        





		/// <summary>
		/// Passes the row length in bytes: RowStride times bytes per sample at the current depth,
		/// or w*4 when realBps is 32. CA is marked as reduced whatever the native call returns.
		/// </summary>
		public void ReduceCA(int realBps)
		{
			int srcImageWholeRowStride = this.RowStride * BytesPerPixel;

			if (realBps == 32)
				srcImageWholeRowStride = this.w * 4;

			int res = InteropWrapper.CorrectCA(w, h,	 
				srcImageWholeRowStride,		realBps, this.bufImage);



			caReduced = true;

		}

		public void ReduceCA()
		{
			this.ReduceCA(this.bps);
		}

		/// <summary>
		/// Works in place on the own buffer with 32 as the pixel depth, and marks the image as
		/// denoised.
		/// </summary>
		public void ReduceNoise1(int denoisingStrength)
		{
			int res = InteropWrapper.Denoise1(
				denoisingStrength,
				w, 
				h, 
				0, //darker parts denoise
				3,//denoising isoLum-chrom
				32, //pixelDepth,
				bufImage);

			denoised = true;

		}

		public void ReduceNoise1()
		{
			this.ReduceNoise1(100);
		}

		/// <summary>
		/// Above 16 bits it uses ReduceNoise1; otherwise it uses ReduceNoise2 at full strength.
		/// </summary>
		public void ReduceNoise()
		{			
            if (BitsPerSample > 16)
                this.ReduceNoise1();
            else
                this.ReduceNoise2();
		}




        public void ReduceNoise(int denoisingStrength)
        {
            if (BitsPerSample > 16)
                this.ReduceNoise1(denoisingStrength);
            else
                this.ReduceNoise2(denoisingStrength);

        }



        /// <summary>
        /// Reads the own buffer and writes a new buffer of the same length, using default settings
        /// with the strength as the first entry. Scratch memory sized by mem4denoise is freed in
        /// every case. A negative result throws; on success the old buffer is disposed and the new
        /// one kept.
        /// </summary>
        public void ReduceNoise2(float strengthFactor)
        {
            if (this.bps > 16)
                throw new NotImplementedException("This noise reduction is only available for 8 and 16 bits images.");

            int res = int.MinValue;



            PBuffer reduced = MemoryManager.AllocOptimal(this.ImageBuffer.Length, false);

            float[] denSettings = new float[21];

            InteropPM.NR_def(denSettings);

            denSettings[0] = strengthFactor;
            int blockSizePix = RegistryAccess.NumberOfProcessorsToUse > 1  ? 512 : 2048;//small memory for multiproc

            int extBlockMem = InteropPM.mem4denoise(Width, Height, blockSizePix, RegistryAccess.NumberOfProcessorsToUse);

            //allocate memory for denoising
            PBuffer mem4denoise = MemoryManager.AllocMem(extBlockMem, false);

            try
            {
                res = InteropPM.Denoise2(this.Width, this.Height, this.SamplesPerPixel, this.RowStride, this.BitsPerSample,
                    blockSizePix, RegistryAccess.NumberOfProcessorsToUse, denSettings, mem4denoise, this.ImageBuffer, reduced);
            }finally
            {
                MemoryManager.FreeMem(mem4denoise);
            }

            if (res < 0)
            {
                throw new QuarevelException("An error occurred during noise reduction(2): {0}", res);
            }
            
            this.RemoveBuffer();

			
            this.bufImage = reduced;//...then, put the new data in ImageBuffer.

            this.denoised = true;

        }


        /// <summary>
        /// Converts a percentage to a factor, so 75 becomes 0.75.
        /// </summary>
        public void ReduceNoise2(int strengthPercentage)
        {
            this.ReduceNoise2(((float)strengthPercentage)/100);

        }


        public void ReduceNoise2()
        {
            this.ReduceNoise2(1f);

        }


        public void DeNoise2(int strength)//called by web service
        {
            this.ReduceNoise2(strength);

        }





        /// <summary>
        /// True only when both images have own buffers of equal length, the same depth, samples and
        /// size, and the native comparison returns 1. False for null.
        /// </summary>
        public bool CompareImages(PhotoImage img)
        {           

            if (img != null && img.HasBuffer && this.HasBuffer &&  this.ImageBuffer.Length == img.ImageBuffer.Length&&
                this.bps == img.bps && this.spp == img.spp  &&
                this.Width == img.Width && this.Height == img.Height)
                return InteropPM.memBlocksEqual(this.ImageBuffer, img.ImageBuffer, this.ImageBuffer.Length) == 1;
            else return false;



        }
		/***********************************************************/
		#endregion
	}
}
