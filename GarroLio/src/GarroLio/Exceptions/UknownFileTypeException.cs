namespace GarroLio.Exceptions
{
    /// <summary>
    /// Raised with a caller-supplied message. It adds nothing else to QuarevelException.
    /// </summary>
    public class UknownFileTypeException : QuarevelException
    {
        public UknownFileTypeException(string message)
            : base(message)
        { }
    }
    
}
