/*
 * Turns an integer process return code into a localized error notification. The code is stored in
 * retCode and viewed through the EReturnCode enum by ReturnCode. Message is rebuilt from the code
 * on every read, and no text is passed to SystemException.
 */
using System;
using System.Windows.Forms;
using System.Security.Permissions;

namespace GarroLio.Exceptions
{
    public enum EReturnCode
    {
        Unknown = -1,
        NoError = 0,
        BadImage = -3,
        OutOfMemory = -4
    };
    public class ProcessException : QuarevelException
    {
        /// <summary>
        /// Raw return code; subclasses such as ConverterException read and write it directly.
        /// </summary>
        protected int retCode;

        public override string Message
        {
            get
            {
                string errorMessage = string.Empty;

                // Only OutOfMemory (-4) has its own text. Every other value, named or not, is
                // shown as its number, so -3 gives "-3".
                switch (ReturnCode)
                {
                    case EReturnCode.OutOfMemory:
                        errorMessage = LocalText.TextMsgNotEnoughMemory;
                        break;
                    default:
                        errorMessage = retCode.ToString();
                        break;
                }
                // The chosen text becomes argument {0} of the notification template.
                return String.Format(LocalText.TextExceptionErrorNotification, errorMessage);
            }
        }

        public EReturnCode ReturnCode
        {
            get
            {
                try
                {
                    return (EReturnCode)retCode;
                }
                catch (InvalidCastException)
                {
                    return EReturnCode.Unknown;
                }
            }
            // Stores the enum's integer, so setting OutOfMemory writes -4.
            set
            {
                retCode = (int)value;
            }
        }



        public ProcessException(int retCode)
        {
            this.retCode = retCode;
        }
    }
}
