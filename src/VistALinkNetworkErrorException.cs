namespace gov.va.med.vbecs.DAL.VistALink.Client
{
    using System;
    using gov.va.med.vbecs.DAL.VistALink.OpenLibrary;
    /// <summary>
    /// Represents exception that is thrown in case of network error.
    /// </summary>
    public class VistALinkNetworkErrorException : VistALinkException
    {
        /// <summary>
        /// Initializes a new instance of the VistALinkNetworkErrorException class.
        /// </summary>
        public VistALinkNetworkErrorException()
        {}

        /// <summary>
        /// Initializes a new instance of the VistALinkNetworkErrorException class.
        /// </summary>
        /// <param name="message">The message<see cref="string"/>.</param>
        public VistALinkNetworkErrorException(String message) : base(message)
        {}

        /// <summary>
        /// Initializes a new instance of the VistALinkNetworkErrorException class.
        /// </summary>
        /// <param name="message">The message<see cref="string"/>.</param>
        /// <param name="innerException">The innerException<see cref="Exception"/>.</param>
        public VistALinkNetworkErrorException(String message, Exception innerException) : base(message, innerException)
        {}
    }
}
