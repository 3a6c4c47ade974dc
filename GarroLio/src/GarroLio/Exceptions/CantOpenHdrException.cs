/*
 * An image-open failure that also carries an integer return code and an ExceptionLocation naming
 * the processing stage. Its base reason is always Reading, and no file name is passed to the base
 * class.
 */
namespace GarroLio.Exceptions
{
    public class CantOpenHdrException : CantOpenImageException
    {
	    private int returnCode;
        private CantOpenHdrException.ExceptionLocation location;


        public override string Message
        {
            get
            {
		        // Reading has no case in CantOpenImageException.Message, so this returns an empty
		        // string.
		        return base.Message;
            }
        }

        public CantOpenHdrException.ExceptionLocation Location
        {
            get { return location; }
        }

        public int ReturnCode
        {
            get { return returnCode; }
        }

        /// <summary>
        /// returnCode is stored exactly as given and is not mapped to any enum.
        /// </summary>
        public CantOpenHdrException(int returnCode, ExceptionLocation location)
            : base(ELoadingImageError.Reading)
        {
            this.location = location;
            this.returnCode = returnCode;
        }

        public enum ExceptionLocation
        {
            Decoding = 0,
            MinMax = 1,
            Histogram = 2,
            Matrix = 3,
            Rendering = 4,
            Reading = 5,
            None = 6,
            Remote = 7
        }
    }
}
