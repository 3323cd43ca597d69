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

        public SoldaRaException(string message, string caption = "SoldaRaException") : base(message)
        {
            mCaption = caption;
        }
    }
}
