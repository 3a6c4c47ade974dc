/*
 * Unwraps a mirror-ball photo in place. The single input photo's buffer is replaced by a natively
 * unwrapped image that is twice as wide, the same height and has the same samples per pixel.
 * OutputPhotos returns the input array, so callers see the changed image. Nothing happens if there
 * is no input photo or it has no buffer.
 */
namespace AldeFen.Processing
{
    using AldeFen.Processing.Settings;
    using GarroLio;
    using GarroLio.Exceptions;

    public class MirrorBallUnwrapper : PhotoProcessor
    {
        #region Props

        public override PhotoImage[] OutputPhotos
        {
            get { return this.InputPhotos; }
            set
            {
                base.OutputPhotos = value;
            }
        }

        private EInterpolationMethod method;

        #endregion // Props

        #region Construction

        public MirrorBallUnwrapper(EInterpolationMethod method)
            : base()
        {
            this.settings = new LoadingSettings();
            this.method = method;

            this.AlignImages = false;
            this.LoadImagesRequired = false;
            this.loadAsBatch = false;
        }

        #endregion // Construction

        #region Processing


        protected override void ProcessPhoto()
        {
            PhotoImage currentImage = this.InputPhoto;

            if (null != currentImage && currentImage.HasBuffer)
            {

                ProgressMeter.SetProgress(string.Format("Unwrapping - {0}", currentImage.ShortFileName), 0, 1);

                // The interpolation enum is passed to native code as a number: Linear gives 1,
                // Cubic gives 2, and any other value stays 0.
                int method = 0;

                if (this.method == EInterpolationMethod.Linear)
                    method = 1;
                else if (this.method == EInterpolationMethod.Cubic)
                    method = 2;

                // preserve sample per pixel, but use 2 x width of the original
                int outputRowStride = QuarevelLib.CalcRowStride(2 * currentImage.Width, currentImage.SamplesPerPixel);
                PBuffer converted_buffer = InteropWrapper.getUnwrappedImage(method, currentImage.BitsPerSample,
                                                                            currentImage.Width, currentImage.Height,
                                                                            currentImage.SamplesPerPixel, currentImage.RowStride, outputRowStride, currentImage.ImageBuffer);

                // Size changes only after the call, because the call reads the original Width,
                // Height and RowStride; a 1000×500 input ends up 2000×500.
                currentImage.Size = new System.Drawing.Size(currentImage.Width * 2, currentImage.Height);
                currentImage.ImageBuffer = converted_buffer;
            }
        }

        #endregion // Processing
    }
}
