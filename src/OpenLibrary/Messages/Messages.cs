/*
 * Each VistALink message is modelled as a message type plus one body element. Requests build their
 * body locally. Replies wrap the body that VistaLinkMessageFactory cut out of received text.
 * ToString produces the wire text: a fresh VistaLink root carrying the messageType attribute and
 * the body. CreateMessage goes the other way, choosing the reply class from the root's messageType
 * and, for system responses, from the body's type attribute.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using gov.va.med.vbecs.DAL.VistALink.OpenLibrary;
using gov.va.med.VBECS.Communication.Common;
using gov.va.med.VBECS.Communication.Protocols;

namespace gov.va.med.vbecs.DAL.VistALink.OpenLibrary.Messages
{
    /// <summary>
    /// A VistALink message: a VistaLink root element, its messageType and one body element.
    /// </summary>
    public abstract class VistALinkMessage : IMessage
    {
        /// <summary>
        /// These are the messageType attribute values; the factory's switch matches incoming roots
        /// against them.
        /// </summary>
        public const string SystemRequestType = "system.request";
        public const string SystemResponseType = "system.response";
        public const string SystemFaultType = "system.fault";
        public const string RpcRequestType = "rpc.request";
        public const string RpcResponseType = "rpc.response";
        public const string RpcFaultType = "rpc.fault";

        protected VistALinkMessage(string messageType, XElement body)
        {
            MessageType = messageType;
            Body = body;
        }

        public string MessageType { get; }

        public XElement Body { get; }

        /// <summary>
        /// Gets the XML text of the message.
        /// </summary>
        public override string ToString()
        {
            // No indentation whitespace is added, so parameter text and the RPC result travel
            // unchanged. A received body still has its old root as parent; LINQ to XML copies such
            // an element rather than moving it.
            return new XElement("VistaLink", new XAttribute("messageType", MessageType), Body).ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// A fault sent by the server, for a system or an RPC request.
    /// </summary>
    public class BaseFaultMessage : VistALinkMessage
    {
        public BaseFaultMessage(string messageType, XElement body) : base(messageType, body) {}

        public string FaultInfo => $"{(string)Body.Element("FaultCode")}: {(string)Body.Element("FaultString")}";
    }

    /// <summary>
    /// A request to run an RPC.
    /// </summary>
    public class RpcRequestMessage : VistALinkMessage
    {
        /// <summary>
        /// Param positions are 1-based from the array index, so "a","b" become position 1 and 2.
        /// The timeout is truncated to whole seconds: 1.9 s gives 1 and 500 ms gives 0.
        /// </summary>
        public RpcRequestMessage(RpcRequest rpcRequest)
            : base(RpcRequestType, new XElement("Request",
                new XAttribute("rpcName", rpcRequest.RpcName),
                new XAttribute("rpcClientTimeOut", (int)rpcRequest.RpcTimeout.TotalSeconds),
                new XElement("Params", rpcRequest.Parameters.Select((p, i) => new XElement("Param", new XAttribute("position", i + 1), p)))))
        {
            RpcRequest = rpcRequest;
        }

        public RpcRequest RpcRequest { get; }
    }

    /// <summary>
    /// The reply of an RPC.
    /// </summary>
    public class RpcResponseMessage : VistALinkMessage
    {
        public RpcResponseMessage(XElement body) : base(RpcResponseType, body) {}

        public string RawRpcResult => Body.Value;
    }

    public class VistALinkHeartbeatRequestMessage : VistALinkMessage
    {
        public VistALinkHeartbeatRequestMessage() : base(SystemRequestType, new XElement("Request", new XAttribute("type", "heartbeat"))) {}
    }

    public class VistALinkHeartbeatResponseMessage : VistALinkMessage, IPingMessage
    {
        public VistALinkHeartbeatResponseMessage(XElement body) : base(SystemResponseType, body) {}

        /// <summary>
        /// Gets the server's heartbeat rate.
        /// </summary>
        public TimeSpan HeartbeatRate => TimeSpan.FromMilliseconds((double)Body.Attribute("rate"));
    }

    public class VistALinkCloseSocketRequestMessage : VistALinkMessage
    {
        public VistALinkCloseSocketRequestMessage() : base(SystemRequestType, new XElement("Request", new XAttribute("type", "closeSocket"))) {}
    }

    public class VistALinkCloseSocketResponseMessage : VistALinkMessage
    {
        public VistALinkCloseSocketResponseMessage(XElement body) : base(SystemResponseType, body) {}

        /// <summary>
        /// Any status other than exactly "success", including a missing one, counts as Failure.
        /// </summary>
        public ResponseStatus ResponseStatus => (string)Body.Attribute("status") == "success" ? ResponseStatus.Success : ResponseStatus.Failure;
    }

    public enum ResponseStatus
    {
        Success,
        Failure
    }

    /// <summary>
    /// Turns the text of each message that arrives into its message class.
    /// </summary>
    public class VistaLinkMessageFactory : IMessageFactory
    {
        public IMessage CreateMessage(string text)
        {
            // Malformed text throws XmlException here, and a root with no child element makes
            // First throw InvalidOperationException.
            XElement root = XElement.Parse(text);
            XElement body = root.Elements().First();
            string messageType = (string)root.Attribute("messageType");
            // The two system.response cases differ only by the body's type; a system.response with
            // any other type, or none, falls through to the FormatException.
            switch (messageType)
            {
                case VistALinkMessage.SystemFaultType:
                case VistALinkMessage.RpcFaultType:
                    return new BaseFaultMessage(messageType, body);
                case VistALinkMessage.RpcResponseType:
                    return new RpcResponseMessage(body);
                case VistALinkMessage.SystemResponseType when (string)body.Attribute("type") == "heartbeat":
                    return new VistALinkHeartbeatResponseMessage(body);
                case VistALinkMessage.SystemResponseType when (string)body.Attribute("type") == "closeSocket":
                    return new VistALinkCloseSocketResponseMessage(body);
            }
            throw new FormatException("Unknown VistALink message: " + text);
        }
    }
}
