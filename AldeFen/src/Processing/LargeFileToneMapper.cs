/*
 * Tone maps one image file straight from disk to a destination file by handing the whole job to a
 * single-file Converter batch instead of working on loaded buffers. For that reason the
 * constructor turns off image loading, batch loading and alignment. CheckIntegrity only confirms
 * that the source file exists. During the run, Converter events are forwarded to the
 * ProgressMeter, and the localReached flag decides whether placeholder or real progress is shown.
 * Out-of-memory failures reported by the Converter are rethrown as OutOfMemoryException with a
 * localized message.
 */
namespace AldeFen.Processing
{
    using System;

    using AldeFen.Processing.Batch;
    using GarroLio;
    using GarroLio.Exceptions;
    using Quarevel.Utils;

    public class LargeFileToneMapper : ToneMapper
    {
        EImageFormatType destFormat;
        string largeFileName;
        string destFile;

        public string DestinationFile
        {
            get { return destFile; }
            set { destFile = value; }
        }
        public LargeFileToneMapper(EToneMappingMethod method, string fileName, string destFileName, EImageFormatType destFormat)
            : base(method)
        {
            Name = "LargeToneMapper";
            this.largeFileName = fileName;
            this.destFile = destFileName;
            this.destFormat = destFormat;
            this.Method = method;

            this.loadAsBatch = false;
            this.doLoadImages = false;
            this.AlignImages = false;
        }
        #region Processing Methods

        /// <summary>
        /// Set by the first local progress event and never cleared, so after that BatchProgressing
        /// stops posting placeholder progress.
        /// </summary>
        bool localReached = false;

        protected override void ProcessPhoto()
        {
            try
            {
                Converter converter = new Converter();
                converter.InputImages = new String[] { this.largeFileName };
                converter.OutputImages = new String[] { this.destFile };
                converter.OutputImageFormat = this.destFormat;
                converter.ConversionType = EConvertType.SingleFile;
                converter.OutputPath = Quarevel.Utils.FileUtils.GetFilePath(this.destFile);
                // At most one of these three flags is true, matching Method; for
                // TONEMAPPING_COMPRESSOR only ToneCompress is set. The same settings object is
                // passed for all three methods below, so only the chosen method's use of it
                // matters.
                converter.DetailsEnhance = this.Method == EToneMappingMethod.TONEMAPPING_ENHANCER;
                converter.ToneCompress = this.Method == EToneMappingMethod.TONEMAPPING_COMPRESSOR;
                converter.ContrastOptimize = this.Method == EToneMappingMethod.TONEMAPPING_OPTIMIZER;
                converter.RemoveWatermark = false;
                converter.GenerateHdr = false;
                converter.ScratchDisk = 1;
                converter.BatchProgressedLocally += new QuarevelEvents.BatchProgressNumberHandler(BatchProgressedLocally);
                converter.BatchProgressing += new QuarevelEvents.BatchProgressHandler(BatchProgressing);
                converter.DetailsEnhancerSettings = this.CurrentSettings;
                converter.ToneCompressorSettings = this.CurrentSettings;
                converter.ContrastOptimizerSettings = this.CurrentSettings;
                converter.IsLargeFileToneMapper = true;
                converter.ProgressMeter = this.ProgressMeter;
                converter.StartBatchProcess();
            }
            catch (Exception ex)
            {
                // Only a ProcessException whose ReturnCode is OutOfMemory is converted, keeping
                // the original as the inner exception. Every other exception is rethrown unchanged
                // by the bare throw, which keeps its stack trace.
                if (ex is GarroLio.Exceptions.QuarevelException)
                {
                    if( ex is ProcessException )
                    {
                        ProcessException phEx = ex as ProcessException;
                        if (phEx.ReturnCode == EReturnCode.OutOfMemory)
                        {
                            OutOfMemoryException memEx = new OutOfMemoryException(LocalText.TextMsgOutOfMemCombine, phEx);
                            throw (memEx);
                        }                        
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Left empty, so the base PostProcess does not run for this processor.
        /// </summary>
        protected override void PostProcess()
        {
        }
        #endregion // Processing

        #region IntegrityCheck
        public override void CheckIntegrity()
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(this.largeFileName);
            // isIntegre records whether the source file exists, and a missing file also throws
            // with the path in the message, so a caller cannot go on without the file.
            this.isIntegre = fi.Exists;

            if (!this.isIntegre)
                throw (new Exception(string.Format("Unable to find file to process ({0}", this.largeFileName)));
        }

        #endregion // IntegrityCheck

        private void BatchProgressedLocally(int curVal, int maxVal)
        {
            this.localReached = true;
            // Real progress from the Converter's local steps, shown under the tone mapping message
            // for the current method.
            ProgressMeter.SetProgress(this.ToneMappingMessage, curVal, maxVal);
        }

        private void BatchProgressing(string progressMessage, ELoggingType messageType)
        {
            // If local progressed hasn't hit any progress yet (needed to do all upscale, downscale step first
            // then restart local ), update here with "fake" progress...
            if (!this.localReached)
                ProgressMeter.SetProgress(this.ToneMappingMessage, 0, 1);
        }
    }


}
