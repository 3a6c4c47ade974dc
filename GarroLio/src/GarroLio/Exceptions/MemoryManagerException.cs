namespace GarroLio.Exceptions
{
    /// <summary>
    /// Memory manager failure. It adds nothing to QuarevelException beyond its type.
    /// </summary>
    public class MemoryManagerException : QuarevelException
    {
        public MemoryManagerException()
        {
        }

        public MemoryManagerException(string s) : base(s)
        {
        }
}
}
