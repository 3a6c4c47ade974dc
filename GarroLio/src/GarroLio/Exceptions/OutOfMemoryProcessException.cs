/*
 * Out-of-memory exceptions built on ProcessException, each created with return code OutOfMemory
 * (-4). On the base type, that code makes ProcessException.Message produce the not-enough-memory
 * notification. The three subclasses each replace Message with a single fixed localized text and
 * ignore the code.
 */
namespace GarroLio.Exceptions
{
    public class OutOfMemoryProcessException : ProcessException
    {
        /// <summary>
        /// Passing -4 makes ProcessException.Message pick TextMsgNotEnoughMemory.
        /// </summary>
        public OutOfMemoryProcessException()
            : base((int)EReturnCode.OutOfMemory)
        {      
        }
    }

    
    public class OutOfMemoryHdrGenerationReduceCA : OutOfMemoryProcessException
    {
        public override string Message
        {
            get
            {
                // Returns this text whatever retCode holds.
                return LocalText.TextExceptionEOMReduceCA;
            }
        }

        public OutOfMemoryHdrGenerationReduceCA() : base() { }
    }

    public class OutOfMemoryHdrGenerationReduceNoise : OutOfMemoryProcessException
    {
        public override string Message
        {
            get
            {
                return LocalText.TextExceptionEOMReduceNoise;
            }
        }

        public OutOfMemoryHdrGenerationReduceNoise() : base() { }
    }


    public class OutOfMemoryHdrGenerationDeghost : OutOfMemoryProcessException
    {
        public override string Message
        {
            get
            {
                return LocalText.TextExceptionEOMDeghost;
            }
        }

        public OutOfMemoryHdrGenerationDeghost() : base() { }
    }

    
}
