using System;

using gov.va.med.vbecs.DAL.VistALink.OpenLibrary;

namespace gov.va.med.vbecs.DAL.VistALink.Client
{
    /// <summary>
    /// Represents exception that is thrown in case of "RPC internal" errors.
    /// </summary>
    public class VistALinkClientRPCException : VistALinkException
    {
        /// <summary>
        /// Initializes a new instance of the VistALinkClientRPCException class.
        /// </summary>
        public VistALinkClientRPCException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the VistALinkClientRPCException class.
        /// </summary>
        /// <param name="message">The message<see cref="string"/>.</param>
        public VistALinkClientRPCException(String message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the VistALinkClientRPCException class.
        /// </summary>
        /// <param name="message">The message<see cref="string"/>.</param>
        /// <param name="innerException">The innerException<see cref="Exception"/>.</param>
        public VistALinkClientRPCException(String message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
