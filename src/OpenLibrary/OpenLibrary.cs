using System;
using System.Net;

using gov.va.med.vbecs.Common;
using gov.va.med.vbecs.DAL.VistALink.OpenLibrary.Messages;

namespace gov.va.med.vbecs.DAL.VistALink.OpenLibrary
{
    /// <summary>
    /// The base of all VistALink exceptions.
    /// </summary>
    public class VistALinkException : Exception
    {
        public VistALinkException() {}

        public VistALinkException(String message) : base(message) {}

        public VistALinkException(String message, Exception innerException) : base(message, innerException) {}
    }

    /// <summary>
    /// Represents a fault that the VistA server sent back.
    /// </summary>
    public class VistALinkFaultException : VistALinkException
    {
        public VistALinkFaultException(String message, bool isFatal) : base(message)
        {
            IsFatal = isFatal;
        }

        /// <summary>
        /// Gets a value indicating whether the fault ends the connection.
        /// </summary>
        public bool IsFatal { get; }
    }

    /// <summary>
    /// Turns fault messages into exceptions.
    /// </summary>
    public class VistALinkFaultExceptionFactory
    {
        /// <summary>
        /// Creates the exception of a fault: a system fault is fatal, an RPC fault is not.
        /// </summary>
        public VistALinkFaultException CreateVistALinkExceptionFromFaultMessage(BaseFaultMessage faultMessage)
        {
            return new VistALinkFaultException(faultMessage.FaultInfo, faultMessage.MessageType == VistALinkMessage.SystemFaultType);
        }
    }

    /// <summary>
    /// The address and port of a VistA server.
    /// </summary>
    public class ServerConnectionInfo
    {
        public ServerConnectionInfo(IPAddress ipAddress, int portNumber)
        {
            IPAddress = ipAddress;
            PortNumber = portNumber;
        }

        public IPAddress IPAddress { get; }

        public int PortNumber { get; }
    }

    /// <summary>
    /// A remote procedure call: its name, its string parameters and its timeout.
    /// </summary>
    public class RpcRequest
    {
        public RpcRequest(string rpcName, params string[] parameters)
        {
            RpcName = rpcName;
            Parameters = parameters;
        }

        public string RpcName { get; }

        public string[] Parameters { get; }

        public TimeSpan RpcTimeout { get; set; } = GlobalConfig.DefaultRpcRequestTimeout;
    }
}
