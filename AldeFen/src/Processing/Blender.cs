/*
 * Fuses a stack of bracketed exposures into one image and attaches metadata and an output file
 * name to it. ProcessPhoto picks a native blending routine from BlendingType and runs it on the
 * shared input buffer. It may then run selective processing on that result, and it may rotate the
 * image and reduce chromatic aberration or noise. Buffers pass from local variables to the output
 * image and are set to null once handed off, so the finally block disposes only what was not
 * passed on. PostProcess runs after ProcessPhoto and calls Qwertyuiop on the output for four of
 * the blending types.
 */
using System.Runtime.CompilerServices;

namespace AldeFen.Processing
{
    using AldeFen.Processing.Settings;
    using GarroLio;
    using Quarevel.Utils;

    public class Blender : PhotoProcessor
    {
        private bool reduceNoise;
        private bool reduceCA;
        private bool useScratchDisk;
        private long dynamicRange;
        private bool processBGR = true;

        #region Constructors

        /// <summary>
        /// Takes the blending type stored in RegistryAccess, so a new Blender starts with the last
        /// chosen type.
        /// </summary>
        public Blender()
            : this(RegistryAccess.BlendingType)
        {
        }

        public Blender(EBlendingType blendingType)
        {
            this.Name = "Blender";
            // CurrentSettings casts this field back to BlendingSettings, so it must keep holding
            // that type.
            this.settings = new BlendingSettings(blendingType);
            this.loadAsBatch = false;
        }

        #endregion

        #region Properties

        public override bool ProcessBGR2RGB
        {
            get
            {
                return this.processBGR;
            }
            set
            {
                this.processBGR = value;
            }
        }

        public EBlendingType BlendingType
        {
            get
            {
                // The type is kept in the property bag as an int under "BlendingType" and cast
                // back to the enum on read.
                return (EBlendingType)this.GetPropertyInt("BlendingType");
            }
            set
            {
                this["BlendingType"] = (int)value;
            }
        }

        public BlendingSettings CurrentSettings
        {
            get
            {
                return (BlendingSettings)this.settings;
            }
        }

        public override ENoiseReductionType ReduceNoise
        {
            get
            {
                // Only a bool is stored, so any value other than ENR_ACTIVATED is read back as
                // ENR_DEFAULT.
                return this.reduceNoise ? ENoiseReductionType.ENR_ACTIVATED : ENoiseReductionType.ENR_DEFAULT;
            }
            set
            {
                this.reduceNoise = value == ENoiseReductionType.ENR_ACTIVATED;
            }
        }

        public override bool ReduceChromaticAberrations
        {
            get
            {
                return this.reduceCA;
            }
            set
            {
                this.reduceCA = value;
            }
        }

        public bool UseScratchDisk
        {
            get
            {
                return this.useScratchDisk;
            }
            set
            {
                this.useScratchDisk = value;
            }
        }

        public override string MethodName
        {
            get
            {
                return LocalText.GetMethodName(this.BlendingType);
            }
        }

        protected override string DefaultFileSuffix
        {
            get
            {
                return "_fused";
            }
        }

        public override bool Downsize16To8
        {
            get
            {
                // Allows 16-to-8 downsizing only when the base class allows it and more than 3
                // images are blended; with 3 or fewer it stays false.
                return base.Downsize16To8 && this.NbImages > 3;
            }
        }

        #endregion     
     
        public long DynamicRange
        {
            get => dynamicRange;
            set => dynamicRange = value;
        }

