/*
 * Describes why an image could not be opened, using an ELoadingImageError reason and, optionally,
 * a file name. Message picks localized text by reason. GetFullErrorMessage puts a header line
 * formatted with a caller-supplied file name above that text. The reason is set by every
 * constructor. The file name is set only by the (reason, fileName) constructor, so Message formats
 * a null name in the other cases.
 */
using System;

namespace GarroLio.Exceptions
{
    public class CantOpenImageException : QuarevelException
    {
        public enum ELoadingImageError
        {
            NoFile = 0,
            InvalidFile = 1,
            Unknown = 2,
            Reading = 3,
            PsdNotRgb = 4,
            TiffIsZip = 5,
            UnsupportedDNG = 6,
            RawUnableToRead = 7
        }

        private string mainErrorMessage = LocalText.TextMsgErrOpen;
        private ELoadingImageError reason;
        private string fileName;


        public override string Message
        {
            get
            {
                // NoFile and InvalidFile use the same open-error text, with the stored fileName as
                // {0}.
                switch (reason)
                {
                    case ELoadingImageError.NoFile:
                        return String.Format(LocalText.TextMsgErrOpen, fileName);
                    case ELoadingImageError.InvalidFile:
                        return String.Format(LocalText.TextMsgErrOpen, fileName);
                    case ELoadingImageError.PsdNotRgb:
                        return LocalText.MsgPsdNotRgb;
                    case ELoadingImageError.TiffIsZip:
                        return LocalText.TextMsgErrTifComp2;
                    case ELoadingImageError.UnsupportedDNG:
                        return LocalText.TextUnsupportedDNG;
                }
                // Unknown, Reading and RawUnableToRead have no case here and yield an empty
                // string.
                return string.Empty;
            }
        }

        /// <summary>
        /// The fileName argument fills the header line, while Message still uses the stored field.
        /// Example: for TiffIsZip the result is TextMsgErrTifComp1 formatted with the argument, a
        /// blank line, then TextMsgErrTifComp2.
        /// </summary>
        public override string GetFullErrorMessage(string fileName)
        {
            string error = LocalText.TextMsgErrOpen;
            switch (reason)
            {
                case ELoadingImageError.TiffIsZip:
                    error = LocalText.TextMsgErrTifComp1;
                    break;
            }
            // Argument {1}, the formatted header, is placed first and Message ({0}) comes after
            // the blank line.
            return String.Format("{1}\n\n{0}",
                                 Message,
                                 String.Format(error, fileName));
        }

        public CantOpenImageException(ELoadingImageError reason)
        {
            this.reason = reason;
        }

        public CantOpenImageException(ELoadingImageError reason, string fileName)
            : this(reason)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Sets an empty base message and keeps the inner exception, but leaves fileName null.
        /// </summary>
        public CantOpenImageException(ELoadingImageError reason, SystemException innerException)
            : base(string.Empty, innerException)
        {
            this.reason = reason;
        }
    }
}
