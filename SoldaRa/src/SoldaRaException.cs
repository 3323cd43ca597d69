/*
 * Defines an exception base that stores a caption next to the message, plus five subclasses that
 * add no members and only forward their two arguments to it. ServiceInterface.getState builds the
 * base type with its own caption when a status read fails.
 */
using System;

namespace SoldaRa
{
    /// <summary>
    /// Error carrying a caption alongside the message, intended as a dialog title.
    /// </summary>
    class SoldaRaException : Exception
    {
        private string mCaption;
        public string caption
        {
            get
            {
                return mCaption;
            }
        }

        /// <summary>
        /// When no caption is passed, the caption becomes the literal "SoldaRaException".
        /// </summary>
        public SoldaRaException(string message, string caption = "SoldaRaException") : base(message)
        {
            mCaption = caption;
        }
    }

    class FailParsingFileException : SoldaRaException
    {
        /// <summary>
        /// The detail becomes the Exception message and the description becomes the caption; each
        /// subclass below forwards its arguments the same way.
        /// </summary>
        public FailParsingFileException(string detail, string description) : base(detail, description)
        {
        }
    }

    class XmlValidationException : SoldaRaException
    {
        public XmlValidationException(string detail, string description) : base(detail, description)
        {
        }
    }

    class VersionOfFileException : SoldaRaException
    {
        public VersionOfFileException(string detail, string description) : base(detail, description)
        {
        }
    }

    class GetDataException : SoldaRaException
    {
        public GetDataException(string detail, string description) : base(detail, description)
        {
        }
    }

    class LimitOccurenceException : SoldaRaException
    {
        public LimitOccurenceException(string detail, string description) : base(detail, description)
        {
        }
    }
}