        protected override void ProcessPhoto()
        {
            PBuffer imagesBufferOut = null;
            PhotoImage imageOut = null;
            // Holds the intensive radius from the settings, scaled below for a non-loupe preview;
            // only HSIntensive uses it.
            int radiusIn = CurrentSettings.IntensiveRadius;       // Actual radius sent to the DLL
            int localRadius = 5;

            // A preview is produced at 8 bits per sample and a final render at 16.
            this.bpsOut = 8;
            if (!IsPreview)
                this.bpsOut = 16;

            // Scale Intensive Radius and Local Radius when displaying preview 
            if (IsPreview && !isLoupe)
            {
                // The settings radii are in source pixels, so they are scaled by
                // previewToSourceRatio, truncated, then clamped so radiusIn is at least 1 and
                // localRadius at least 2. Example for localRadius with ratio 0.5: 5 * 0.5 = 2.5
                // truncates to 2, radiusF = 1.0 adds nothing, the unconditional increment gives 3.
                radiusIn = (int)(radiusIn * this.previewToSourceRatio);
                float radiusF = radiusIn * previewToSourceRatio;
                if (radiusF - radiusIn > 0.5)
                    radiusIn++;

                localRadius = (int)(localRadius * previewToSourceRatio);
                radiusF = localRadius * previewToSourceRatio;
                if (radiusF - localRadius > 0.5)
                    localRadius++;

                localRadius++;
                if (localRadius < 2)
                    localRadius = 2;

                if (radiusIn <= 0)
                    radiusIn = 1;
            }

            // The default type reports progress as a percentage, matching progressCallBack below;
            // the others report step 1 of a count that grows by one for each enabled reduction, so
            // with both CA and noise reduction on the total is 4.
            if (this.BlendingType == EBlendingType.EB_DEFAULT)
                ProgressMeter.SetProgress(string.Format(LocalText.TextBlendingProcessingStatus, LocalText.GetMethodName(this.BlendingType)), 0, 100);
            else
                ProgressMeter.SetProgress(string.Format(LocalText.TextBlendingProcessingStatus, LocalText.GetMethodName(this.BlendingType)), 1, 2 + (this.reduceNoise ? 1 : 0) + (this.reduceCA ? 1 : 0));

            MiscUtils.TraceMemory(@"bbmem");

            try
            {

                // Process Photo

                QuarevelCallbacks.ProgressCallback progressCallBack = delegate(float amount, ref int cancel)
                {
                    ProgressMeter.SetProgress((int)(amount * 100), 100);
                };

                if (!this.onlyReplacement)
                {
                    // Every branch passes a row stride of w * spp when selective processing runs
                    // on real exposures and the loaded stride otherwise, plus 1 or 0 for the BGR
                    // flag.
                    switch (this.BlendingType)
                    {
                        case EBlendingType.EBT_COLORBLENDING_AVERAGING:
                            imagesBufferOut = InteropWrapper.Average(this.NbImages, this.w, this.h, (this.IsSelectiveProcessing && !this.UsesFakeExposures) ? this.w * this.spp : this.stride, this.processBGR ? 1 : 0, this.spp, this.bpsIn, this.bpsOut, this.imagesBuffer);
                            break;
                        case EBlendingType.EB_COLORBLENDING_AUTO:
                            imagesBufferOut = InteropWrapper.HSAuto(this.NbImages, this.w, this.h, (this.IsSelectiveProcessing && !this.UsesFakeExposures) ? this.w * this.spp : this.stride, this.processBGR ? 1 : 0, this.spp, this.bpsIn, this.bpsOut, this.imagesBuffer);
                            break;
                        case EBlendingType.EBT_COLORBLENDING_NORMAL:
                        case EBlendingType.EB_DEFAULT:
                            // Writes DynamicRange into slot 14 of the parameter array from
                            // GetParams, and in preview sets slot 7 to 0, before the array is
                            // passed to HSAdjust.
                            float[] parameters = this.CurrentSettings.GetParams();
                            parameters[14] = this.DynamicRange;
                            if (this.IsPreview)
                                parameters[7] = 0;
                            imagesBufferOut = InteropWrapper.HSAdjust(progressCallBack, parameters, this.NbImages, this.w, this.h, (this.IsSelectiveProcessing && !this.UsesFakeExposures) ? this.w * this.spp : this.stride, this.processBGR ? 1 : 0, this.spp, this.bpsIn, this.bpsOut, this.imagesBuffer, this.IndexFixedExpo, this.ghostMask, this.useScratchDisk, this.IsPreview);
                            break;
                        case EBlendingType.EBT_COLORBLENDING_2IMAGES:
                            imagesBufferOut = InteropWrapper.HS2images(this.NbImages, this.CurrentSettings.TwoImagesIndexImage1, this.CurrentSettings.TwoImagesIndexImage2, this.w, this.h, (this.IsSelectiveProcessing && !this.UsesFakeExposures) ? this.w * this.spp : this.stride, this.processBGR ? 1 : 0, this.bpsIn, this.bpsOut, this.spp, this.imagesBuffer);
                            break;
                        case EBlendingType.EB_COLORBLENDING_INTENSIVE:
                            imagesBufferOut = InteropWrapper.HSIntensive(RegistryAccess.NumberOfProcessorsToUse, radiusIn, this.CurrentSettings.IntensiveStrength, this.CurrentSettings.IntensiveColorSaturation, this.NbImages, this.w, this.h, (this.IsSelectiveProcessing && !this.UsesFakeExposures) ? this.w * this.spp : this.stride, this.processBGR ? 1 : 0, this.spp, this.bpsIn, this.bpsOut, this.imagesBuffer);
                            break;
                    }

                    // A buffer returned by CapOutputBufferSize takes the place of the blended one.
                    imagesBufferOut = CapOutputBufferSize(imagesBufferOut);

                    // A non-loupe preview keeps a further reference to the blended result in
                    // SavedProcessedBuffer.
                    if (!this.IsLoupe && this.IsPreview)
                        this.SavedProcessedBuffer = PBuffer.GetNewRef(imagesBufferOut);
                }

                // Do selective processing
                if (this.isSelectiveProcessing)
                {
                    // Normal or default blending with the scratch disk releases the in-memory input, so the
                    // combined input is read back from disk before selective processing needs it.
                    if (((this.BlendingType == EBlendingType.EBT_COLORBLENDING_NORMAL) || (this.BlendingType == EBlendingType.EB_DEFAULT)) && this.UseScratchDisk)
                    {
                        this.InputPhotosBuffer = null;
                        this.ReadBigBufferFromDisk();
                        this.StoredImageBufferFileName = null;
                    }

                    // With fake exposures, selective processing gets only the first input photo,
                    // and BgrToRgb runs over the whole stacked buffer (h times the photo count
                    // rows) before SelectiveProcessing and runs again with the same arguments
                    // afterwards.
                    if (this.UsesFakeExposures)
                    {
                        // Doing preprocess flipping of fakeExposureImages, so here I need to send 
                        // PhotoImage[1] info to selective processing
                        this.selectiveInput = new PhotoImage[1];
                        this.selectiveInput[0] = this.InputPhotos[0];
                        InteropPM.BgrToRgb(this.w, this.h * this.InputPhotos.Length, this.w*spp, spp, bpsIn, this.imagesBuffer);
                      }
                    else
                        this.selectiveInput = this.InputPhotos;

                    // Keeps single-file selective processing off for this run.
                    this.allowSingleFileSelectiveProcessing = false;

                    // A non-loupe preview builds selective processing on the stored savedBuffer;
                    // loupe and final renders build on the buffer just blended.
                    PBuffer savedBufferTemp = !this.isLoupe && this.IsPreview ? this.savedBuffer : imagesBufferOut;
                    // Keeps the blended buffer so it can be disposed once SelectiveProcessing has
                    // replaced imagesBufferOut.
                    PBuffer imagesBufferOutTemp = imagesBufferOut;
                    imagesBufferOut = this.SelectiveProcessing(savedBufferTemp);
                        
                    if (this.UsesFakeExposures)
                    {
                        InteropPM.BgrToRgb(this.w, this.h * this.InputPhotos.Length, this.w * spp, spp, bpsIn, this.imagesBuffer);
                    }

                    if (imagesBufferOutTemp != null)
                        imagesBufferOutTemp.Dispose();

                    this.selectiveInput = null;
                }

                // When only replacement was asked for and selective processing is off, no blending
                // ran, so the output is a new reference to savedBuffer.
                if (!this.isSelectiveProcessing && this.onlyReplacement)
                    imagesBufferOut = PBuffer.GetNewRef(this.savedBuffer);

                if (imagesBufferOut != null)
                {
                    imageOut = new PhotoImage(this.w, this.h, this.spp, this.bpsOut);
                    imageOut.ImageBuffer = imagesBufferOut;
                    // The image now owns the buffer; clearing the local stops the finally block
                    // from disposing it.
                    imagesBufferOut = null;

                    // Flip raw to match the generation settings (only matters if 'Flip on import' off)
                    if (!this.FlipRawsOnLoad && this.rawInfo != null && (this.rawInfo.Flip == EOrientation.Rotate270CW || this.rawInfo.Flip == EOrientation.Rotate90CW))
                    {
                        // When raws were not flipped on load, a 90 or 270 degree raw orientation
                        // is applied here, and width and height are swapped to match the rotated
                        // buffer.
                        imageOut.ImageBuffer = InteropWrapper.GetRotatedLdr(imageOut, this.rawInfo.Flip == EOrientation.Rotate270CW ? 270 : 90);
                        imageOut.Size = new System.Drawing.Size(imageOut.Height, imageOut.Width);
                    }
                    
                    // Noise Reduction or CA Reduction               
                    if (this.reduceCA)
                    {
                        // Progress steps for CA and noise reduction continue the step count
                        // started before blending.
                        ProgressMeter.SetProgress(LocalText.TextTxtReduceCA, 2, 3 + (this.reduceNoise ? 1 : 0));
                        imageOut.ReduceCA();
                    }
                    
                    if (this.reduceNoise)
                    {
                        ProgressMeter.SetProgress(LocalText.TextTxtReduceNoise, 4, 4);
                        imageOut.ReduceNoise2(RegistryAccess.CombinationSettings.GetNoiseReductionStrength("GenerateHDR"));
                    }

                    imageOut.BitsPerSample = this.bpsOut;
                    imageOut.DPI = this.dpi;
                    imageOut.Orientation = this.orientation;
                    imageOut.ExifBuffer = this.exifBuffer;
                    imageOut.GpsBuffer = this.gpsBuffer;
                    imageOut.IccProfile = this.profileBuffer;
                    imageOut.ProfileLen = this.profileLen;
                    // GetParams is called again here to give the output its own copy of the
                    // settings array.
                    imageOut.ToneMappingSettings = this.CurrentSettings.GetParams();
                    imageOut.XmpData = this.xmpDataBuffer;
                    imageOut.LensInfo = this.lensInfo;
                    imageOut.IptcBuffer = this.iptcBuffer;
                    imageOut.IptcLen = this.iptcLen;
                    imageOut.KeywordAdded = 0;
                    
                    // In suffix mode the name comes from AddSuffixToImage, placed in the input
                    // photo's folder; if that call returns null, no file name is assigned.
                    if (RegistryAccess.PhotoNamingSuffixType == EDefaultNameSuffixType.EDNST_SUFFIX)
                    {
                        string restOfPath = FileUtils.AddSuffixToImage(this.GetSetOutputFileName(),
                                                                       this.FileSuffix);

                        if (restOfPath != null)
                            imageOut.FileName = FileUtils.GetFilePath(this.InputPhoto.FileName, true) + restOfPath;
                    }
                    else
                    {
                        imageOut.FileName = FileUtils.GetFilePath(this.InputPhoto.FileName, true) + this.GetSetOutputFileName();
                    }

                    // OutputPhoto now owns the image, so the local is cleared to keep the finally
                    // block from disposing it.
                    this.OutputPhoto = imageOut;
                    imageOut = null;
                }
            }
            finally
            {
                // Frees only what was not handed off, for example when an exception was thrown
                // before the image took the buffer.
                if (imagesBufferOut != null)
                    imagesBufferOut.Dispose();

                if (imageOut != null)
                    imageOut.Dispose();
            }
        }

        protected override void PostProcess()
        {
            base.PostProcess();

            // Qwertyuiop is applied only for the auto, normal, intensive and default types, and
            // only when ApplyWatermark is set; averaging and two-image blends skip it.
            if (this.ApplyWatermark && ((this.BlendingType == EBlendingType.EB_COLORBLENDING_AUTO) || 
                (this.BlendingType == EBlendingType.EBT_COLORBLENDING_NORMAL) || (this.BlendingType == EBlendingType.EB_COLORBLENDING_INTENSIVE) || 
                (this.BlendingType == EBlendingType.EB_DEFAULT)))
            {
                this.OutputPhoto.Qwertyuiop();
            }
        }
    }
}
