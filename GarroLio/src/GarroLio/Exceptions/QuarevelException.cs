/*
 * Common base for this program's exceptions, built on SystemException. GetFullErrorMessage is the
 * virtual hook that subclasses override to add a file-specific header.
 */
using System;

namespace GarroLio.Exceptions
{
    public class QuarevelException : SystemException
    {
        public QuarevelException()
            : base()
        { }
        /// <summary>
        /// Formats message with obj before storing it, so braces in message must match the
        /// arguments given.
        /// </summary>
        public QuarevelException(string message, params object[] obj)
            : base(String.Format(message, obj))
        { }
        public QuarevelException(string message)
            : base(message)
        { }
        public QuarevelException(string message, Exception innerException)
            : base(message, innerException)
        { }
        /// <summary>
        /// The default ignores fileName and returns Message unchanged.
        /// </summary>
        public virtual string GetFullErrorMessage(string fileName)
        {
            return this.Message;
        }
    }
}
