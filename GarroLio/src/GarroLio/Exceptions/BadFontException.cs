using System;
using System.Drawing;

namespace GarroLio.Exceptions
{
    /// <summary>
    /// This exception should be raised whenever 
    /// (a) A logic error occurred which resulted in an
    ///     attempt to construct an invalid font, or
    /// (b) A font was found which should exist,
    ///     but which does not exist.
    /// </summary>
    public class BadFontException : QuarevelException
    {

        /// <summary>
        /// Initializes a new instance
        /// </summary>
        public BadFontException(string msg, Exception innerException, string familyName, float size, FontStyle style)
            : base(msg, innerException)
        {
            this.FamilyName = familyName;
            this.Size = size;
            this.Style = style;
        }

        /// <summary>
        /// Initializes a new instance, with no inner exception
        /// </summary>
        public BadFontException(string msg, string familyName, float size, FontStyle style)
            : this(msg, null, familyName, size, style)
        {
        }

        /// <summary>
        /// The name of the font that caused this exception to be raised.
        /// </summary>
        public string FamilyName { get; private set; }
        /// <summary>
        /// The size of the font that caused this exception to be raised.
        /// </summary>
        public float Size { get; private set; }
        /// <summary>
        /// The style of the font that caused this exception to be raised.
        /// </summary>
        public FontStyle Style { get; private set; }

        /// <summary>
        /// A human-readable representation of the font that caused this
        /// exception to be raised.
        /// </summary>
        public string FontName 
        {
            get 
            {
                // Enum.GetName returns null for combined styles such as Bold|Italic, so those
                // print as the family name and a trailing space.
                return FamilyName + " " + Enum.GetName(typeof(FontStyle), Style);
            }
        }

        public string FullFontName
        {
            get
            {
                // For example "Arial Bold 12pt". Size uses the current culture, so 10.5 may print
                // as "10,5pt".
                return FontName + " " + Size + "pt";
            }
        }

    }

}
