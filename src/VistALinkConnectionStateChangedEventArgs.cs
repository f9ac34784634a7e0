using System;

namespace gov.va.med.vbecs.DAL.VistALink.Client
{
    /// <summary>
    /// class VistALinkConnectionStateChangedEventArgs - Represents the container for the event data for the VistALinkClientConnection.ConnectionStateChanged event. 
    /// </summary>
    public class VistALinkConnectionStateChangedEventArgs : EventArgs
    {
        private bool _isAvailable;
        /// <summary>
        /// Initializes a new instance of the VistALinkConnectionStateChangedEventArgs class.
        /// </summary>
        /// <param name="isAvailable">The isAvailable<see cref="bool"/>.</param>
        public VistALinkConnectionStateChangedEventArgs(bool isAvailable)
        {
            // This is true when raised by Connect and false when the messager reports a
            // disconnect. It cannot change after construction.
            this._isAvailable = isAvailable;
        }

        /// <summary>
        /// Gets the value indicating whether IsAvailable.
        /// </summary>
        public bool IsAvailable
        {
            get { return this._isAvailable; }
        }
    }
}
