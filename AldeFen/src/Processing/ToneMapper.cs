namespace AldeFen.Processing
{
    using System;

    using Quarevel.Utils;
    using GarroLio;
    using GarroLio.Exceptions;
    using AldeFen.Utils;
    using AldeFen.Processing.Settings;

    public class ToneMapper : PhotoProcessor
    {
        #region Members

        private float[] lumParam;
        private float exponentDef;

        long[] dimensions;

        private int[] histo = null;

        private bool firstTime = true;
        private bool percentileWhitePointCalculated = false;
        private float percentileWhitePoint;

        PBuffer contrastOptimizerWorkBuffer = null;

        //	Used to optimize ContrastOptimizer speed
        PBuffer basePreviewInputBuffer = null;
        int basePreviewWidth = 0;
        int basePreviewHeight = 0;

        private static float contrastOptimizerDynamicRange;

        //** SpeedFix Tracing
        private DateTime callStartTime;
        private TimeSpan elapsedTMS, elapsedTM1, elapsedTM2, elapsedTM3;
        private bool threadOptimize = false;
        private bool processBGR = true;		// to reverse BGR to RGB
        #endregion

        //' SpeedFix Tracing
        public TimeSpan ElapsedTMS
        {
            get { return elapsedTMS; }
        }

        public TimeSpan ElapsedTM1
        {
            get { return elapsedTM1; }
        }

        public TimeSpan ElapsedTM2
        {
            get { return elapsedTM2; }
        }

        public TimeSpan ElapsedTM3
        {
            get { return elapsedTM3; }
        }

        #region Properties
        public bool ThreadOptimize
        {
            set { threadOptimize = value; }
            get { return threadOptimize; }
        }

        /// <summary>
        /// When true, ContrastOptimizer reuses its work buffer without clearing it (session 1) and
        /// reuses the dynamic range saved from the last run.
        /// </summary>
        public bool ContrastOptimizerAlreadyMapped
        {
            get;
            set;
        }

        public int DownsampleWidth
        {
            get;
            set;
        }

        public int DownsampleHeight
        {
            get;
            set;
        }

        public int[] Histogram
        {
            get { return histo; }
        }

        public override bool ProcessBGR2RGB
        {
            get { return processBGR; }
            set { processBGR = value; }
        }

        /// <summary>
        /// The setter disposes the buffer it replaces, so the caller passes ownership of the new
        /// buffer to this object.
        /// </summary>
        public PBuffer BasePreviewInputBuffer
        {
            get
            {
                return basePreviewInputBuffer;
            }
            set
            {
                if (null != basePreviewInputBuffer)
                    basePreviewInputBuffer.Dispose();

                basePreviewInputBuffer = value;
            }
        }

        public int BasePreviewWidth
        {
            get
            {
                return basePreviewWidth;
            }
            set
            {
                basePreviewWidth = value;
            }
        }

        public int BasePreviewHeight
        {
            get
            {
                return basePreviewHeight;
            }
            set
            {
                basePreviewHeight = value;
            }

        }

        public EToneMappingMethod Method
        {
            get { return (EToneMappingMethod)this.GetPropertyInt("Method"); }
            set { this["Method"] = (int)value; }
        }
        /// <summary>
        /// The first read runs a full DetailsEnhancer pass just to get the white point, and the
        /// buffer that pass returns is disposed.
        /// </summary>
        public float PercentileWhitePoint
        {
            get
            {
                // calc percentile white point, on demand
                if (!percentileWhitePointCalculated)
                    this.DetailsEnhancer().Dispose();

                return percentileWhitePoint;
            }
        }

        protected string ToneMappingMessage
        {
            get
            {
                return string.Format(LocalText.TextToneMappingProcessingStatus, LocalText.GetMethodName(this.Method));
            }
        }
        private EHdrDocumentType DocumentType
        {
            get { return InputPhoto.DocumentType; }
        }

        public ToneMappingSettings CurrentSettings
        {
            get { return (ToneMappingSettings)this.settings; }
        }

        public override string MethodName
        {
            get { return LocalText.GetMethodName(this.Method); }
        }

        protected override string DefaultFileSuffix
        {
            get { return "_tonemapped"; }
        }
        #endregion // Properties

        #region Constructors

        public ToneMapper(EHdrDocumentType docType)
            : base()
        {
            ContrastOptimizerAlreadyMapped = false;

            Name = "ToneMapper";
            threadOptimize = false;
            this.settings = new ToneMappingSettings();

            ((ToneMappingSettings)this.settings).DocumentType = docType;
        }

        public ToneMapper()
            : this(EHdrDocumentType.None)
        {
        }

        public ToneMapper(EToneMappingMethod method, EHdrDocumentType docType)
            : this(docType)
        {
            this.Method = method;
            this.loadAsBatch = false;
            this.doLoadImages = false;
            this.AlignImages = false;
        }

        public ToneMapper(EToneMappingMethod method)
            : this(method, EHdrDocumentType.None)
        {
        }

        #endregion

        #region Quarevel Processing Methods

        /// <summary>
        /// Builds the native optimisation settings. With the scratch disk it uses one processor,
        /// reads the source from disk, and registers six temp files. Without it, the six temp names
        /// are null.
        /// </summary>
        InteropPMStructs.optim_param_struct GetOptimParams()
        {
            InteropPMStructs.optim_param_struct optim_param = new InteropPMStructs.optim_param_struct();
            // The number of processors to use is capped at the number the machine actually has.
            optim_param.nbProc = UseScratchDisk ? 1 : GarroLio.RegistryAccess.NumberOfProcessorsToUse;
            if (optim_param.nbProc > GarroLio.RegistryAccess.NumberOfProcessors)
                optim_param.nbProc = GarroLio.RegistryAccess.NumberOfProcessors;

            optim_param.readFromDisk = UseScratchDisk ? 1 : 0;
            optim_param.methodType = this.IsPreview ? 0 : 1;
            optim_param.sourceFile = UseScratchDisk ? this.InputPhoto.FileName : null;

            tempFileNames = new string[6];
            if (UseScratchDisk)
            {
                for (int i = 0; i < tempFileNames.Length; i++)
                {
                    tempFileNames[i] = GarroLio.RegistryAccess.GetTemporaryFileName();
                }
                GarroLio.RegistryAccess.AddTemporaryFiles(tempFileNames);
            }

            optim_param.tempFile0 = tempFileNames[0];
            optim_param.tempFile1 = tempFileNames[1];
            optim_param.tempFile2 = tempFileNames[2];
            optim_param.tempFile3 = tempFileNames[3];
            optim_param.tempFile4 = tempFileNames[4];
            optim_param.tempFile5 = tempFileNames[5];

            return optim_param;

        }

        string[] tempFileNames;

        /// <summary>
        /// Contrast optimisation uses a pyramid work buffer that is kept between preview runs. The
        /// caller owns the returned buffer, and any failure disposes it before rethrowing.
        /// </summary>
        public PBuffer ContrastOptimizer()
        {
            numSteps = 100;
            ProgressMeter.SetProgress(this.ToneMappingMessage, 1, this.numSteps);
            float[] tmParams = this.GetParams();
            PBuffer imgBuffer = null;

            try
            {
                int sessionNumber = 0;
                // reuse the same big buffer if needed
                // like in the case of preview with pyramids to save

                if (null != this.contrastOptimizerWorkBuffer && this.contrastOptimizerWorkBuffer.Length >= InteropWrapper.GetPyramLen2(this.w, this.h) * 4L)
                {
                    sessionNumber = this.ContrastOptimizerAlreadyMapped ? 1 : 0;

                    if (sessionNumber == 0)
                        this.contrastOptimizerWorkBuffer.Clear();
                }
                else
                {
                    if (null != this.contrastOptimizerWorkBuffer)
                        this.contrastOptimizerWorkBuffer.Dispose();

                    this.contrastOptimizerWorkBuffer = MemoryManager.AllocOptimal(InteropWrapper.GetPyramLen2(this.w, this.h) * 4L, false);
                }

                InteropPMStructs.dim_param_struct dim_param = new InteropPMStructs.dim_param_struct();
                dim_param.bpsIn = this.bpsIn;
                dim_param.bpsOut = this.bpsOut;
                dim_param.hImage = h;
                dim_param.wImage = w;
                dim_param.isBGR = this.ProcessBGR2RGB ? 1 : 0;
                dim_param.rowIn = this.stride;
                dim_param.rowOut = this.stride;

                // if we are not in loupe mode, we are processing directly the original so no need to worry
                // the reason for all this is because contrast optimizer is the only method which actually requires a group of images
                // in case of selective processing to blend masks with the 2 images
                // so we need to check for number of images and handle the rowOut greater than w differently
                // normally we were doing w anyways
                if(IsSelectiveProcessing && this.SelectiveInputPhotos.Length > 1)
                    dim_param.rowOut = w * this.spp;

                dim_param.spp = this.spp;
                dim_param.colorPlanes = 0;
                dim_param.pluginPS = 0;

                InteropPMStructs.optim_param_struct optim_param = GetOptimParams();

                #region memory stuff
                int retCode = 0;

                long memForCCORetBuffer = 0;

                // The output buffer is at least w*h*4 bytes. For example, an 8-bit output with
                // stride 3000 and h 1000 gives 3,000,000 bytes, which is below 4,000,000 for
                // w=1000, so it is raised to 4,000,000.
                long allocation = (long)stride * (long)h * (bpsOut >> 3);  // bps / 8
                long allocMin = (long)w * (long)h * 4;
                if (allocation < allocMin)
                    allocation = allocMin;

                IntPtr[] memRetBuffer = new IntPtr[1];
                // Extra memory the native optimizer asks for is added to the output allocation.
                // When retCode is 0 or less, nothing is added.
                retCode = InteropPM.mem4contrast_optimizer(RegistryAccess.NumberOfProcessorsToUse, dim_param, memRetBuffer);
                if (retCode > 0)
                    memForCCORetBuffer = (long)memRetBuffer[0];

                // Get the buffer
                imgBuffer = MemoryManager.AllocOptimal(allocation + memForCCORetBuffer, false);

                #endregion

                QuarevelCallbacks.ProgressCallback progressCallback = null;
                progressCallback = new QuarevelCallbacks.ProgressCallback(HandleCallBack);

                // If not in Preview, or if it is in Preview but it's not the first time, 
                //  set the high range to the one that was optimized for another image (i.e. base preview moving to next image)
                if (!IsPreview || ContrastOptimizerAlreadyMapped)
                    tmParams[18] = contrastOptimizerDynamicRange;

                #region Downsampling check

                // Only need to do the following on 32 bit

                if (MemoryUtils.ProcessHas32BitAddressSpace)
                {
                    long FreeSpaceUnfragmented;     // The largest chunk of address space the system has to offer

                    long memRequired = 0;
                    memRequired = InteropPM.pyram_len2(dim_param.wImage, dim_param.hImage) * 2 * 8;  // need twice the size of the largest pyramid (reference and mapped images)
                    memRequired += imgBuffer.Length;  // memory for the output image
                    if (null != contrastOptimizerWorkBuffer)        // memory for optimizer
                        memRequired += contrastOptimizerWorkBuffer.Length;

                    FreeSpaceUnfragmented = GarroLio.ProcessingServerHandler.Instance.GetLargestFreeVirtualBlock();
                    // We must take out a safety margin because free space is fragmented.
                    if (((float)FreeSpaceUnfragmented * 0.95f) < (float)(memRequired))
                    {
                        // enable downsampling
                        tmParams[10] = -1f;
                    }
                }

                #endregion

                retCode = InteropPM.pm_tm_optimizer(dim_param, optim_param, progressCallback, tmParams,
                                                    sessionNumber,
                                                    this.contrastOptimizerWorkBuffer,
                                                    this.InputPhoto.ImageBuffer,
                                                    memForCCORetBuffer,
                                                    imgBuffer
                    );

                // The range is saved even when the call fails.
                contrastOptimizerDynamicRange = tmParams[18];

                if (retCode < 0)
                {
                    // A return code of -4 is reported as an out-of-memory error. Any other
                    // negative code becomes a generic exception.
                    if (retCode == (int)EReturnCode.OutOfMemory)
                        throw new OutOfMemoryException();
                    throw new Exception(string.Format("Error in Details Enhancer: {0}", retCode));
                }
            }
            catch (Exception)
            {
                if (null != imgBuffer)
                    imgBuffer.Dispose();

                throw;
            }
            finally
            {
                // Cleanup a big buffer that was not used for subsequent preview Contrast optimization
                // i.e. we will never use it and never clean it so we have to clean now
                if (!this.IsPreview && null != this.contrastOptimizerWorkBuffer)
                {
                    this.contrastOptimizerWorkBuffer.Dispose();
                    this.contrastOptimizerWorkBuffer = null;
                }
            }

            return imgBuffer;
        }

        /// <summary>
        /// Global tone compression. It builds an exponent from the native luminance statistics and
        /// the user's Compression setting, then calls ToneMapSimple. The caller owns the returned
        /// buffer.
        /// </summary>
        public PBuffer ToneCompressor()
        {

            numSteps = 2;

            ProgressMeter.SetProgress(ToneMappingMessage, 1, this.numSteps );


            lumParam = new float[7];

            histo = new int[257];

            // Artificially fill the histogram with a point at 0 to trick Tonemapper into
            // using more conservative values and a stronger compression.
            histo[0] = 1;

            PBuffer outputBuffer = MemoryManager.AllocOptimal((long)stride * (long)h * (this.bpsOut >> 3), false);
            try
            {
                float[] tmParams = this.GetParams();

                float examp = tmParams[3] * 0.01f;         // becomes exponent
                float contrast = tmParams[4] * 0.01f; // becomes contrast
                float log_contrast = this.CurrentSettings.Contrast;
                float lightness = this.CurrentSettings.Compression;
                // This maps contrast -10..10 onto 0..1. For example, a contrast of 2 gives
                // (2+10)*0.05 = 0.6.
                float sat_user_fac = (log_contrast + 10) * 0.05f;      // user's saturation setting (2->1.5), same use as tm_contrast
                float global_light = tmParams[0];       // don't use saturation
                int hdrType = (int)this.DocumentType;

                float[] camCurve = new float[256];

                InteropPMStructs.dim_param_struct dim_param = new InteropPMStructs.dim_param_struct();
                dim_param.bpsIn = this.bpsIn;
                dim_param.bpsOut = this.bpsOut;
                dim_param.hImage = h;
                dim_param.wImage = w;
                dim_param.isBGR = this.ProcessBGR2RGB ? 1 : 0;
                dim_param.rowIn = this.stride;
                dim_param.rowOut = this.stride;
                // if we are not in loupe mode, we are processing directly the original so no need to worry
                // the reason for all this is because contrast optimizer is the only method which actually requires a group of images
                // in case of selective processing to blend masks with the 2 images
                // so we need to check for number of images and handle the rowOut greater than w differently
                // normally we were doing w anyways
                if (IsSelectiveProcessing && this.SelectiveInputPhotos.Length > 1)
                    dim_param.rowOut = w * this.spp;
                dim_param.spp = this.spp;
                dim_param.colorPlanes = 0;
                dim_param.pluginPS = 0;

                InteropPMStructs.optim_param_struct optim_param = this.GetOptimParams();


                InteropWrapper.GetExpLut(camCurve);

                PBuffer rgbeBuffer = null;
                try
                {
                    // need a new pointer and size
                    long rgbeBufferLength = 1;
                    // Only HDR document types are first converted to RGBE, w*h*4 bytes. Type 0
                    // uses the input buffer directly, and the 1-byte allocation is just a
                    // placeholder.
                    if (hdrType > 0)
                        rgbeBufferLength = (long)w * h * 4;

                    rgbeBuffer = MemoryManager.AllocOptimal(rgbeBufferLength, false);

                    float[] pCC;
                    int retCode;
                    PBuffer pIn;

                    if (hdrType > 0)
                    {
                        if (null != rgbeBuffer)
                        {
                            pCC = InteropWrapper.GetCamCurve(false, this.DocumentType);
                            retCode = InteropPM.convert_to_rgbe(this.bpsIn, w, h, spp, dim_param.rowIn, 1, pCC, this.InputPhoto.ImageBuffer, rgbeBuffer);
                            if (retCode < 0)
                                throw new QuarevelException("convert_to_rgbe failed: {0}", retCode);
                        }
                    }

                    // Determine input image
                    pIn = hdrType == 0 ? this.InputPhoto.ImageBuffer : rgbeBuffer;

                    InteropPM.TM2init(w, h, camCurve, pIn, this.lumParam);

                    // The default exponent is taken only on the first run and only if it is
                    // positive.
                    if (this.firstTime && this.lumParam[3] > 0)
                        this.exponentDef = this.lumParam[3];

                    float expB = this.lumParam[3];
                    // Lightness -10..10 interpolates the exponent. At -10 it is 0.01, at 0 it is
                    // unchanged, and at 10 it is 0.7. For example, lumParam[3]=0.3 and
                    // lightness=-5 gives 0.01+0.5*0.29 = 0.155.
                    if (lightness < 0) //lighten the image by raising the pow exp
                        expB = 0.01f + ((10f + lightness) / 10f) * (this.lumParam[3] - 0.01f);
                    else if (lightness > 0) //darken the image by lowering the pow exp
                        expB = 0.7f - ((10f - lightness) / 10f) * (0.7f - this.lumParam[3]);

                    float glight = 1.0f - sat_user_fac;


                    callStartTime = DateTime.Now;

                    InteropPM.ToneMapSimple(dim_param, tmParams, this.lumParam, camCurve, optim_param, pIn, outputBuffer);
                    elapsedTMS = DateTime.Now - callStartTime;
                    Quarevel.Utils.MiscUtils.TraceMsg("**Elapsed for tm_simple({1}) call: {0}", elapsedTMS.TotalMilliseconds, threadOptimize ? "Optimized" : "Normal");

                }
                finally
                {
                    if (null != rgbeBuffer)
                        rgbeBuffer.Dispose();
                }

                
                

                if (!this.ImagingOperationCancelled)
                    ProgressMeter.SetProgress(this.ToneMappingMessage, 1, this.numSteps);

                this.firstTime = false;
                return outputBuffer;
            }
            catch (Exception)
            {
                outputBuffer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Local detail enhancement. It also stores the percentile white point from tm2_lum[6]. The
        /// caller owns the returned buffer, and it is disposed if the native call fails.
        /// </summary>
        public PBuffer DetailsEnhancer()
        {
            numSteps = 100;
            ProgressMeter.SetProgress(ToneMappingMessage, 0, this.numSteps );

            int hdrType = (int)this.DocumentType;

            int image_width = w;
            int image_height = h;
            long l_image_len;

            l_image_len = (long)image_width * (long)image_height * 4;

            // rgbe, rgb48
            if (hdrType == 1 || hdrType == 2)
                l_image_len = (long)this.stride * (long)image_height * 2;

            float[] tm2_param = this.GetParams();

            tm2_param[15] = (this.CurrentSettings.IsPano360) ? 1 : 0;
            int nDetail = (int)tm2_param[15];

            float[] tm2_lum = new float[7];
            this.histo = new int[65535];
            try
            {
                float[] camCurve = InteropWrapper.GetCamCurve(false, DocumentType);
                float[] exp_lut = PreCalculated.Instance.GetExpLut();

                int retCode = 0;

                InteropPMStructs.dim_param_struct dim_param = new InteropPMStructs.dim_param_struct();
                dim_param.wImage = image_width;
                dim_param.hImage = image_height;
                dim_param.spp = this.spp;
                dim_param.rowIn = this.stride;
                dim_param.rowOut = this.stride;
                // if we are not in loupe mode, we are processing directly the original so no need to worry
                // the reason for all this is because contrast optimizer is the only method which actually requires a group of images
                // in case of selective processing to blend masks with the 2 images
                // so we need to check for number of images and handle the rowOut greater than w differently
                // normally we were doing w anyways
                if (IsSelectiveProcessing && this.SelectiveInputPhotos.Length > 1)
                    dim_param.rowOut = w * this.spp;
                dim_param.colorPlanes = 0;
                dim_param.pluginPS = 0;
                dim_param.bpsIn = this.bpsIn;
                dim_param.bpsOut = this.bpsOut;
                dim_param.isBGR = this.ProcessBGR2RGB ? 1 : 0;

                InteropPMStructs.optim_param_struct optim_param = this.GetOptimParams();


                Quarevel.Utils.MiscUtils.TraceMemory("TM0");

                callStartTime = DateTime.Now;

                IntPtr[] memRetBuffer = new IntPtr[1];

                #region Memory Calc Start

                // The native side gives the full output size in memRetBuffer. The return code from
                // this call is not checked before allocating.
                retCode = InteropPM.mem4enhancer(hdrType, dim_param, tm2_param, null, memRetBuffer);

                long ll_pImage_len = (long)memRetBuffer[0];

                // Get the buffer
                PBuffer imageBuffer = MemoryManager.AllocOptimal(ll_pImage_len, false);

                #endregion

                try
                {
                    QuarevelCallbacks.ProgressCallback progressCallback = null;    //Calls this each time a decomp is performed
                    progressCallback = new QuarevelCallbacks.ProgressCallback(HandleCallBack);

                    retCode = InteropPM.pm_tm_enhancer(hdrType, dim_param, optim_param, tm2_param, tm2_lum, exp_lut, camCurve, progressCallback, this.InputPhoto.ImageBuffer, imageBuffer);

                    elapsedTM1 = DateTime.Now - callStartTime;
                    Quarevel.Utils.MiscUtils.TraceMsg("**Elapsed for tm1({1}) call: {0}", elapsedTM1.TotalMilliseconds, threadOptimize ? "Optimized" : "Normal");
                    Quarevel.Utils.MiscUtils.TraceMsg("Retcode for Details Enhancer is: {0}", retCode);

                    if (retCode < 0)
                    {
                        if (retCode == (int)EReturnCode.OutOfMemory)
                            throw new OutOfMemoryException();
                        throw new Exception(string.Format("Error in Details Enhancer: {0}", retCode));
                    }

                    this.percentileWhitePoint = tm2_lum[6];
                    this.percentileWhitePointCalculated = true;
                    return imageBuffer;
                }
                catch (Exception)
                {
                    imageBuffer.Dispose();
                    throw;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
            }
        }

        protected override void ProcessPhoto()
        {
            PBuffer outputBuffer = null;
            try
            {
                int width, height;

                if (!onlyReplacement)
                {
                    // Preview output is 8 bits per sample and final output is 16.
                    this.bpsOut = 8;
                    if (!isPreview)
                        this.bpsOut = 16;

                    Quarevel.Utils.MiscUtils.TraceMsg("*****About to tone map using tonemapper named {0} for method {1}. InputFile={2}, size={3}x{4}, bpsIn={5}, bpsOut={6}, IsPreview={7}",
                        this.Name, this.MethodName, this.InputPhoto.FileName, w, h, this.bpsIn, this.bpsOut, this.isPreview);


                    switch (this.Method)
                    {
                        case EToneMappingMethod.TONEMAPPING_COMPRESSOR:
                            outputBuffer = this.ToneCompressor();
                            break;
                        case EToneMappingMethod.TONEMAPPING_ENHANCER:
                            outputBuffer = this.DetailsEnhancer();
                            break;
                        case EToneMappingMethod.TONEMAPPING_OPTIMIZER:
                            outputBuffer = this.ContrastOptimizer();
                            break;
                    }

                    if (UseScratchDisk)
                        Quarevel.Utils.FileUtils.CleanTempFiles(tempFileNames);

                    if (!IsLoupe && IsPreview)
                        this.SavedProcessedBuffer = PBuffer.GetNewRef(outputBuffer);            // ref, since it's owned by "PhotoImage" class now
                }

                // assume width and height will be same as in image
                width = w;
                height = h;

                // If we are processing the preview, downsample the image
                if(this.IsPreview && this.DownsampleWidth > 0 && this.DownsampleHeight > 0)
                {
                    if (null != outputBuffer)
                    {
                        // now downsample to the panel size
                        int srcRowStride = IsSelectiveProcessing && SelectiveInputPhotos.Length > 1 ? w * spp : stride;
                        // With multi-image selective processing, rows are tightly packed (w*spp)
                        // to match rowOut. Otherwise the padded CalcRowStride is used.
                        int dstRowStride = IsSelectiveProcessing && SelectiveInputPhotos.Length > 1 ? this.DownsampleWidth * spp : QuarevelLib.CalcRowStride(this.DownsampleWidth, spp);
                        
                        PBuffer outputScaledBuffer = MemoryManager.AllocOptimal((long)(QuarevelLib.CalcRowStride(this.DownsampleWidth, spp) * this.DownsampleHeight), false);

                        int ret = InteropPM.pm_downsample(w, h, srcRowStride, DownsampleWidth, DownsampleHeight, dstRowStride, spp, this.bpsOut, outputBuffer, 0L, outputScaledBuffer, 0L);

                        outputBuffer.Dispose();
                        outputBuffer = outputScaledBuffer;

                        // Since we have the new scaled buffer, assign this one to be saved 
                        this.SavedProcessedBuffer = PBuffer.GetNewRef(outputBuffer);            // ref, since it's owned by "PhotoImage" class now
                                                                                                                                        
                    }

                    // It's downsampled                    
                    width = DownsampleWidth;
                    height = DownsampleHeight;
                }

                // If we are processing a selective tone mapping case
                if (this.isSelectiveProcessing)
                {
                    // Keep backup of width and height
                    int oldW = w;
                    int oldH = h;

                    // overwrite for selective processing
                    // If we have downsampled the buffer, set the width of the image to the width of the downsampled image
                    w = width;
                    h = height;
                    
                    // choose between our base buffer: processed tone mapped or the "base preview" base buffer
                    PBuffer sourceBuffer = (this.isLoupe || !this.IsPreview) ? outputBuffer : this.savedBuffer;

                    PBuffer processedBuffer = outputBuffer;
                    outputBuffer = this.SelectiveProcessing(sourceBuffer);

                    // release the previous processed buffer
                    if (null != processedBuffer)
                        processedBuffer.Dispose();

                    // restore the original size
                    w = oldW;
                    h = oldH;
                }

                // if we only have mask replacement or the case of smart blend where we already have the savedBuffer at this point
                if (!this.isSelectiveProcessing && this.onlyReplacement)
                    outputBuffer = PBuffer.GetNewRef(this.savedBuffer);

                if (null != outputBuffer)
                {
                    // The output image takes its own reference to the buffer, and the finally
                    // block releases this method's reference.
                    outputBuffer = CapOutputBufferSize( outputBuffer );

                    PhotoImage newImage = new PhotoImage(width, height, spp, bpsOut);

                    newImage.FileName = this.fileName;

                    if (GarroLio.RegistryAccess.PhotoNamingSuffixType == EDefaultNameSuffixType.Custom)
                        newImage.FileName = Quarevel.Utils.FileUtils.AddSuffixToImage(this.fileName, this.FileSuffix);

                    newImage.ProfileLen = profileLen;
                    newImage.XmpData = xmpDataBuffer;
                    newImage.LensInfo = lensInfo;
                    newImage.IptcLen = iptcLen;
                    newImage.KeywordAdded = 0;
                    newImage.DPI = dpi;
                    newImage.Orientation = orientation;
                    newImage.IccProfile = profileBuffer;
                    newImage.IptcBuffer = iptcBuffer;
                    newImage.ExifBuffer = exifBuffer;
                    newImage.GpsBuffer = gpsBuffer;

                    newImage.ToneMappingSettings = this.CurrentSettings.GetParams();
                    newImage.ImageBuffer = PBuffer.GetNewRef(outputBuffer);
                    this.OutputPhoto = newImage;
                }
            }
            finally
            {
                if (null != outputBuffer)
                    outputBuffer.Dispose();
            }
        }

        public void LoadXmpParams(string xmpFileName)
        {
            this.CurrentSettings.LoadXmpParams(xmpFileName);
        }

        #region Protected Methods

        private void SetParams(int[] tmParams)
        {
            object[] pA = new object[tmParams.Length];
            Array.Copy(tmParams, pA, tmParams.Length);

            ((XmpSettings)this.CurrentSettings).SetParams(pA);
        }

        private float[] GetParams()
        {
            return this.CurrentSettings.GetParams();
        }

        #endregion


        #region Overrides ( from PhotoProcessor )
        protected override void PostProcess()
        {
            base.PostProcess();

            if (this.ApplyWatermark)
                this.OutputPhoto.Qwertyuiop();
        }
        #endregion // Overrides

        #endregion // Processsing



        #region IDisposable Implementation

        public override void Dispose()
        {
            if (null != this.contrastOptimizerWorkBuffer)
            {
                this.contrastOptimizerWorkBuffer.Dispose();
                this.contrastOptimizerWorkBuffer = null;
            }

            if (null != this.basePreviewInputBuffer)
                this.basePreviewInputBuffer.Dispose();

            histo = null;

            base.Dispose();
        }

        #endregion // IDisposable Implementation

    }

}
