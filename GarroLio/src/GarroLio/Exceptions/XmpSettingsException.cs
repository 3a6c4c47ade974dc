/*
 * Reports a failure to load XMP settings for a file. It combines an integer return code, the file
 * name and a tone-mapping method number. ExceptionType views the return code through
 * EXmpSettingsException. Message nests two localized templates: an inner one chosen by that type
 * and an outer load-error template.
 */
using System;

namespace GarroLio.Exceptions
{
    public class XmpSettingsException : QuarevelException
    {
        /// <summary>
        /// Values are the integer return codes of the load; any other code falls through the
        /// Message switch.
        /// </summary>
        public enum EXmpSettingsException
        {
            Unknown = 0,
            NoFile = -1,
            InvalidFile = -10,
            WrongMethod = -5
        }

        private int returnCode;

        private string fileName;

        private int method;

        public override string Message
        {
            get
            {
                string errorMessage = string.Empty;

                // A code matching none of these cases, such as -2, leaves errorMessage empty, so
                // the outer template receives an empty string.
                switch (ExceptionType)
                {
                    case EXmpSettingsException.NoFile:
                        errorMessage = LocalText.TextXmpNoFileError;
                        break;
                    case EXmpSettingsException.InvalidFile:
                        errorMessage = LocalText.TextXmpInvalidFileError;
                        break;
                    case EXmpSettingsException.WrongMethod:
                        errorMessage = LocalText.TextXmpWrongMethodError;
                        break;
                    case EXmpSettingsException.Unknown:
                        errorMessage = LocalText.TextXmpUnknownError;
                        break;
                }
                // Inner template arguments are {0} the file name and {1} the method name from
                // LocalText.GetMethodName. Example: code -5 formats TextXmpWrongMethodError with
                // both, and the result fills TextXmpLoadError.
                return String.Format(LocalText.TextXmpLoadError, 
                    String.Format(errorMessage, fileName, LocalText.GetMethodName(method)));
            }
        }

        public EXmpSettingsException ExceptionType
        {
            get
            {
                try
                {
                    return (EXmpSettingsException)returnCode;
                }
                catch (InvalidCastException)
                {
                    return EXmpSettingsException.Unknown;
                }
            }
            // Writes the enum's integer back into returnCode, so setting NoFile stores -1.
            set
            {
                returnCode = (int)value;
            }
        }

        public XmpSettingsException(int returnCode, string fileName, int method)
        {
            this.returnCode = returnCode;
            this.fileName = fileName;
            this.method = method;
        }

        /// <summary>
        /// Converts the tone-mapping enum to its integer, so both constructors store the same form.
        /// </summary>
        public XmpSettingsException(int returnCode, string fileName, EToneMappingMethod method)
            : this(returnCode, fileName, (int)method)
        {
        }
    }
}
