/*
 * Reports converter failures from an integer return code held in ProcessException's retCode.
 * ConvertReturnCode views that same field through EConvertReturnCode. Message defers to
 * ProcessException's text whenever ReturnCode is not Unknown (-1); otherwise it builds its own
 * text from the converter code.
 */
using System;

namespace GarroLio.Exceptions
{
    /// <summary>
    /// Converter codes share the retCode integer with EReturnCode; -1 and 0 mean Unknown and
    /// NoError in both enums.
    /// </summary>
    public enum EConvertReturnCode
    {
        Unknown = -1,
        NoError = 0,
        BadBitDepth = -6,
        InconsistentValues = -10
    };

    public class ConverterException : ProcessException
    {
        public override string Message
        {
            get
            {
                // ReturnCode reads retCode as an EReturnCode, so this test uses the same integer
                // as the switch below.
                if (ReturnCode != EReturnCode.Unknown)
                {
                    return base.Message;
                }

                string errorMessage = string.Empty;

                switch (ConvertReturnCode)
                {
                    case EConvertReturnCode.InconsistentValues:
                        errorMessage = "Inconsistent values calculated - Can not perform final tone mapping";
                        break;
                    case EConvertReturnCode.BadBitDepth:
                        errorMessage = "Bit-depth different from 16 - Can not tone map tiff file";
                        break;
                    default:
                        errorMessage = retCode.ToString();
                        break;
                }
                return String.Format(LocalText.TextExceptionErrorNotification, errorMessage);
            }
        }

        public EConvertReturnCode ConvertReturnCode
        {
            get
            {
                try
                {
                    return (EConvertReturnCode)retCode;
                }
                catch (InvalidCastException)
                {
                    return EConvertReturnCode.Unknown;
                }
            }
            // Writing this property overwrites the shared retCode, which also changes ReturnCode.
            set
            {
                retCode = (int)value;
            }
        }

        public ConverterException(int retCode)
            : base(retCode)
        { }
    }
}
