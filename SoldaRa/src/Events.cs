using System;

namespace SoldaRa
{
    /// <summary>
    /// The event handler for the bool event.
    /// </summary>
    public delegate void BoolEventHandler(Object sender, BoolEventArgs e);

    /// <summary>
    /// Carries a single read-only bool for BoolEventHandler subscribers.
    /// </summary>
    public class BoolEventArgs : EventArgs
    {
        private bool mValue;

        public bool Value
        {
            get
            {
                return mValue;
            }
        }

        public BoolEventArgs(bool aValue)
        {
            mValue = aValue;
        }
    }
}
