namespace AldeFen.Processing
{
    using AldeFen.Processing.Settings;

    /// <summary>
    /// Loads the input photos into the images buffer ahead of the processing that will use them.
    /// The loading is the base class's: ProcessPhoto has nothing left to do. Unaligned rows are
    /// always copied row by row for a preloader.
    /// </summary>
    public class PreLoader : PhotoProcessor
    {
        public PreLoader()
            : base()
        {
            Name = "PreLoader";
            this.settings = new LoadingSettings();
        }

        protected override void ProcessPhoto()
        {
        }
    }
}
