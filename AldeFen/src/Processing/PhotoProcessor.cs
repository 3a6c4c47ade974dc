using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Quarevel.Utils;
using GarroLio;
using GarroLio.Exceptions;
using static GarroLio.QuarevelCallbacks;

using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
    using Utils = Quarevel.Utils;
    /// <summary>
    /// Subclasses supply ProcessPhoto; this base class owns the input and output PhotoImage arrays,
    /// the stacked buffer and the auxiliary mask and watermark buffers, and releases them in
    /// Dispose according to the DisposeInput and DisposeOutput flags.
    /// </summary>
    public abstract class PhotoProcessor : IDisposable, IProcess
    {
        #region Members

        #region Inputs
        /// <summary>
        /// Replacing this array through InputPhotos disposes the previous photos only while
        /// disposeInput is true; the InputPhoto setter writes slot 0 directly and disposes nothing.
        /// </summary>
        private PhotoImage[] input;                         // pm_image_struct   // input images
        private PhotoImage[] output;                        // pm_image_struct   // result
        #endregion

        /// <summary>
        /// LoadThreaded also requires nbProc to be above 1, so setting this flag alone does not
        /// enable threaded loading while nbProc keeps its initial value of 1.
        /// </summary>
        protected bool loadThreaded = false;
        private string name = "Unamed process";             // name of the photoprocessor instance
        protected XmpSettings settings;                     // Settings used for processing
        /// <summary>
        /// Incremented by LoadImageBufferBase when a threaded load starts and decremented by
        /// OneImageBufferLoaded when it ends; LoadImages waits for it to fall back to zero before
        /// touching the stack.
        /// </summary>
        private int nbRunningLoader = 0;                    // nb of loader instances running at once
        protected bool isIntegre = false;                   // flag to know if there is no incoherance between photos
        protected bool doLoadImages = true;                 // flag to indicate if images should be loaded from files
        protected bool loadAsBatch = true;
        /// <summary>
        /// Upper bound on concurrent loaders: LoadImageBufferBase waits while nbRunningLoader has
        /// reached this value, and LoadThreaded is false unless it exceeds 1.
        /// </summary>
        private int nbProc = 1;                             // nb of processors to use for the operation

        /// <summary>
        /// Width of one slot of the stack: set to the largest input width by SetImageProperties,
        /// then reduced by alignment, aspect-ratio cropping or the AllowDifferentSize crop.
        /// </summary>
        public int w;
        public int h;
        /// <summary>
        /// Bits per sample of the inputs; byte offsets throughout the class use bpsIn &gt;&gt; 3,
        /// so 16 gives 2 bytes per sample and 8 gives 1.
        /// </summary>
        public int bpsIn;
        /// <summary>
        /// Output depth in bits; CapOutputBufferSize and SelectiveProcessing size output buffers
        /// with bpsOut &gt;&gt; 3 bytes per sample.
        /// </summary>
        public int bpsOut;
        public int spp;
        public int flip;
        /// <summary>
        /// Byte length of one slot as reported by GetBoundedImageBufferSize; slot i of the stack
        /// starts at i * size for the flat copies, the disk write and ReStackBigBuffer.
        /// </summary>
        public long size;
        /// <summary>
        /// Row stride of the first input; when it exceeds w * spp the rows carry padding and
        /// bytesUnAligned is set, which switches LoadImages to a row-by-row copy.
        /// </summary>
        public int stride;
        public int profileLen;
        public int iptcLen;
        public int dpi;
        public int orientation;
        protected bool isPreview = false;         // flag to indicate a preview processing
        protected bool isLoupe = false;           // flag to indicate a loupe processing
        protected float previewToSourceRatio;     // ratio of the preview image (need for some methods to not rush over some details)
        /// <summary>
        /// Tolerance for the dimension check in CheckIntegrity: with a smallest width of 1000, a
        /// largest width up to 1050 passes.
        /// </summary>
        private const double AllowedSizeVariation = 1.05;   // allowed ratio of size variation between an image and the following image
        /// <summary>
        /// GetDelta copies the first seven EXIF integers of each photo into the array handed to
        /// InteropWrapper.GetEV.
        /// </summary>
        private const int EVDataSize = 7;                   // number of exif values per image used to compute the EV
        protected bool allowSingleFileSelectiveProcessing = true;
        /// <summary>
        /// Copied once from the photo with the median EV; SetImageProperties and LoadImages leave
        /// it alone once it is non-null, so it survives later property refreshes.
        /// </summary>
        protected int[] exifBuffer;
        protected int[] gpsBuffer;
        protected byte[] profileBuffer;
        protected byte[] iptcBuffer;

        #region integration : for aligned areas and GhostMask
        /// <summary>
        /// Indexed in step with photoAssignedGhostedRects: entry i is a bitmask for a ghosted
        /// region and photoAssignedGhostedRects[i] names the selective input to take it from, or -1
        /// to skip it.
        /// </summary>
        protected byte[][] coordGhostedRects;
        protected int[] photoAssignedGhostedRects;
        protected PBuffer ghostMask;
        #endregion

        /// <summary>
        /// Filled lazily by IndexFixedExpo with -1 for each image.
        /// </summary>
        protected int[] indexFixedExpo;            // for the messy world of exposure bracketing

        protected PhotoImage[] selectiveInput;

        protected byte[] xmpDataBuffer;
        protected byte[] lensInfo;
        protected String fileName;

        /// <summary>
        /// Recomputed whenever the geometry changes; LoadImages reads it to decide between a
        /// row-by-row copy and a flat copy.
        /// </summary>
        protected bool bytesUnAligned = false;
        /// <summary>
        /// When true, each photo loads straight into its slot of imagesBuffer (GlobalIndex and
        /// GlobalImageBuffer) instead of into its own buffer followed by a copy.
        /// </summary>
        protected bool useGlobalBuffer = false;
        protected PBuffer imagesBuffer;                  // for input image buffer
        private bool clearImagesBufferOnLoad = true;  // used to manage memory on multi-load
        private bool resizeInputImagesAfterAlign = true;    // used to manage memory on multi-load

        // for (low memory) preloads and the need to store high res buffer on disk
        protected PBuffer lowResImagesBuffer;
        protected Size lowResSize = new Size();

        protected PBuffer savedBuffer = null;            // for selective invisible watermarking
        protected bool onlyReplacement = false;         // if we reuse savedBuffer, only get replacement part
        protected bool isSelectiveProcessing = false;   // if we are doing a selective processing

        /// <summary>
        /// Temporary file written by WriteBigBufferToDisk; DisposeImagesBuffer deletes it unless
        /// dontRemoveBigBufferFromDisk or keepDiskCopy is set.
        /// </summary>
        string storedImageBufferFileName;
        protected EImageFormatType imageFormat;

        /// <summary>
        /// Taken from the first photo only when there is more than one input and that photo is raw;
        /// otherwise it is 0.
        /// </summary>
        protected float rawColorScalingNoHL;

        #region progress reporting
        DateTime startTime;
        DateTime endTime;
        protected int numSteps;               // number of steps in the whole process, used for progress reporting
        protected int progress;           // Current progress   
        #endregion

        #region processing invocation
        /// <summary>
        /// Volatile so that a write made by StopProcessing on the caller's thread is seen by the
        /// processing thread; ExecuteProcess resets it to false on entry.
        /// </summary>
        volatile bool cancelImagingOperation = false;   // flag to to be checked often bu Process to see if it has to cancel

        /// <summary>
        /// Set per image inside LoadImages: true when the photo had no buffer yet and must be read
        /// from its file, which also decides whether its buffer is removed after copying.
        /// </summary>
        protected bool loadImage;

        #region threading
        /// <summary>
        /// Thread created by StartProcess; StopProcessing aborts it, and SetImagesAlignment aborts
        /// only when it is running on this thread.
        /// </summary>
        protected Thread processThread;
        /// <summary>
        /// Stored by StartProcess and invoked asynchronously by InvokeExecuteProcess with the final
        /// EProcessDoneState.
        /// </summary>
        ProcessingDoneHandler callBack;

        /// <summary>
        /// Created on first read of ProgressMeter, so progress calls work even when no notifier was
        /// assigned.
        /// </summary>
        private ProgressNotifier progressMeter;
        #endregion
        #endregion

        #region misc

        private bool flipRawOnLoad = true;
        // dispose methods
        private bool disposeInput = true;
        /// <summary>
        /// Defaults to false, so output photos outlive the processor unless a caller opts in.
        /// </summary>
        private bool disposeOutput = false;
        private bool disposeBufferOnDisk = true;

        private bool isMaintainingAspectRatioAfterCrop = false;   // flag to maintain aspect ratio after crop (alignement)

        Exception lastException;

        bool cancelled = false;
        bool scratchDisk = false;

        /// <summary>
        /// Reset to false by CheckIntegrity; while false and AlignImages holds, ExecuteProcess
        /// aligns the stack and AlignSteps counts alignment time.
        /// </summary>
        bool imagesAligned = false;              // true if we have computed alignment
        /// <summary>
        /// When set through SetDelta, GetDelta returns this array instead of computing EVs from
        /// EXIF data.
        /// </summary>
        float[] savedDeltaT;

        #endregion

        /// <summary>
        /// When set, LoadImages sizes the extra raw space from these resolutions instead of the
        /// first photo's own Info.
        /// </summary>
        public ImageInfo rawInfo;         // used to hold raw info that will be use for high res buffer if processing on preview
        long sizeEstimated;

        private bool useFakeExposures;

        #endregion

        /// <summary>
        /// Called by ExecuteProcess after loading, multi-image denoising and alignment; PostProcess
        /// then runs only if this left an OutputPhoto with a non-null ImageBuffer and the run is
        /// not a preview.
        /// </summary>
        protected abstract void ProcessPhoto();

        public virtual XmpSettings BaseSettings { get { return settings; } }
        public bool UsesFakeExposures
        {
            get { return useFakeExposures; }
            set { useFakeExposures = value; }
        }

        public bool LoadImagesRequired
        {
            get { return doLoadImages; }
            set { doLoadImages = value; }
        }
        public bool IsMaintainingAspectRatioAfterCrop
        {
            get { return isMaintainingAspectRatioAfterCrop; }
            set { isMaintainingAspectRatioAfterCrop = value; }
        }

        /// <summary>
        /// A 1 bit PBuffer used for ghost masking a selective processing
        /// </summary>
        public PBuffer GhostMask
        {
            get { return ghostMask; }
            // Disposes the mask held before storing the new one, so the processor owns whichever
            // mask it currently holds and Dispose releases it.
            set
            {
                if (ghostMask != null)
                    ghostMask.Dispose();
                ghostMask = value;
            }
        }

        /// <summary>
        /// The first read builds an array of NbImages entries set to -1 and caches it; a later
        /// change in the number of inputs does not resize the cached array.
        /// </summary>
        public int[] IndexFixedExpo
        {
            get
            {
                if (indexFixedExpo == null)
                {
                    indexFixedExpo = new int[NbImages];
                    for (int i = 0; i < NbImages; i++)
                    {
                        indexFixedExpo[i] = -1;
                    }
                }
                return indexFixedExpo;
            }
            set { indexFixedExpo = value; }
        }

        public int[] ExifBuffer
        {
            get { return exifBuffer; }
            set { exifBuffer = value; }
        }

        public byte[] IptcBuffer { get { return this.iptcBuffer; } }


        /// <summary>
        /// Like GhostMask, the setter disposes the previously held buffer before keeping the new
        /// one, and Dispose releases whatever is held at the end.
        /// </summary>
        public PBuffer SavedProcessedBuffer
        {
            get { return savedBuffer; }
            set
            {
                if (savedBuffer != null)
                    savedBuffer.Dispose();
                savedBuffer = value;
            }
        }

        public bool OnlyReplacement
        {
            get { return onlyReplacement; }
            set { onlyReplacement = value; }
        }

        // coordGhostedRects[i] == null if i-th buffer is not to be ghost-masked for this output photo
        public byte[][] CoordGhostedRects
        {
            get { return coordGhostedRects; }
            set { coordGhostedRects = value; }
        }
        public int[] PhotoAssignedGhostedRects
        {
            get { return photoAssignedGhostedRects; }
            set { photoAssignedGhostedRects = value; }
        }

        public bool IsSelectiveProcessing
        {
            get { return isSelectiveProcessing; }
            set { isSelectiveProcessing = value; }
        }

        /// <summary>
        /// The previous selective photos are disposed only when disposeInput is true, mirroring the
        /// InputPhotos setter.
        /// </summary>
        public PhotoImage[] SelectiveInputPhotos
        {
            get { return selectiveInput; }
            set
            {
                if (disposeInput)
                {
                    if (selectiveInput != null)
                        foreach (PhotoImage p in selectiveInput)
                        {
                            if (p != null)
                                p.Dispose();
                        }
                }
                selectiveInput = value;
            }
        }


        /// <summary>
        /// When loading images, clear the buffer with photo data (to manage memory) before each load
        /// </summary>
        public bool ClearImagesBufferOnLoad
        {
            get { return clearImagesBufferOnLoad; }
            set { clearImagesBufferOnLoad = value; }
        }

        /// <summary>
        /// When loading images, we align images after loading. This flags control if we resize the width and
        /// height of the input photos after alignment. During the process of Threasholding, we don't want to alter
        /// the width and height of the input photos.
        /// </summary>
        public bool ResizeInputImagesAfterAlign
        {
            get { return resizeInputImagesAfterAlign; }
            set { resizeInputImagesAfterAlign = value; }
        }

        /// <summary>
        /// Angle in degrees to flip than image after loading, unimplemented for now
        /// </summary>
        public int FlipAngle { get { return 0; } }

        public bool FlipRawsOnLoad
        {
            get { return flipRawOnLoad; }
            set { flipRawOnLoad = value; }
        }

        public virtual String MethodName { get { return string.Empty; } }

        // for reporting progress
        protected bool ImagingOperationCancelled { get { return cancelImagingOperation; } }

        public ProgressNotifier ProgressMeter
        {
            get
            {
                if (progressMeter == null)
                {
                    progressMeter = new ProgressNotifier();
                }
                return progressMeter;
            }
            set { progressMeter = value; }
        }

        /// <summary>
        /// With disposeInput false the old photos stay alive, which lets several processors share
        /// the same PhotoImage objects.
        /// </summary>
        public PhotoImage[] InputPhotos
        {
            get { return input; }
            set
            {
                if (disposeInput)
                {
                    if (input != null)
                        foreach (PhotoImage p in input)
                        {
                            if (p != null)
                                p.Dispose();
                        }
                }
                input = value;
            }
        }

        /// <summary>
        /// Convenience for setting a single input photo
        /// </summary>
        public PhotoImage InputPhoto
        {
            // Reading throws when no input array exists; writing creates a one-element array only
            // when none exists and otherwise overwrites slot 0 of the current array, keeping any
            // other inputs and without disposing the photo it replaces.
            get { return input[0]; }
            set
            {
                if (input == null)
                {
                    input = new PhotoImage[1];
                }
                input[0] = value;
            }
        }

        public bool Cancelled
        {
            get { return cancelled; }
            set
            {
                cancelled = value;
            }
        }

        public PBuffer InputPhotosBuffer
        {
            get
            {
                // Lazy load: the first read checks integrity and stacks every input, so it throws
                // the CheckIntegrity error when no inputs are set.
                if (imagesBuffer == null)
                {
                    CheckIntegrity();
                    LoadImages();
                }
                return imagesBuffer;
            }

            // Disposes the current stack before storing the new one, so assigning null releases
            // it.
            set
            {
                if (imagesBuffer != null)
                    imagesBuffer.Dispose();
                imagesBuffer = value;
            }
        }

        public PBuffer LowResInputPhotosBuffer
        {
            get { return lowResImagesBuffer; }
            set
            {
                if (lowResImagesBuffer != null)
                    lowResImagesBuffer.Dispose();
                lowResImagesBuffer = value;
            }
        }

        public Size LowResInputPhotosImageSize { get { return lowResSize; } }

        /// <summary>
        /// Internal filename for temporarily writing input images to disk 
        /// </summary>
        public string StoredImageBufferFileName
        {
            get { return storedImageBufferFileName; }
            set { storedImageBufferFileName = value; }
        }

        public virtual PhotoImage[] OutputPhotos
        {
            get { return output; }
            set
            {
                // Old outputs are disposed only when disposeOutput is true; by default they stay
                // alive for the caller.
                if (output != null && disposeOutput)
                {
                    foreach (PhotoImage p in output)
                    {
                        if (p != null)
                            p.Dispose();
                    }
                }
                output = value;
            }
        }


        public virtual PhotoImage OutputPhoto
        {
            get { return (OutputPhotos != null && OutputPhotos.Length > 0) ? OutputPhotos[0] : null; }
            // Goes through the virtual OutputPhotos twice: it stores a new one-element array and
            // then writes the photo into the array the getter returns.
            set { OutputPhotos = new PhotoImage[1]; OutputPhotos[0] = value; }
        }

        public String Name { get { return name; } set { name = value; } }

        public bool UseGlobalBuffer
        {
            get { return useGlobalBuffer; }
            set { useGlobalBuffer = value; }
        }

        public bool HasGlobalBuffer
        {
            get { return imagesBuffer != null && useGlobalBuffer; }
        }

        public bool UseScratchDisk
        {
            get { return scratchDisk; }
            set { scratchDisk = value; }
        }

        public bool LoadThreaded
        {
            // True only when threading was requested and more than one loader may run at once.
            get { return loadThreaded && nbProc > 1; }
            set { loadThreaded = value; }
        }
        /// <summary>
        /// Throws when InputPhotos is null; most geometry and step computations depend on it.
        /// </summary>
        public int NbImages { get { return InputPhotos.Length; } }

        protected virtual int NumSteps
        {
            get
            {
                // Same sum as InitProcess; ExecuteProcess uses it as the total when it reports
                // alignment progress.
                return ImageLoadSteps + DenoiseSteps + AlignSteps;
            }
        }

        // flag set to true when consistency of input checked
        public bool IsIntegre
        {
            get { return isIntegre; }
            set { isIntegre = value; }
        }

        // preview processing
        public bool IsPreview
        {
            get { return isPreview; }
            set { isPreview = value; }
        }

        public bool IsLoupe
        {
            get { return isLoupe; }
            set { isLoupe = value; }
        }

        System.Drawing.Size nonLoupeImageSize;
        public System.Drawing.Size NonLoupeImageSize
        {
            get { return nonLoupeImageSize; }
            set { nonLoupeImageSize = value; }
        }

        public float PreviewToSourceRatio
        {
            get
            {
                // Non-positive values, including the default 0, read back as 1.0, meaning preview
                // and source share a scale.
                if (previewToSourceRatio > 0)
                    return previewToSourceRatio;
                return 1.0f;
            }
            set { previewToSourceRatio = value; }
        }

        public EColorProfile OutputColorSpace
        {
            // A missing key or a non-int value reads as 0 cast to EColorProfile.
            get { return (EColorProfile)GetPropertyInt("OutputColorSpace"); }
            set { this["OutputColorSpace"] = (int)value; }
        }

        public bool HasRaws
        {
            get
            {
                // True when at least one input is raw; a null slot in InputPhotos makes the loop
                // throw.
                bool hasRaws = false;
                if (InputPhotos != null && InputPhotos.Length > 0)
                {
                    foreach (PhotoImage p in InputPhotos)
                    {
                        if (p.IsRaw)
                            hasRaws = true;
                    }
                }
                return hasRaws;
            }
        }

        public object this[string key]
        {
            // Forwards to the XmpSettings indexer, so it throws NullReferenceException while
            // settings is null.
            get { return settings[key]; }
            set { settings[key] = value; }
        }

        public bool AllowDifferentSize
        {
            get { return settings.AllowDifferentSize; }
            set { settings.AllowDifferentSize = value; }
        }

        public bool AlignImages
        {
            // False with fewer than two images or no settings, so single photos are never aligned;
            // the setter still needs settings to be non-null.
            get { return settings != null && settings.AlignImages && NbImages > 1; }
            set { settings.AlignImages = value; }
        }
        public EAlignmentType AlignmentType
        {
            get { return settings.AlignmentType; }
            set { settings.AlignmentType = value; }
        }
        public float AligmentMaxShiftProportion
        {
            get { return settings.AlignmentMaxShiftProportion; }
            set { settings.AlignmentMaxShiftProportion = value; }
        }
        public bool AlignmentCrop
        {
            get { return settings.AlignmentCrop; }
            set { settings.AlignmentCrop = value; }
        }

        // Number of steps to complete : Load + Align + Denoise
        protected int ImageLoadSteps
        {
            // Loading time units for all images; LoadImages reports (i + 1) * ImageLoadTime
            // against this total.
            get { return NbImages * QuarevelConstants.ImageLoadTime; }
        }
        protected int DenoiseSteps
        {
            get
            {
                // Single-image denoising is applied to the output after ProcessPhoto, so it adds
                // no steps to the stack phase.
                if (ReduceNoise == ENoiseReductionType.DenoiseSingleImage)
                    return 0;
                return GetNumberOfImagesToDenoise() * QuarevelConstants.ImageDenoiseTime;
            }
        }
        protected int AlignSteps
        {
            // Counted only while alignment is still pending: with four images this gives
            // ImageAlignTime * 4 / 2, that is two alignment units.
            get { return (AlignImages && !(imagesAligned)) ? QuarevelConstants.ImageAlignTime * NbImages / 2 : 0; }
        }

        public virtual string FileSuffix
        {
            get
            {
                // The suffix comes from registry settings: none when appending is off, the
                // subclass's DefaultFileSuffix for the regular type, otherwise the custom text.
                if (RegistryAccess.PhotoNamingAppendSuffix)
                {
                    if (RegistryAccess.PhotoNamingSuffixType == EDefaultNameSuffixType.RegularSuffix)
                        return DefaultFileSuffix;
                    else
                        return RegistryAccess.PhotoNamingCustomSuffix;
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        protected virtual String DefaultFileSuffix
        {
            get { return string.Empty; }
        }
        public TimeSpan ProcessDuration
        {
            // Meaningful only after ExecuteProcess finishes normally, since endTime is set only on
            // that path.
            get { return endTime - startTime; }
        }
        public Hashtable Properties
        {
            get
            {
                // The getter copies every settings entry into a new Hashtable, so editing the
                // result leaves the settings untouched.
                Hashtable result = new Hashtable();
                foreach (DictionaryEntry e in settings)
                {
                    result.Add(e.Key, e.Value);
                }
                return result;
            }
            set
            {
                // Each key is cast to string and written through the indexer; a null table is
                // ignored, a non-string key throws InvalidCastException.
                if (value != null)
                {
                    foreach (DictionaryEntry e in value)
                    {
                        this[(string)e.Key] = e.Value;
                    }
                }
            }
        }

        public bool DisposeInput
        {
            get { return disposeInput; }
            set { disposeInput = value; }
        }

        public bool DisposeOutput
        {
            get { return disposeOutput; }
            set { disposeOutput = value; }
        }
        public bool DisposeBufferOnDisk
        {
            get { return disposeBufferOnDisk; }
            set { disposeBufferOnDisk = value; }
        }

        public Exception LastException
        {
            get { return lastException; }
            set { lastException = value; }
        }

        public byte[] ProfileBuffer
        {
            get { return this.profileBuffer; }
            set { this.profileBuffer = value; }
        }

        public virtual int MemoryNeeded
        {
            get
            {
                // Bytes per pixel: 3 samples at 16 bits give 3 * 2 = 6.
                int pixSize = (int)(spp * (bpsIn >> 3));
                Utils.MiscUtils.TraceMsg("pixSize={0}, w={1}, h={2}, nbi={3}", pixSize, w, h, NbImages);

                // 19 bytes per pixel of generous pad for the internal buffers, plus the buffers of all input images
                long memNeeded = (long)w * (long)h * (19 + (pixSize + 2L) * NbImages);
                Utils.MiscUtils.TraceMsg("memNeeded={0}", memNeeded);

                // Converted to decimal megabytes, so the example above returns 516.
                memNeeded = memNeeded / 1000000;
                Utils.MiscUtils.TraceMsg("realMemNeeded={0}", memNeeded);
                return (int)memNeeded;
            }
        }

        public virtual bool Downsize16To8
        {
            get
            {
                // True for 16-bit inputs whose images total more than 120000000 pixels, when
                // either the platform is not 64-bit or both a 16-bit three-channel stack exceeds
                // 2147483648 bytes and alignment is on (&& binds before ||). Example: three
                // 6000x7000 images total 126,000,000 pixels; on 64-bit the stack is 756,000,000
                // bytes, so the result is false, while on 32-bit it is true.
                return (bpsIn == 16
                    && ((long)w * (long)h * NbImages > 120000000)
                    && (!RegistryAccess.IsPlatform64Bits || ((long)w * (long)h * NbImages * 3 * 2) > 2147483648L && AlignImages));
            }
        }

        public virtual ENoiseReductionType ReduceNoise
        {
            // Base behaviour is no denoising; the setters here discard the value, so only
            // overriding subclasses can change these options.
            get { return (ENoiseReductionType)ENoiseReductionType.DontDenoise; }
            set { ; }
        }

        public virtual int NoiseReductionStrength
        {
            get { return 100; }
            set { ; }
        }

        public virtual bool ReduceChromaticAberrations
        {
            get { return false; }
            set { ; }
        }

        public virtual bool ProcessBGR2RGB
        {
            get { return false; }
            set { ; }
        }

        bool applyWatermark;
        public bool ApplyWatermark
        {
            get { return applyWatermark; }
            set { applyWatermark = value; }
        }

        public PhotoProcessor()
        {
            // Watermarking is on by default for every processor.
            ApplyWatermark = true;
        }

        public void ApplySettings(IDictionary dict)
        {
            // Same effect as the Properties setter, except that a null dictionary throws instead
            // of being ignored.
            foreach (DictionaryEntry e in dict)
            {
                this[(string)e.Key] = e.Value;
            }
        }

        /// <summary>
        /// Gets the maximum and minimum size from all input photos
        /// </summary>
        /// <returns></returns>
        private Size[] GetInputPhotoBounds()
        {
            Size maxBounds = Size.Empty;
            Size minBounds = new Size(Int32.MaxValue, Int32.MaxValue);
            foreach (PhotoImage p in InputPhotos)
            {
                if (p.Width > maxBounds.Width)
                    maxBounds.Width = p.Width;
                if (p.Height > maxBounds.Height)
                    maxBounds.Height = p.Height;
                if (p.Width < minBounds.Width)
                    minBounds.Width = p.Width;
                if (p.Height < minBounds.Height)
                    minBounds.Height = p.Height;
            }
            Size[] result = { minBounds, maxBounds };
            return result;
        }

        public Size GetInputPhotoFirstSize()
        {
            return new Size(InputPhotos[0].Width, InputPhotos[0].Height);
        }

        private Size GetInputPhotoMaxSize()
        {
            Size[] bounds = GetInputPhotoBounds();
            return bounds[1];
        }

        private Size GetInputPhotoMinSize()
        {
            Size[] bounds = GetInputPhotoBounds();
            return bounds[0];
        }

        protected virtual void SetImageProperties(bool useMaxSize)
        {
            // The slot size always comes from the largest bounds over all inputs; depth, channels,
            // flip, stride and metadata come from the first photo.
            Size curSize = GetInputPhotoMaxSize();

            w = curSize.Width;
            h = curSize.Height;
            bpsIn = InputPhoto.BitsPerSample;
            spp = InputPhoto.SamplesPerPixel;
            flip = InputPhoto.Flip;
            // Setting the bounded size on the first photo first makes GetBoundedImageBufferSize,
            // and thus size, cover the largest input.
            InputPhoto.BoundedSize = curSize;
            size = InputPhoto.GetBoundedImageBufferSize(loadAsBatch);
            stride = InputPhoto.RowStride;
            // Example: w 1001 and spp 3 need 3003 samples per row; a stride of 3004 makes this
            // true.
            bytesUnAligned = stride > w * spp;
            dpi = InputPhoto.DPI;
            orientation = InputPhoto.Orientation;
            imageFormat = InputPhoto.ImageFormat;

            rawColorScalingNoHL = (NbImages > 1 && InputPhoto.IsRaw) ? InputPhoto.RawColorScalingNoHL : 0;

            if (exifBuffer == null)
            {
                // MedianPhotoIndex computes EVs from every photo's EXIF and falls back to photo 0
                // on any failure; only the first ImageInfo.ExifLength values are copied.
                PhotoImage photoForExif = InputPhotos[MedianPhotoIndex];
                if (photoForExif != null && photoForExif.ExifBuffer != null)
                {
                    var exifArray = new int[ImageInfo.ExifLength];
                    Array.Copy(photoForExif.ExifBuffer, exifArray, ImageInfo.ExifLength);
                    exifBuffer = exifArray;
                }
            }
            gpsBuffer = InputPhoto.GpsBuffer;
            // An ICC profile already supplied with a non-zero length is kept; otherwise the first
            // photo's profile replaces it.
            if (profileBuffer == null || profileLen == 0)
            {
                profileBuffer = InputPhoto.IccProfile;
                profileLen = InputPhoto.ProfileLen;
            }
            iptcBuffer = InputPhoto.IptcBuffer;
            iptcLen = InputPhoto.IptcLen;
            xmpDataBuffer = InputPhoto.XmpData;
            lensInfo = InputPhoto.LensInfo;
        }

        protected virtual void SetImageProperties()
        {
            SetImageProperties(true);
        }

        public virtual void CheckIntegrity()
        {
            // Integrity problems are for multiple inputs only 
            List<string> errors = new List<string>();
            bool doFlip = false; // set when the input images do not share the same flip flag
            bool checkSize = false;
            if (InputPhotos != null && InputPhotos.Length > 0)
            {
                // Any earlier alignment is forgotten, since the geometry is recomputed from the
                // photos as they are now.
                imagesAligned = false;
                SetImageProperties();

                fileName = InputPhoto.FileName;
                // Each differing property adds its message only once, however many photos
                // disagree; all messages are joined with newlines into one QuarevelException.
                foreach (PhotoImage p in InputPhotos)
                {
                    if (bpsIn != p.BitsPerSample)
                        if (!errors.Contains(LocalText.TextMsgErrDepth)) errors.Add(LocalText.TextMsgErrDepth);
                    if (spp != p.SamplesPerPixel)
                        if (!errors.Contains(LocalText.TextMsgErrChannels)) errors.Add(LocalText.TextMsgErrChannels);
                    if (imageFormat != p.ImageFormat)
                        if (!errors.Contains(LocalText.TextMsgErrFormat)) errors.Add(LocalText.TextMsgErrFormat);
                    if (flip != p.Flip)
                        doFlip = true;
                }
                Size[] dimBounds = GetInputPhotoBounds();
                if (checkSize && (dimBounds[1].Width > (dimBounds[0].Width * AllowedSizeVariation) || (dimBounds[1].Height > dimBounds[0].Height * AllowedSizeVariation)))
                    errors.Add(LocalText.TextMsgErrDim);

                bytesUnAligned = stride > w * spp;
            }
            else
                errors.Add(LocalText.TextMsgErrProcessNoImages);
            // The throw comes before the flip change, so a rejected set keeps the flips it had.
            if (errors.Count > 0)
                throw new QuarevelException(String.Join("\n", errors.ToArray()));
            // When the photos disagree on flip, every photo and the shared flip are set to 1 so
            // they are all handled the same way.
            if (doFlip)
            {
                flip = 1;
                foreach (PhotoImage p in InputPhotos)
                {
                    p.Flip = 1;
                }
            }
            // ExecuteProcess skips CheckIntegrity while this is true, and LoadImages sets it again
            // through its final CheckIntegrity.
            isIntegre = true;
        }

        public void SetDelta(float[] deltaT)
        {
            savedDeltaT = deltaT;
        }

        /// <summary>
        /// Packs seven EXIF values per image (three images give 21 floats); GetEV overwrites the
        /// array in place and the first NbImages entries are read as the EVs. A photo without an
        /// ExifBuffer makes this throw.
        /// </summary>
        public float[] GetDelta()
        {
            if (savedDeltaT != null)
                return savedDeltaT;
            float[] padData = new float[NbImages * EVDataSize];
            for (int i = 0; i < NbImages; i++)
            {
                for (int j = 0; j < EVDataSize; j++)
                {
                    padData[i * EVDataSize + j] = (float)InputPhotos[i].ExifBuffer[j];
                }
            }
            float[] EVs = new float[NbImages];
            InteropWrapper.GetEV(NbImages, padData);
            for (int i = 0; i < EVs.Length; i++)
            {
                EVs[i] = padData[i];
            }
            return EVs;
        }

        private int MedianPhotoIndex
        {
            get
            {
                // Sorts a copy of the EVs, takes entry NbImages / 2 and maps the value back to its
                // photo: EVs {0, -2, 2} sort to {-2, 0, 2}, the middle value 0 belongs to photo 0.
                // With four images the upper middle, index 2, is taken. Equal EVs map to the last
                // photo holding that value, since later indexes overwrite the hashtable entry.
                try
                {
                    // Without EXIF on the first photo, or on any exception, photo 0 is used.
                    if (NbImages > 0 && InputPhotos[0].ExifBuffer == null)
                        return 0;
                    float[] delta = (float[])GetDelta().Clone();
                    Hashtable inverseDeltaIndex = new Hashtable(delta.Length); // for picking up the right photo
                    for (int i = 0; i < delta.Length; i++)
                    {
                        inverseDeltaIndex[delta[i]] = i;
                    }
                    Array.Sort(delta);

                    return (int)inverseDeltaIndex[delta[NbImages / 2]];
                }
                catch (Exception)
                {
                }
                return 0;
            }
        }

        /// <summary>
        /// Median Photo is determined base of EV values read from EXIF, this is used in the UI
        /// </summary>
        public PhotoImage MedianPhoto
        {
            get
            {
                return InputPhotos[MedianPhotoIndex];
            }
        }

        /// <summary>
        /// Load the image buffer at the position indexed by imageIndex. Called within a BeginInvoke which immediatly
        /// returns, so it poses no memory risks with multiple bracket processing.
        /// Consumption of resources is limited depending on value of nbProc
        /// </summary> 
        protected virtual void LoadImageBuffer(int imageIndex)
        {
            // Loads the photo's own pixels, then reverses any rotation recorded for the photo so
            // the stack holds upright images.
            InputPhotos[imageIndex].LoadBuffer(loadAsBatch);
            if (InputPhotos[imageIndex].RotateByAngleAfterLoading != 0)
            {
                InputPhotos[imageIndex].UnFlip(InputPhotos[imageIndex].RotateByAngleAfterLoading);
            }
        }

        delegate void LoadImageHandler(int imageIndex);

        protected virtual void LoadImageBufferBase(int imageIndex)
        {
            // In threaded mode this waits until fewer than nbProc loaders run, counts the new one
            // and starts LoadImageBuffer asynchronously with OneImageBufferLoaded as completion
            // callback; otherwise it loads synchronously.
            if (LoadThreaded)
            {
                while (!(nbRunningLoader < nbProc))
                { }
                nbRunningLoader++;
                Utils.MiscUtils.TraceMsg("<*<*<*<*<*Starting a new loader: {0}>*>*>*>*>*", nbRunningLoader);
                LoadImageHandler lh = new LoadImageHandler(LoadImageBuffer);
                lh.BeginInvoke(imageIndex, new AsyncCallback(OneImageBufferLoaded), null);
            }
            else
                LoadImageBuffer(imageIndex);
        }

        // Update number of running loaders
        protected void OneImageBufferLoaded(IAsyncResult res)
        {
            // Called on the loader's completion; LoadImages waits on this counter before
            // post-processing the stack.
            nbRunningLoader--;
            Utils.MiscUtils.TraceMsg("<*<*<*<*<*Reducing running loader: {0}>*>*>*>*>*", nbRunningLoader);
        }

        // If using a single buffer to store all the processed images, we will use a size large enough to hold the largest photo,
        // to allow the comparison that follows to succeed, we'll make sure we only crop all photos to use the same size rectangle.
        private void CropPhotos()
        {
            // Slots are sized from the current w and h, which LoadImages has just set to the
            // smallest input bounds; a non-preview HdrGenerator with unghosting gets at least the
            // ghost pyramid size.
            long allInputImagesLen = (long)NbImages * (long)w * h * spp * (bpsIn >> 3);
            if (this is HdrGenerator)
            {
                if (!isPreview && (this as HdrGenerator).DoUnghost)
                {
                    long sizeForGhostMask = InteropWrapper.GetPyramLen(w, h) * spp * 4L;
                    allInputImagesLen = Math.Max(sizeForGhostMask, allInputImagesLen);
                }
            }
            PBuffer newImagesBuffer = MemoryManager.AllocMem(allInputImagesLen);

            // All photos are expected to share one global buffer, read from the first photo, and
            // each is found there by its GlobalIndex.
            PBuffer sourceBuffer = InputPhotos[0].GlobalImageBuffer;
            // The new stack replaces imagesBuffer before the old one is released, and the old one
            // is reached only through sourceBuffer, which is disposed once every photo has been
            // moved.
            imagesBuffer = newImagesBuffer;

            long newBufOffs = 0;
            for (int i = 0; i < NbImages; i++)
            {
                PhotoImage p = InputPhotos[i];
                if (i > 0)
                    newBufOffs = (long)p.BoundedSize.Width * (long)p.BoundedSize.Height * spp * p.GlobalIndex;
                InteropPM.CropAndMoveImage(sourceBuffer, newImagesBuffer, w, h, p.Width, p.Height, newBufOffs, p.GlobalIndex, this.bpsIn, this.bpsIn, spp, spp);

                // After the move every photo reports the common cropped size and points at the new
                // stack.
                p.Width = w;
                p.Height = h;
                p.BoundedSize = new Size(w, h);
                p.GlobalImageBuffer = newImagesBuffer;
            }
            sourceBuffer.Dispose();

        }

        // Restack pixel content in the big buffer to account for resizing of the individual images
        private void ReStackBigBuffer(long oldSize)
        {
            // Slot 0 stays put; each later slot i moves from i * oldSize to i * size. Example:
            // oldSize 100, size 80, three images: slot 1 goes 100 to 80, slot 2 goes 200 to 160.
            // Ascending order works when size is not larger than oldSize, because each destination
            // lies at or before its source and ahead of slots not yet moved.
            long dimImp = size; // dimension of each buffer in the new size
            long dimImpOld = oldSize;
            long j = dimImp;

            for (int i = 1; i < NbImages; i++)
            {
                InteropPM.MoveMem(imagesBuffer, dimImpOld, dimImp, imagesBuffer, j);
                dimImpOld += oldSize;
                j += dimImp;
            }
        }

        /// <summary>
        /// Downsample every image of the big buffer (or of the low resolution buffer) to the preview size
        /// </summary>
        public PBuffer GetPreviewBigBuffer(Size previewSize, bool fromLowRes)
        {
            // The low-resolution stack is always read as 8 bits per sample at lowResSize; the main
            // stack uses w, h and bpsIn.
            PBuffer sourceBuffer = fromLowRes ? lowResImagesBuffer : imagesBuffer;
            int srcW = fromLowRes ? lowResSize.Width : w;
            int srcH = fromLowRes ? lowResSize.Height : h;
            int nbImages = NbImages;
            int samples = spp;
            int bps = fromLowRes ? 8 : bpsIn;
            int dstW = previewSize.Width;
            int dstH = previewSize.Height;
            long srcImageLen = (long)srcW * (long)samples * srcH * (bps >> 3);
            // The preview images are 8 bits per sample, whatever the source depth is: pm_downsample keeps the
            // source depth, so 16-bit images are downsampled at 16 bits and then narrowed in place.
            long dstImageLen = dstW * samples * dstH;
            // Example: two 16-bit RGB images downsampled to 100x50 give dstImageLen 15,000, a
            // 60,000-byte buffer and slot offsets 0 and 30,000; after narrowing, the first 30,000
            // bytes hold both 8-bit images back to back.
            PBuffer previewBuffer = MemoryManager.AllocMem(dstImageLen * nbImages * (bps >> 3));
            for (int i = 0; i < nbImages; i++)
            {
                long srcOffs = i * srcImageLen;
                long dstOffs = i * dstImageLen * (bps >> 3);
                previewBuffer.SetByte(dstOffs, (byte)168);
                InteropPM.pm_downsample(srcW, srcH, srcW * samples, dstW, dstH, dstW * samples, samples, bps, sourceBuffer, srcOffs, previewBuffer, dstOffs);
            }
            if (bps == 16)
                InteropPM.from16to8(dstW, dstH * nbImages, samples, dstW * samples * 2, previewBuffer, 0);
            return previewBuffer;
        }

        public void WriteBigBufferToDisk()
        {
            // Writes size * NbImages bytes of the stack and registers the file as temporary;
            // DisposeImagesBuffer removes it later unless told to keep it.
            storedImageBufferFileName = InteropWrapper.WriteTemporaryBytes(imagesBuffer, size * NbImages);
            RegistryAccess.AddTemporaryFile(storedImageBufferFileName);
        }

        public void ReadBigBufferFromDisk()
        {
            // Reloads the stack from the file written by WriteBigBufferToDisk, so
            // storedImageBufferFileName must have been set.
            imagesBuffer = InteropWrapper.ReadTemporaryBytes(storedImageBufferFileName);
        }

        /// <summary>
        /// Convert buffer(s) read from all files into a continuous buffer stack
        /// used as combined input to further processing
        /// </summary> 
        protected virtual int LoadImages(bool keepIndividualBuffers)
        {
            Utils.MiscUtils.TraceMemory("(" + Name + ")pp.image.loads.a");
            {
                // With clearing on, any previous stack is released so a fresh one sized for the
                // current inputs is allocated below.
                if (clearImagesBufferOnLoad)
                {
                    if (imagesBuffer != null)
                        imagesBuffer.Dispose();
                    imagesBuffer = null;
                }
                Utils.MiscUtils.TraceMemory("(" + Name + ")pp.image.loads.b");
                // Slot size before loading, kept so ReStackBigBuffer can move slots if loading
                // leaves the images smaller.
                long oldSize = size;

                for (int i = 0; i < NbImages; i++)
                {
                    PhotoImage curInput = InputPhotos[i];
                    Utils.MiscUtils.TraceMemory("(" + Name + ")pp.image.loading." + i);
                    Utils.MiscUtils.TraceMsg("({0})\n{1}", Name, curInput.GetDebugDump());

                    // Photos that already hold pixels are reused as they are, so a second
                    // LoadImages call does not reread their files.
                    loadImage = !curInput.HasBuffer;

                    string txt = curInput.RealFormat == EImageFormatType.Raw ? string.Format(LocalText.TextTxtLoad3, curInput.ShortFileName) : LocalText.TextTxtLoad2;
                    ProgressMeter.SetProgress(txt, (i + 1) * QuarevelConstants.ImageLoadTime, ImageLoadSteps);

                    Utils.MiscUtils.TraceMemory("(" + Name + ")pp.image.loading.a");
                    try
                    {
                        if (imagesBuffer == null)
                        {
                            Utils.MiscUtils.TraceMsg("({0})About to set bb", Name);
                            // Geometry is computed here, just before allocation, so the stack
                            // matches the first photo's depth and the largest size.
                            SetImageProperties();

                            Utils.MiscUtils.TraceMsg("({10})w={0}\r\nh={1}\r\nbps={2}\r\nspp={3}\r\nsize={4}\r\nstride={5}\r\ndpi={6}\r\nimf={7}\r\nipctl={8}\r\npl={9}",
                                w, h, bpsIn, spp, size, stride, dpi, imageFormat, iptcLen, profileLen, Name);
                            Utils.MiscUtils.TraceMsg("({3})exfl={0}\r\ngpsl={1}\r\nrpl={2}", exifBuffer != null ? exifBuffer.Length : -1,
                               gpsBuffer != null ? gpsBuffer.Length : -1, profileBuffer != null ? profileBuffer.Length : -1, Name);
                            long newSize = size * NbImages;
                            // since we use 16 bit for alignment, we can compress the image after loading
                            if (Downsize16To8)
                            {
                                // Photos load at 8 bits, so each slot halves and one extra half
                                // slot is added: size 72,000,000 bytes with three images gives
                                // 36,000,000 * 4 = 144,000,000 instead of 216,000,000.
                                newSize = (size / 2) * (NbImages + 1);
                                foreach (PhotoImage p in InputPhotos)
                                    p.Load16As8 = true;
                            }
                            // raw must have 4 channels
                            Utils.MiscUtils.TraceMsg("({0})bblen before raw={1}", Name, newSize);
                            if (InputPhoto.IsRaw)
                            {
                                ImageInfo info = rawInfo != null ? rawInfo : InputPhoto.Info;
                                // Adds the difference between four 16-bit channels at the sensor
                                // resolution and three 16-bit channels at the image size: with
                                // 4000x3000 for both, 96,000,000 - 72,000,000 = 24,000,000 extra
                                // bytes.
                                newSize += (long)info.XResolution * (long)info.YResolution * 4 * 2 - (long)info.Width * (long)info.Height * 3 * 2;
                            }
                            if (this is HdrGenerator)
                            {
                                if (!isPreview && (this as HdrGenerator).DoUnghost)
                                {
                                    long sizeForGhostMask = InteropWrapper.GetPyramLen(w, h) * spp * 4L;
                                    // A non-preview HdrGenerator with unghosting later reuses the
                                    // stack for its ghost pyramid, so the stack is at least that
                                    // large.
                                    newSize = Math.Max(sizeForGhostMask, newSize);
                                }
                            }
                            Utils.MiscUtils.TraceMsg("({0})bblen={1}", Name, newSize);
                            imagesBuffer = MemoryManager.AllocMem(newSize);

                            Utils.MiscUtils.TraceMemory("(" + Name + ")pp.bb.created");
                        }

                        if (useGlobalBuffer)
                        {
                            // The photo is told its slot index, the shared stack and the common
                            // slot size, so it loads straight into place.
                            curInput.GlobalIndex = i;
                            curInput.GlobalImageBuffer = imagesBuffer;
                            curInput.BoundedSize = new Size(w, h);
                        }
                        Utils.MiscUtils.TraceMemory("(" + Name + ")pp.image.loading.aa");
                        if (loadImage)
                            LoadImageBufferBase(i);

                    }
                    catch (OutOfMemoryException ex)
                    {
                        // Rethrown with hints that depend on the image count, 16-bit TIFF or PSD
                        // input, or raw input; the original exception becomes the inner exception.
                        string msgOM = LocalText.TextMsgOutOfMemory;
                        if (NbImages > 3)
                            msgOM += "\n\n" + string.Format(LocalText.TextMsgOutOfMemoryTooManyPhotos, NbImages);
                        if (InputPhoto.BitsPerSample == 16 && (InputPhoto.ImageFormat == EImageFormatType.TIFF || InputPhoto.ImageFormat == EImageFormatType.PSD))
                            msgOM += "\n\n" + string.Format(LocalText.TextMsgOutOfMemory16bitDepth, InputPhoto.ImageFormat == EImageFormatType.PSD ? "PSD" : "TIFF");
                        else if (InputPhoto.ImageFormat == EImageFormatType.Raw)
                            msgOM += "\n\n" + LocalText.TextMsgOutOfMemoryRawPhotos;
                        throw new OutOfMemoryException(msgOM, ex);
                    }

                    Utils.MiscUtils.TraceMemory("(" + Name + ")pp.image.loading.b");
                    if (!useGlobalBuffer)
                    {
                        // we check the Flip to test whether we need to pass through unFlip buffer because
                        // the input image stride is smaller than width * spp
                        if (bytesUnAligned && !loadImage || bytesUnAligned && this is PreLoader)
                            InteropWrapper.LoadImagesBuffer(i, w, h, stride, spp, bpsIn, curInput.ImageBuffer, imagesBuffer);
                        else
                            InteropWrapper.LoadImagesBufferFlat(i, size, curInput.ImageBuffer, imagesBuffer);
                    }

                    Utils.MiscUtils.TraceMemory("(" + Name + ")pp.image.loading.c");

                    // Only buffers loaded by this call are dropped, so photos that arrived with
                    // their own pixels keep them.
                    if (loadImage && !useGlobalBuffer)
                        curInput.RemoveBuffer();
                    Utils.MiscUtils.TraceMemory("(" + Name + ")pp.image.loading.d.#" + i);
                }

                Utils.MiscUtils.TraceMsg("({0})Waiting for all Loading done", Name);

                if (LoadThreaded)
                {
                    // Busy-wait until every threaded loader has reported completion, since the
                    // steps below read the whole stack.
                    while (nbRunningLoader > 0)
                    { }
                }

                // single channel images in the global buffer are expanded to 3 channels
                if (useGlobalBuffer && InputPhotos[0].ImageFormat == EImageFormatType.JPEG && spp == 1)
                {
                    // Single-channel JPEG stacks are rebuilt at three times the length, each slot
                    // converted from 1 to 3 samples at 8 bits; this.spp picks up the new value of
                    // 3 in the final CheckIntegrity, which rereads it from the first photo.
                    PBuffer rgbImagesBuffer = MemoryManager.AllocOptimal(imagesBuffer.Length * 3L, false);
                    // One grayscale slot at 8 bits is w * h bytes, the offset stride for the
                    // conversion.
                    long imageLen = w * h;
                    for (int i = 0; i < NbImages; i++)
                    {
                        PhotoImage p = InputPhotos[i];
                        InteropPM.CropAndMoveImage(imagesBuffer, rgbImagesBuffer, w, h, w, h, i * imageLen, i, 8, 8, 1, 3);
                        p.SamplesPerPixel = 3;
                        p.GlobalImageBuffer = rgbImagesBuffer;
                    }
                    imagesBuffer.Dispose();
                    imagesBuffer = rgbImagesBuffer;
                }

                // With 16-to-8 loading the photos now report 8 bits, so size, depth and stride are
                // recomputed.
                if (Downsize16To8)
                    SetImageProperties();

                Size imgMaxSize = GetInputPhotoMaxSize();
                // Loading can leave the largest photo smaller than the slot computed before it;
                // the geometry is then recomputed and the slots are packed down to the new size.
                if (imgMaxSize.Width < w || imgMaxSize.Height < h)
                {
                    SetImageProperties();
                    ReStackBigBuffer(oldSize);
                }
                // if we allow for different size, we have do crop them
                if (AllowDifferentSize)
                {
                    Size imgMinSize = GetInputPhotoMinSize();
                    w = imgMinSize.Width;
                    h = imgMinSize.Height;
                    CropPhotos();
                    bpsIn = InputPhoto.BitsPerSample;
                    spp = InputPhoto.SamplesPerPixel;
                    InputPhoto.BoundedSize = imgMinSize;
                    size = InputPhoto.GetBoundedImageBufferSize(loadAsBatch);
                    stride = InputPhoto.RowStride;
                    bytesUnAligned = stride > w * spp;
                    dpi = InputPhoto.DPI;
                    orientation = InputPhoto.Orientation;
                    imageFormat = InputPhoto.ImageFormat;
                    if (exifBuffer == null)
                    {
                        PhotoImage photoForExif = InputPhotos[MedianPhotoIndex];
                        if (photoForExif != null && photoForExif.ExifBuffer != null)
                        {
                            var exifArray = new int[ImageInfo.ExifLength];
                            Array.Copy(photoForExif.ExifBuffer, exifArray, ImageInfo.ExifLength);
                            exifBuffer = exifArray;
                        }
                    }
                    gpsBuffer = InputPhoto.GpsBuffer;
                    if (profileBuffer == null || profileLen == 0)
                    {
                        profileBuffer = InputPhoto.IccProfile;
                        profileLen = InputPhoto.ProfileLen;
                    }
                    iptcBuffer = InputPhoto.IptcBuffer;
                    iptcLen = InputPhoto.IptcLen;
                    xmpDataBuffer = InputPhoto.XmpData;
                    lensInfo = InputPhoto.LensInfo;
                }
                Utils.MiscUtils.TraceMsg("({0})Loading done", Name);
                // The default LoadImages() passes true and keeps per-photo buffers; false frees
                // them once the stack holds the pixels.
                if (!keepIndividualBuffers)
                    foreach (PhotoImage p in InputPhotos)
                        p.RemoveBuffer();
                Utils.MiscUtils.TraceMemory("(" + Name + ")pp.image.loaded");

                // Re-derives the geometry from the loaded photos, clears imagesAligned and marks
                // the set as consistent.
                CheckIntegrity();
            }
            return 1;
        }

        public int LoadImages()
        {
            // Keeps the per-photo buffers, as ExecuteProcess and the InputPhotosBuffer getter rely
            // on.
            return LoadImages(true);
        }

        /// <summary>
        /// Number of input images to denoise for the current noise reduction option
        /// </summary>
        /// <returns>number of images denoised</returns>
        protected int GetNumberOfImagesToDenoise()
        {
            // Worked counts: DontDenoise gives 0 and DenoiseSingleImage gives 1; with 5 images
            // DenoiseAllImages gives 2 and DenoiseOnlyEvenImages gives 3; with 4 images both give
            // 2. Any other option counts every image.
            ENoiseReductionType noisereductOption = ReduceNoise;
            int nimage = NbImages;
            int nimageToDenoise = nimage;

            if (noisereductOption == ENoiseReductionType.DontDenoise)
                nimageToDenoise = 0;
            else if (noisereductOption == ENoiseReductionType.DenoiseSingleImage)
                nimageToDenoise = 1;
            else if (nimage % 2 == 1)
            {
                if (noisereductOption == ENoiseReductionType.DenoiseAllImages)
                    nimageToDenoise = nimage / 2;
                else if (noisereductOption == ENoiseReductionType.DenoiseOnlyEvenImages)
                    nimageToDenoise = nimage / 2 + 1;
            }
            else
            {
                if (noisereductOption == ENoiseReductionType.DenoiseAllImages || noisereductOption == ENoiseReductionType.DenoiseOnlyEvenImages)
                    nimageToDenoise = nimage / 2;
            }
            return nimageToDenoise;
        }

        /// <summary>
        /// Perform noise removal on input images
        /// </summary>
        protected void DoNoiseReduction()
        {
            int w = this.w;
            int h = this.h;
            int nimage = NbImages;
            int spp = this.spp;
            int bpsIn = this.bpsIn;
            int thread = RegistryAccess.NumberOfProcessorsToUse;
            // EVorder is filled by fClassementCroissant from these EVs, and the first
            // nimageToDenoise entries of it name the slots that get denoised.
            float[] inputEV = GetDelta();
            PBuffer bb = this.imagesBuffer;
            int cpt = 0;
            int code = 0;
            // One slot in bytes, at the depth the images actually have; slot k starts at k *
            // imageDataSize.
            long imageDataSize = (long)w * (long)h * spp * ((long)bpsIn >> 3);
            float[] coef = new float[21];
            int[] EVorder = new int[nimage];

            code = InteropPM.fClassementCroissant(nimage, inputEV, EVorder);
            int nimageToDenoise = GetNumberOfImagesToDenoise();
            InteropPM.NR_def(coef);
            // Strength is scaled so that 100 becomes 1.0 and 50 becomes 0.5; the other
            // coefficients keep the values NR_def set.
            coef[0] = NoiseReductionStrength / 100.0f;

            string strInputFileName = "";
            // The work-memory parameter is 512 when several processors are used and 2048
            // otherwise; the same value sizes the work pool and is passed to Denoise2.
            int maxMWork = RegistryAccess.NumberOfProcessorsToUse > 1 ? 512 : 2048;
            int poolMem = InteropPM.mem4denoise(w, h, maxMWork, RegistryAccess.NumberOfProcessorsToUse);

            PBuffer outputBuf = null;
            PBuffer workBuf = null;
            try
            {
                workBuf = MemoryManager.AllocMem(poolMem);
                outputBuf = MemoryManager.AllocMem(imageDataSize);

                progress = 0;
                for (cpt = 0; cpt < nimageToDenoise; cpt++)
                {
                    // The file name only feeds the progress text; an out-of-range order entry
                    // keeps the previous name.
                    if (EVorder[cpt] < NbImages)
                        strInputFileName = InputPhotos[EVorder[cpt]].ShortFileName;
                    ProgressMeter.SetProgress(string.Format(LocalText.TextReducingNoiseOnImage, strInputFileName), progress, DenoiseSteps);
                    code = InteropPM.Denoise2(w, h, spp, w * spp, bpsIn, maxMWork, thread, coef, workBuf, bb, EVorder[cpt] * imageDataSize, outputBuf);
                    progress += QuarevelConstants.ImageDenoiseTime;
                    ProgressMeter.SetProgress(string.Format(LocalText.TextReducingNoiseOnImage, strInputFileName), progress, DenoiseSteps);
                    // A negative Denoise2 result leaves the slot as it was; otherwise the denoised
                    // copy overwrites it in place.
                    if (code >= 0)
                        InteropPM.CopyMem(outputBuf, 0, imageDataSize, bb, EVorder[cpt] * imageDataSize);
                }
            }
            catch (Exception ex)
            {
                // Denoising errors are traced and not rethrown, so processing continues with
                // whatever slots were finished; the finally block frees both work buffers either
                // way.
                Utils.MiscUtils.TraceMsg("Got exception while denoising:\n{0}", ex);
            }
            finally
            {
                if (workBuf != null) MemoryManager.FreeMem(workBuf);
                if (outputBuf != null) MemoryManager.FreeMem(outputBuf);
            }
        }

        protected void HandleCallBack(float progress, ref int cancel)
        {
            // Converts a 0..1 fraction to a percentage capped at 100, e.g. 0.42 gives 42 and 1.3
            // gives 100; cancel is not written here.
            int perc = (int)(progress * 100);
            if (perc > 100)
                perc = 100;
            this.progress = perc;
            ProgressMeter.SetProgress(this.progress, 100);
        }

        // Performs aligning for all [not for preview]
        public void SetImagesAlignment()
        {
            Utils.MiscUtils.TraceMsg("In SetImagesAlignment");
            // The native aligners receive 1 when cropping is disabled and 0 when it is enabled.
            int alignBool = 0;
            if (!AlignmentCrop)
                alignBool = 1;
            float maxShift = settings.AlignmentMaxShiftProportion;
            int startW = w;
            int startH = h;

            if (maxShift == 0)
            {
                // A zero maximum shift falls back to the GUI default proportion.
                maxShift = QuarevelConstants.AlignmentDefaultMaxShiftProportionGUI;
            }
            if (AlignmentType == EAlignmentType.Translation)
            {
                Utils.MiscUtils.TraceMsg("({0}) Aligning images tr", Name);
                // Returns the aligned width and height; on null, w and h keep their values and
                // loading continues as if nothing had moved.
                int[] dimRes = InteropWrapper.AlignImagesTranslation(maxShift, alignBool, NbImages, w, h, spp, bpsIn, imagesBuffer, HandleCallBack);
                // DimRes can sometimes come back null in the case of 16-bit PSD/TIFF input images.
                if (dimRes != null)
                {
                    Utils.MiscUtils.TraceMsg("dimRes={0}", Utils.MiscUtils.DumpArray(dimRes));
                    w = dimRes[0];
                    h = dimRes[1];
                }
                else
                    Utils.MiscUtils.TraceMsg("Alignment by translation returned null, likely meaning it failed, but just ignoring this fact...");
            }
            else if (AlignmentType == EAlignmentType.FullRotation || AlignmentType == EAlignmentType.SimplifiedRotation)
            {
                // Rotation margins are pixel counts: w 4000 with maxShift 0.05 gives 200.
                int shiftMargin = (int)(w * maxShift);
                int verticalMargin = (int)(h * maxShift);
                Utils.MiscUtils.TraceMsg("({0}) Aligning images rt", Name);
                int[] dimRes = null;
                dimRes = InteropWrapper.AlignImagesRotation(RegistryAccess.NumberOfProcessorsToUse, alignBool, shiftMargin, verticalMargin,
                        AlignmentType == EAlignmentType.SimplifiedRotation, NbImages, w, h, spp, bpsIn, imagesBuffer, HandleCallBack);

                // Cancellation is honoured after the long rotation call, and only when running on
                // the thread StartProcess created.
                if ((cancelImagingOperation) && (processThread == Thread.CurrentThread))
                    Thread.CurrentThread.Abort();

                // DimRes can sometimes come back null in the case of 16-bit PSD/TIFF input images.
                if (dimRes != null)
                {
                    Utils.MiscUtils.TraceMsg("dimRes={0}", Utils.MiscUtils.DumpArray(dimRes));
                    w = dimRes[0];
                    h = dimRes[1];
                }
                else
                    Utils.MiscUtils.TraceMsg("Alignment by rotation returned null, likely meaning it failed, but just ignoring this fact...");
            }
            // Alignment types other than translation and rotation leave w and h as they were, so
            // no aspect correction runs.
            if ((w != startW || h != startH) && IsMaintainingAspectRatioAfterCrop)
                MaintainAspectRatioAfterCrop(startW, startH);

            // Skipped when thresholding must keep the photos at their loaded size; the stack
            // dimensions in w and h are still the aligned ones.
            if (ResizeInputImagesAfterAlign)
            {
                for (int i = 0; i < NbImages; i++)
                {
                    InputPhotos[i].Width = w;
                    InputPhotos[i].Height = h;
                    InputPhotos[i].BoundedSize = new Size(w, h);
                }
            }

            // Slot size follows the first photo's bounded size, which matches the aligned size
            // only if the photos were resized above.
            size = InputPhoto.GetBoundedImageBufferSize(loadAsBatch);
        }

        void MaintainAspectRatioAfterCrop(int originalW, int originalH)
        {
            // Example: 6000x4000 gives 1.5 and 150; after alignment 5900x3980 gives 1.4824 and
            // 148, which is lower, so the height is cut to (int)(5900 / 1.5) = 3933 and the width
            // is kept.
            float originalRatio = (float)originalW/(float)originalH;
            int originalCleanIntegerRatio = (int)((originalRatio * 100) + 0.5f ); // adding offset so that the int truncation occurs in the right spot
            int curW = w;
            int curH = h;
            float curRatio = (float)curW / (float)curH;
            // Truncated without the rounding offset used for the original ratio.
            int curCleanIntegerRatio = (int)(curRatio * 100);

            if (curCleanIntegerRatio != originalCleanIntegerRatio)
            {
                   int newW = curW;
                   int newH = curH;
                   if (curCleanIntegerRatio > originalCleanIntegerRatio)
                       newW = (int)(curH * originalRatio);
                   else
                       newH = (int)(curW / originalRatio);
              
                int code = 0;
                int i;
                // Old and new slot sizes in bytes; slot i is read at i * srcBufSize and written
                // back at i * dstBufSize, packing the stack to the new size.
                long srcBufSize = (long)curW * (long)curH * spp * bpsIn / 8;
                long dstBufSize = (long)newW * (long)newH * spp * bpsIn / 8;

                PBuffer srcBuf;
                PBuffer dstBuf = null;

                for (i = 0; i < NbImages; i++)
                {
                    // Each slot is copied out to a scratch buffer before its cropped version is
                    // written, so the ascending write-back never reads bytes it has already
                    // replaced.
                    srcBuf = MemoryManager.AllocMem(srcBufSize);
                    MemoryManager.CopyPBuffer(imagesBuffer, i * srcBufSize, srcBuf, 0, srcBufSize);
                    dstBuf = MemoryManager.AllocMem(dstBufSize);
                    if (dstBuf == null)
                    {
                        MemoryManager.FreeMem(srcBuf);
                        break;
                    }
                    // Crops from the top-left corner to newW x newH.
                    code = InteropPM.extract_crop(1, curW, curH, spp, curW*spp, bpsIn, newW, newH, 0, 0, srcBuf, dstBuf);
                    MemoryManager.FreeMem(srcBuf);
                    if (code > 0)
                    {
                        MemoryManager.CopyPBuffer(dstBuf, 0, imagesBuffer, i * dstBufSize, dstBufSize);
                        MemoryManager.FreeMem(dstBuf);
                    }
                    else
                    {
                        MemoryManager.FreeMem(dstBuf);
                        break;
                    }
                }
                // w and h change only when the last crop attempted succeeded.
                if (code > 0)
                {
                    w = newW;
                    h = newH;
                }
            }
        }

        #region processing invocation

        /// <summary>
        /// Determine the total number of steps required to process the images
        /// </summary>
        protected virtual void InitProcess()
        {
            // Total units for loading, pending alignment and multi-image denoising.
            numSteps = ImageLoadSteps + AlignSteps + DenoiseSteps;
        }

        /// <summary>
        /// Do preloading stuff before hitting the root method that most photoprocessor call
        /// </summary>
        protected virtual void PreLoading()
        { }

        void TraceMemory()
        {
        }

        /// <summary>
        /// Executes the entire process, the callBack delegate passed in StartProcess is triggered
        /// by the invocation once the process is done
        /// </summary>
        public bool ExecuteProcess()
        {
            try
            {
                cancelImagingOperation = false;
                startTime = DateTime.Now;
                Utils.MiscUtils.TraceMsg("({0}) Initializing process", Name);
                InitProcess();
                Utils.MiscUtils.TraceMsg("({0}) Starting progress", Name);
                ProgressMeter.StartProgress();
                Utils.MiscUtils.TraceMsg("({0}) Checking integrity: {1}", Name, doLoadImages);
                if (!isIntegre)
                    CheckIntegrity();
                TraceMemory();
                Utils.MiscUtils.TraceMsg("({0}) Preloading", Name);
                PreLoading();
                Utils.MiscUtils.TraceMsg("({0}) About to load images: {1}; Number of images: {2}", Name, doLoadImages, NbImages);
                if (doLoadImages)
                {
                    for (int i = 0; i < NbImages; i++)
                        Utils.MiscUtils.TraceMsg("({0}) image [{1}] path: {2}", Name, i, InputPhotos[i].FileName);
                    int res = LoadImages();
                    Utils.MiscUtils.TraceMsg("({0}) Images loaded: {1}", Name, res);
                }
                // Loading is counted as done even when doLoadImages is false and nothing was
                // loaded.
                progress = ImageLoadSteps;
                // Multi-image denoising runs on the stack before alignment; single-image denoising
                // is applied to the output after ProcessPhoto.
                if (ReduceNoise != ENoiseReductionType.DontDenoise && ReduceNoise != ENoiseReductionType.DenoiseSingleImage)
                {
                    DoNoiseReduction();
                }
                if (AlignImages && !imagesAligned)
                {
                    Utils.MiscUtils.TraceMsg("({0}) Aligning images", Name);
                    // Alignment progress restarts from 0 against NumSteps, and the later
                    // SetProgress(1, 1) marks it complete.
                    progress = 0;
                    ProgressMeter.SetProgress(LocalText.TextTxtAlign, progress, NumSteps);
                    SetImagesAlignment();
                    ProgressMeter.SetProgress(LocalText.TextTxtAlign, 1, 1);
                }

                Utils.MiscUtils.TraceMemory(string.Format("<({1})Before pp {0}>", sizeEstimated, Name), sizeEstimated / 1024);
                DumpProperties();
                ProcessPhoto();
                // HdrGenerator and Blender are excluded from the output denoise; every other type
                // with single-image denoising gets it here.
                if (this.ReduceNoise == ENoiseReductionType.DenoiseSingleImage && !(this is HdrGenerator) && !(this is Blender))
                {
                    this.OutputPhoto.ReduceNoise();
                }
                endTime = DateTime.Now;
                Utils.MiscUtils.TraceMemory(string.Format("<({1})After pp {0}>", ProcessDuration, Name));
            }
            catch (Exception ex)
            {
                Utils.MiscUtils.TraceMsg("Got Exception in Process '{0}':\n{1}", Name, ex);
                throw;
            }
            finally
            {
                // PostProcess also runs after a failure if an output had already been produced.
                if (!IsPreview && OutputPhoto != null && OutputPhoto.ImageBuffer != null) // check we generated an output
                    PostProcess();
            }
            return true;
        }

        public void InvokeExecuteProcess()
        {
            // Maps the outcome to COMPLETED, CANCELLED or EXCEPTION; a ThreadAbortException from
            // StopProcessing counts as cancellation, any other exception is stored in
            // LastException.
            EProcessDoneState doneState = EProcessDoneState.COMPLETED;
            try
            {
                ExecuteProcess();
                if (cancelled)
                    doneState = EProcessDoneState.CANCELLED;
            }
            catch (Exception ex)
            {
                Utils.MiscUtils.TraceMsg("Got Exception in Process invokation of '{0}':\n{1}", Name, ex);
                if (ex is System.Threading.ThreadAbortException)
                    doneState = EProcessDoneState.CANCELLED;
                else
                {
                    doneState = EProcessDoneState.EXCEPTION;
                    LastException = ex;
                }
            }
            finally
            {
                if (callBack != null)
                {
                    // The callback gets this processor and the state, and is started
                    // asynchronously so the processing thread does not wait for it.
                    callBack.BeginInvoke(this, doneState, null, null);
                }
            }
        }

        protected PBuffer CapOutputBufferSize(PBuffer outBuf2Cap)
        {
            // Preview buffers pass through unchanged.
            if (IsPreview)
                return outBuf2Cap;

            // Exact output size for w x h at spp samples of bpsOut / 8 bytes; a larger buffer is
            // replaced by a new one holding just that prefix and the original is disposed,
            // otherwise the same buffer is returned.
            long sizeToCap = QuarevelLib.GetImageBufferSize(false, w, h, spp, (bpsOut >> 3));
            if (outBuf2Cap.FullLength > sizeToCap)
            {
                PBuffer newOutBuf = MemoryManager.AllocOptimal(sizeToCap, outBuf2Cap.Shareable);
                InteropPM.CopyMem(outBuf2Cap, 0, sizeToCap, newOutBuf, 0);
                outBuf2Cap.Dispose();
                return newOutBuf;
            }
            else
                return outBuf2Cap;
        }

        protected virtual void PostProcess() { }

        public void StartProcess(ProcessingDoneHandler callBack)
        {
            // Returns at once; ExecuteProcess runs on the new thread and the callback reports the
            // result.
            this.callBack = callBack;

            Utils.MiscUtils.TraceMsg(true, "About to start process with name {0}", Name);
            processThread = new Thread(InvokeExecuteProcess);
            processThread.Start();
        }

        public void StopProcessing()
        {
            // A running thread is flagged and aborted; with no thread only the flag is set, which
            // a later ExecuteProcess resets; a finished thread is left alone.
            if ((processThread != null) && (processThread.IsAlive))
            {
                cancelImagingOperation = true;
                processThread.Abort();
            }
            else if (processThread == null)
            {
                cancelImagingOperation = true;
            }
        }

        #endregion

        #region Selective Processing

        // original buffer is overwritten by selective retouched buffer in unghost masked areas
        protected PBuffer SelectiveProcessing(PBuffer inputBuff)
        {
            PBuffer mask = null;
            int selectiveInputNbImages = selectiveInput.Length;         // nb of photos used for selective processing
            int selectiveBpsIn = SelectiveInputPhotos[0].BitsPerSample;
            // An 8-bit output with a deeper selective input, or a 32-bit selective input, is
            // processed at 8 bits.
            if ((bpsOut == 8 && selectiveBpsIn > 8) || selectiveBpsIn == 32)
                selectiveBpsIn = 8;
            int nInpUsed = 0;       // nb of photos effectively used (many photos can use the same input photo)
            int i = 0;
            int j = 0;
            int[] srcInpUsed = new int[selectiveInputNbImages];
            int indexSource = 0;
            for (i = 0; i < selectiveInputNbImages; i++)
                srcInpUsed[i] = -1;
            int indexWindow = 0;
            long pmOffs = 0;
            long offset = 0;
            int sourceW = w;
            //NB: when /depth is 16 we need window buffers with sourceW * spp * sourceH * tempbpsIn
            long inputBufLen = (long)w * (long)spp * h * (selectiveBpsIn >> 3);
            long outBufLen = inputBuff.Length;
            // Padding to the next multiple of 4 samples: sourceW 1001 with spp 3 gives 3003,
            // rounded to 3004, so Xdelta is 1.
            int Xdelta = (int)Math.Ceiling((double)(sourceW * spp / 4.0f)) * 4 - (sourceW * spp);   // data alignment (next multiple of 4)

            // The shader params
            float[] shaderParams = new float[20];   // used for pm_deghost call
            for (indexSource = 0; indexSource < 20; indexSource++)
                shaderParams[indexSource] = 0;
            // All twenty parameters are zero except index 1, which is 1.0.
            shaderParams[1] = 1.0f;
            bool forceSelBpp = SelectiveInputPhotos.Length == 1 && bpsOut > 8 && !UsesFakeExposures;
            if (SelectiveInputPhotos.Length == 1)
            {
                // Example: w 1001 becomes 1004; both buffer lengths are then recomputed for the
                // padded width.
                while (w % 4 != 0)
                    w++;
                outBufLen = (long)w * (long)spp * h * (bpsOut >> 3);
                inputBufLen = (long)w * (long)spp * h * (selectiveBpsIn >> 3);
            }

            int nW = w;
            int nH = h;
            // length of the image pyramid: the image and each level halved from it
            long pyramidLength = ((long)(nW) * (long)(nH));
            int nlevels = nH;
            if (nH > nW)
                nlevels = nW;
            float tt = (float)(Math.Log((float)nlevels) / Math.Log(2.0));
            nlevels = (int)(tt);
            nlevels--;
            int nbLevs = nlevels;
            int ctr = 0;
            int fw = nW;
            int fh = nH;

            for (ctr = 0; ctr < nbLevs; ctr++)
            {
                fw = (fw >> 1) + (fw % 2);
                fh = (fh >> 1) + (fh % 2);
                pyramidLength += (long)fw * (long)fh;
            }
            // check if photos have ghosted zones
            if (coordGhostedRects == null)
            {
                // No ghosted regions: w is restored and the input buffer is returned untouched.
                w = sourceW;
                return inputBuff;
            }

            // The two arrays pair up by index, so differing lengths are rejected before any memory
            // is allocated.
            if (coordGhostedRects.Length != photoAssignedGhostedRects.Length)
                throw new QuarevelException("Ghosting coordinates and images arrays length does not match");
            // Builds the distinct inputs in first-seen order: assignments {2, -1, 0, 2} give
            // srcInpUsed {2, 0} and nInpUsed 2.
            for (i = 0; i < coordGhostedRects.Length; i++)
            {
                if (photoAssignedGhostedRects[i] == -1)
                    continue;
                int curSelInp = photoAssignedGhostedRects[i];
                if (nInpUsed == 0)
                {
                    srcInpUsed[0] = curSelInp;
                    nInpUsed++;
                }
                else
                {
                    for (j = 0; j < selectiveInputNbImages; j++)
                        if (curSelInp == srcInpUsed[j])
                            break;
                    if (j == selectiveInputNbImages)
                    {
                        // j not in srcNbIn, add it                          
                        srcInpUsed[nInpUsed] = curSelInp;
                        nInpUsed++;
                    }
                }
            }
            // nInpUsed now contains a number of selective input buffers to fill with W * H bits of 0
            PBuffer deghostedBuf = null;
            PBuffer compOutBuf = null;
            if (nInpUsed > 0)
            {
                try
                {
                    int dimImp = w;
                    // create processing masks
                    long mallocSz = (int)Math.Ceiling(dimImp * (long)h / 8.0) * nInpUsed;

                    // mask is 1 bit/pixel per processing
                    mask = mallocSz > 0 ? MemoryManager.AllocMem((long)Math.Ceiling(dimImp * (long)h / 8.0) * nInpUsed) : null;
                    // Starts all-zero so only the OR of the assigned regions is set.
                    if (mask != null)
                        mask.Clear();
                    for (i = 0; i < coordGhostedRects.Length; i++)
                    {
                        if (photoAssignedGhostedRects[i] == -1)
                            continue;
                        byte[] curMask = coordGhostedRects[i];
                        int curSelInp = photoAssignedGhostedRects[i];
                        // search image number in currentInputPhotosUsed
                        for (j = 0; j < nInpUsed; j++)
                            if (curSelInp == srcInpUsed[j])
                                break;
                        pmOffs = 0;
                        // Each used input's mask starts at j * w * h bits; the >> 3 shifts turn
                        // bit counts into byte counts for the merge.
                        long mskOffs = (long)j * (long)dimImp * h;

                        Utils.MiscUtils.TraceMsg("About to fill curMask #{0}({1}) of length {2} and size: {3}x{4}", i, j, curMask.Length, w, h);

                        InteropPM.mergeBlocksWithOr(h * dimImp >> 3, curMask, pmOffs, mask, mskOffs >> 3);
                    }

                    deghostedBuf = MemoryManager.AllocOptimal((long)stride * (long)nH * 4, false);

                    // compOutBuf will hold compensated output buffer
                    compOutBuf = MemoryManager.AllocMem(inputBufLen * nInpUsed + outBufLen);

                    offset = 0;
                    // Direct copies are used with several selective inputs or when w was not
                    // padded; the padded single-input case converts rows into the padded layout
                    // instead.
                    if (selectiveInputNbImages > 1 || w == sourceW)
                    {
                        // Force BGR2RGB in multistack case since stack buffer goes RGB
                        if (selectiveInputNbImages > 1)
                            InteropPM.BgrToRgb(sourceW * selectiveInputNbImages, h, sourceW * spp * selectiveInputNbImages, spp, selectiveBpsIn, imagesBuffer);
                        for (indexWindow = 0; indexWindow < nInpUsed; indexWindow++)
                        {
                            InteropPM.CopyMem(imagesBuffer, srcInpUsed[indexWindow] * inputBufLen, inputBufLen, compOutBuf, offset);
                            offset += inputBufLen;
                        }
                        InteropPM.CopyMem(inputBuff, 0, outBufLen, compOutBuf, nInpUsed * inputBufLen);
                    }
                    else
                    {
                        long outBufAdjust = nInpUsed * inputBufLen;
                        InteropPM.copyAndConvertImageRows(w, h, sourceW * spp + (forceSelBpp ? Xdelta : 0), w * spp, spp, selectiveBpsIn, 0, imagesBuffer, 0, compOutBuf, 0);
                        InteropPM.copyAndConvertImageRows(w, h, sourceW * spp + Xdelta, w * spp, spp, bpsOut, 0, inputBuff, 0, compOutBuf, outBufAdjust);
                    }

                    // If inputs are batch assembled, they are in INTEL order (BGR), we need to convert them back
                    if (selectiveInputNbImages > 1 && !allowSingleFileSelectiveProcessing)
                        InteropPM.BgrToRgb(sourceW * selectiveInputNbImages, h, sourceW * spp * selectiveInputNbImages, spp, selectiveBpsIn, imagesBuffer);

                    // Worker count is the configured number capped at the machine's processor
                    // count; disk reading and temporary files are not used.
                    InteropPMStructs.optim_param_struct ip = new InteropPMStructs.optim_param_struct();
                    ip.nbProc = RegistryAccess.NumberOfProcessorsToUse;
                    if (ip.nbProc > RegistryAccess.NumberOfProcessors)
                        ip.nbProc = RegistryAccess.NumberOfProcessors;
                    ip.readFromDisk = 0;
                    ip.methodType = 0;
                    ip.sourceFile = null;
                    ip.tempFile0 = null;
                    ip.tempFile1 = null;
                    ip.tempFile2 = null;
                    ip.tempFile3 = null;
                    ip.tempFile4 = null;
                    ip.tempFile5 = null;
                    int code = 0;
                    // A padded single input is passed with a stride of w * spp; the other case
                    // passes sourceW-based rows with the Xdelta padding.
                    if (SelectiveInputPhotos.Length == 1 && w != sourceW)
                        code = InteropPM.pm_deghost(ip, null, shaderParams, nInpUsed + 1,
                            w, h, w * spp, 0, 3, selectiveBpsIn, bpsOut, 16,
                            16, pyramidLength, 0, 0, null, compOutBuf, null, mask, null, deghostedBuf);
                    else
                        code = InteropPM.pm_deghost(ip, null, shaderParams, nInpUsed + 1,
                            w, h, w * spp + Xdelta, 0, 3, selectiveBpsIn, bpsOut, 16,
                            16, pyramidLength, 0, 0, null, compOutBuf, null, mask, null, deghostedBuf);
                    mask.Dispose(); mask = null;
                    Utils.MiscUtils.TraceMsg("pm_deghost returned: {0}", code);
                    // Negative results become a ProcessException; the finally block still releases
                    // the buffers and restores w.
                    if (code < 0)
                        throw new ProcessException(code);

                    MemoryManager.FreeMem(compOutBuf);
                    compOutBuf = null;
                    if (SelectiveInputPhotos.Length == 1 && w != sourceW)
                    {
                        // Copies the padded rows back to sourceW pixels per row, with a stride of
                        // sourceW * spp + Xdelta, into a fresh buffer that becomes the result.
                        int rowStride = w * spp;
                        int newRowStride = sourceW * spp + Xdelta;
                        PBuffer newCompOut = MemoryManager.AllocMem((long)newRowStride * (long)h * (bpsOut >> 3));
                        InteropPM.copyAndConvertImageRows(sourceW, h, rowStride, newRowStride, spp, bpsOut, 0, deghostedBuf, 0, newCompOut, 0);
                        w = sourceW;
                        inputBuff = newCompOut;
                    }
                    else
                        inputBuff = PBuffer.GetNewRef(deghostedBuf);
                }
                catch (Exception ex)
                {
                    Utils.MiscUtils.TraceMsg("Caught exception while selective processing:\n{0}", ex.ToString());
                    throw;
                }
                finally
                {
                    if (deghostedBuf != null)
                        deghostedBuf.Dispose();
                    if (mask != null)
                        mask.Dispose();
                    if (compOutBuf != null)
                        compOutBuf.Dispose();
                    // Restores the caller's width even when pm_deghost fails or throws.
                    w = sourceW;
                }
            }
            w = sourceW;
            // With several selective inputs and single-file selective processing allowed, the
            // stack is released once merging is done.
            if (imagesBuffer != null && allowSingleFileSelectiveProcessing && selectiveInputNbImages > 1)
            {
                imagesBuffer.Dispose();
                imagesBuffer = null;
            }
            return inputBuff;
        }
        #endregion

        public void LoadInputPhotos(string[] fileNames)
        {
            // Assigns the field directly, bypassing the InputPhotos setter, so previously held
            // photos are not disposed here.
            this.input = new PhotoImage[fileNames.Length];
            for (int i = 0; i < fileNames.Length; i++)
            {
                this.input[i] = new PhotoImage(fileNames[i], false);
            }
        }

        public int GetPropertyInt(string key)
        {
            // Returns 0 when the key is missing or holds another type; a boxed long, for example,
            // is not an int and also gives 0. The three siblings below follow the same pattern
            // with float, string and bool defaults.
            object fieldvalue = this[key];
            if (fieldvalue != null && fieldvalue is int)
            {
                return (int)this[key];
            }
            return 0;
        }

        public float GetPropertyFloat(string key)
        {
            object fieldvalue = this[key];
            if (fieldvalue != null && fieldvalue is float)
            {
                return (float)this[key];
            }
            return 0;
        }

        public string GetPropertyString(string key)
        {
            object fieldvalue = this[key];
            if (fieldvalue != null && fieldvalue is string)
            {
                return (string)this[key];
            }
            return string.Empty;
        }

        public bool GetPropertyBool(string key)
        {
            object fieldvalue = this[key];
            if (fieldvalue != null && fieldvalue is bool)
            {
                return (bool)this[key];
            }
            return false;
        }

        private static string DebutCommun(string fic1, string fic2, int minSeuilLen)
        {
            // Returns the longest common prefix when it is at least minSeuilLen characters, else
            // null: "IMG_0012" and "IMG_0015" with 2 give "IMG_001"; "A1" and "B1" differ at once,
            // so i stays 1 and the result is null.
            string result = null;
            int i = 1;
            int ml = fic1.Length;
            if (fic2.Length < ml)
                ml = fic2.Length;
            while (true)
            {
                if (i > ml)
                    break;
                if (fic1.Substring(0, i) != fic2.Substring(0, i))
                {
                    break;
                }
                i++;
            }
            if (i > minSeuilLen)
                result = fic1.Substring(0, i - 1);
            return result;
        }

        public static string GetCombinedFileName(string[] inputFileNames)
        {
            // Identical names return that name; otherwise a common prefix of at least 2
            // characters, with every name within 8 characters of it, gives the first sorted name
            // plus "_" and each other name's remainder, e.g. IMG_0012, IMG_0013, IMG_0014 give
            // "IMG_0012_3_4". More than seven names, or no usable prefix, give root + "And" +
            // (count - 1) + "more", e.g. "IMG_0012And7more" for eight names.
            if (inputFileNames == null || inputFileNames.Length <= 0)
                return null;
            // first check if all file names are the same
            bool hasEqualNames = true;
            for (int i = 1; i < inputFileNames.Length; i++)
                if (inputFileNames[i] == null || inputFileNames[i - 1] == null || (inputFileNames[i] != inputFileNames[i - 1]))
                {
                    hasEqualNames = false;
                    break;
                }
            if (hasEqualNames)
                return inputFileNames[0];
            // then check if they have a common head
            Array.Sort(inputFileNames);
            string result = null;
            string root = null;

            // look for common beg
            string beg = null;

            int maxLen = 0;
            int cdComb = 0;
            foreach (string fn in inputFileNames)
            {
                if (fn != null)
                {
                    if (fn.Length > maxLen)
                        maxLen = fn.Length;
                    if (cdComb == 0)
                        root = fn;
                    else if (cdComb == 1)
                    {
                        // second string, compare it with the first one
                        beg = DebutCommun(root, fn, 2);
                    }
                    else if (cdComb > 1)
                        if (beg != null)
                            beg = DebutCommun(beg, fn, 2);

                    cdComb++;
                }
            }
            cdComb = 0;
            // on dispose au moins du debut...
            if (beg != null)
            {
                // Requires that even the longest name adds fewer than 8 characters to the prefix.
                if (maxLen - beg.Length < 8)
                {
                    result = root;
                    foreach (string fn in inputFileNames)
                    {
                        if (cdComb > 0)
                            result += "_" + fn.Substring(beg.Length);
                        cdComb++;
                    }

                }
            }
            if (result == null || inputFileNames.Length > 7)
                if (root != null)
                    result = root + "And" + (inputFileNames.Length - 1) + "more";

            return result;
        }

        public string GetCombinedFileName()
        {
            string result = null;
            if (InputPhotos != null && InputPhotos.Length > 0)
            {
                string[] pnames = new string[InputPhotos.Length];
                for (int i = 0; i < InputPhotos.Length; i++)
                {
                    // Names without extension are combined, so the result carries no extension
                    // either.
                    pnames[i] = InputPhotos[i].ShortFileNameNoExt;
                }
                result = GetCombinedFileName(pnames);
            }
            return result;
        }

        public string GetFirstFileName()
        {
            if ((InputPhotos == null) || (InputPhotos.Length == 0))
                return null;
            return InputPhotos[0].ShortFileNameNoExt;
        }

        public string GetSetOutputFileName()
        {
            // The registry naming setting chooses between the combined name and the first input's
            // name.
            if (RegistryAccess.BracketDefaultNameType == EBracketDefaultNamingType.CombinedName)
                return GetCombinedFileName();
            return GetFirstFileName();
        }

        public virtual void Dispose()
        {
            // Inputs are disposed only while disposeInput is true and outputs only while
            // disposeOutput is true; each disposed photo is followed by a collection of the
            // generation it was in.
            if (input != null && disposeInput)
            {
                for (int i = 0; i < input.Length; i++)
                {
                    PhotoImage p = input[i];
                    if (p != null)
                    {
                        int gen = System.GC.GetGeneration(p);
                        p.Dispose();
                        p = null;
                        input[i] = null;
                        System.GC.Collect(gen);
                    }
                }
                input = null;
            }
            if (output != null && disposeOutput)
            {
                for (int i = 0; i < output.Length; i++)
                {
                    PhotoImage p = output[i];
                    if (p != null)
                    {
                        int gen = System.GC.GetGeneration(p);
                        p.Dispose();
                        p = null;
                        output[i] = null;
                        System.GC.Collect(gen);
                    }
                }
                output = null;
            }

            if (ghostMask != null)
            {
                ghostMask.Dispose();
                ghostMask = null;
            }

            if (savedBuffer != null)
            {
                savedBuffer.Dispose();
                savedBuffer = null;
            }
            // Releases the stack and, unless told otherwise, the temporary disk copy of it.
            DisposeImagesBuffer();
            if (Utils.MiscUtils.TracingEnabled)
                Utils.MiscUtils.TraceMemoryDump(false, string.Format("Dumping memory in dispose of PhotoProcessor object named '{0}', of type '{1}':", Name, GetType()));
        }

        bool dontRemoveBigBufferFromDisk;

        public bool DontRemoveBigBufferFromDisk
        {
            get { return dontRemoveBigBufferFromDisk; }
            set { dontRemoveBigBufferFromDisk = value; }
        }

        /// <summary>
        /// Disposes the stack and collects twice around WaitForPendingFinalizers, so objects
        /// released by finalizers are reclaimed in the second pass. The disk copy is deleted unless
        /// keepDiskCopy or DontRemoveBigBufferFromDisk is set, and the low-resolution stack is
        /// disposed only when both disposeInput and disposeOutput are true.
        /// </summary>
        public void DisposeImagesBuffer(bool keepDiskCopy)
        {
            if (imagesBuffer != null)
            {
                imagesBuffer.Dispose();
                imagesBuffer = null;
            }

            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();

            System.GC.Collect();

            if (!dontRemoveBigBufferFromDisk && !keepDiskCopy && storedImageBufferFileName != null)
            {
                FileUtils.CleanTempFile(storedImageBufferFileName);
                RegistryAccess.RemoveTemporaryFile(storedImageBufferFileName);
            }

            if (lowResImagesBuffer != null)
            {
                if (disposeInput && disposeOutput)
                {
                    lowResImagesBuffer.Dispose();
                    lowResImagesBuffer = null;
                }
            }
        }

        public void DisposeImagesBuffer()
        {
            DisposeImagesBuffer(false);
        }

        #region debug routines

        /// <summary>
        /// Writes every settings key and value to the trace when tracing is enabled; called just
        /// before ProcessPhoto.
        /// </summary>
        void DumpProperties()
        {
            if (Utils.MiscUtils.TracingEnabled)
            {
                if (settings != null)
                {
                    Utils.MiscUtils.TraceMsg("Starting dump of props for {0} process:", Name);
                    foreach (string key in settings.Keys)
                        Utils.MiscUtils.TraceMsg("{0}={1}", key, settings[key]);
                    Utils.MiscUtils.TraceMsg("Finished dumping props");
                }
                else
                    Utils.MiscUtils.TraceMsg("Props are null");
            }
        }

        /// <summary>
        /// Traces each output photo's debug dump; exceptions raised while dumping are traced and
        /// not rethrown.
        /// </summary>
        void DumpOutput()
        {
            if (Utils.MiscUtils.TracingEnabled)
            {
                try
                {
                    if (output != null)
                    {
                        for (int i = 0; i < output.Length; i++)
                        {
                            if (output[i] != null)
                                Utils.MiscUtils.TraceMsg("o[{0}]={1}", i, output[i].GetDebugDump());
                            else
                                Utils.MiscUtils.TraceMsg("o[{0}] is null", i);
                        }
                    }
                    else
                        Utils.MiscUtils.TraceMsg("Output is null");
                }
                catch (System.Exception ex)
                {
                    Utils.MiscUtils.TraceMsg("Caught exception while dumping output:\n{0}", ex.ToString());
                }
            }
        }
        #endregion
    }
}
