/*
 * Loads pixel buffers for the input photos in place, so the output photos are the same array as
 * the input. ProcessPhoto walks the images in order and skips any that already hold a buffer. By
 * default it points each loaded image at one shared buffer, with its own slot index, before
 * LoadImageBuffer fills it. Non-RAW images tagged as rotated 90 or 270 degrees are then turned and
 * their sizes swapped. Optional loading of all images and alignment run once after the loop,
 * driven by the public flags.
 */
namespace AldeFen.Processing
{
    using System;

    public class ImageLoader : PhotoProcessor
    {
        //Flags
        public bool alignOnExit;
        public bool loadImagesOnExit;
        public string ProgressText
        {
            get { return progressText; }
            set { progressText = value; }
        }

        public override PhotoImage[] OutputPhotos
        {
            get { return this.InputPhotos; }
            set { base.OutputPhotos = value; }
        }

        private string progressText = "Sample text";
        public bool isThumbnail;

        public ImageLoader()
            : base()
        {
            Name = "ImageLoader";
            this.settings = new AldeFen.Processing.Settings.LoadingSettings();

            AlignImages = false;
            LoadImagesRequired = false;     // Do not load buffers here since Image Loader will be useful for some time just to check image types & sizes
            base.loadAsBatch = false;
            // Shared-buffer mode is on by default, so ProcessPhoto allocates a single block
            // holding a slot for each image.
            base.useGlobalBuffer = true;
            base.loadThreaded = false;
        }

        protected override void LoadImageBuffer(int imageIndex)
        {
            InputPhotos[imageIndex].LoadBuffer(this.loadAsBatch);
        }

        protected override void ProcessPhoto()
        {
            Quarevel.Utils.MiscUtils.TraceMemory(string.Format("Image Loader starting load of {0} images", this.InputPhotos.Length));

            for (int i = 0; i < this.InputPhotos.Length; i++)
            {
                PhotoImage phImg = this.InputPhotos[i];

                ProgressMeter.SetProgress(this.progressText, i, this.InputPhotos.Length);

                //this is the case when we close a document and one image is now an embedded thumbnail
                if (phImg.HasBuffer)
                    continue;

                // In thumbnail mode an image is also skipped if its embedded thumbnail already has
                // a buffer, or if the image is RAW.
                if (this.isThumbnail)
                {
                    PhotoImage thumbImg = phImg.GetThumbnailImage();
                    if (null != thumbImg && thumbImg.HasBuffer)
                        continue;

                    if (phImg.IsRaw)
                        continue;
                }


                if (this.useGlobalBuffer)
                {
                    phImg.GlobalIndex = i;
                    // The shared block is allocated once, when the first image reaches this point,
                    // as NbImages slots each the size that image reports. With 4 images of 12 MB
                    // each that is 48 MB, and later images reuse it at their own GlobalIndex.
                    if(null == imagesBuffer)
                    {
                        imagesBuffer = GarroLio.MemoryManager.AllocMem(this.NbImages * phImg.GetImageBufferSize(this.loadAsBatch));
                    }

                    phImg.GlobalIndex = i;
                    phImg.GlobalImageBuffer = imagesBuffer;
                }

                // The format is saved before loading and written back afterwards, so whatever
                // LoadBuffer sets it to does not change the image's recorded format.
                GarroLio.EImageFormatType oldFormat = phImg.ImageFormat;
                this.LoadImageBuffer(i);

                Quarevel.Utils.MiscUtils.TraceMemory(string.Format("Image Loader Loaded image #{0}", i));

                phImg.ImageFormat = oldFormat;

                
                // rotate, if necessary an LDR image ( free of EXIF, XMP, ICC ) 
                // Note: the orientation handled within the RawLoader in case of RAW image, 
                // so we don't do it here if it's RAW
                if ((phImg.Flip == GarroLio.EOrientation.Rotate270CW || phImg.Flip == GarroLio.EOrientation.Rotate90CW) && !phImg.IsRaw)
                {
                    phImg.ImageBuffer = InteropWrapper.GetRotatedLdr(phImg, phImg.Flip == GarroLio.EOrientation.Rotate270CW ? 270 : 90);
                    // The new Size is built from the old height and width, so a 4000×3000 image
                    // becomes 3000×4000 after rotation.
                    phImg.Size = new System.Drawing.Size(phImg.Height, phImg.Width);
                }

            }

            // All images are loaded on exit only when the shared buffer is off and the flag is
            // set.
            if (!useGlobalBuffer && this.loadImagesOnExit)
                LoadImages(false);

            Quarevel.Utils.MiscUtils.TraceMemory(string.Format("Image Loader Loaded big image buffer image ({0})", imagesBuffer != null ? imagesBuffer.FullLength.ToString() : "n/a"));

            if (this.alignOnExit)
                this.SetImagesAlignment();
            Quarevel.Utils.MiscUtils.TraceMemory("Images Loader finished aligning images");           
        }

        private void LoadingProgressed(string text, int progress, int total)
        {
        }
    }
}
