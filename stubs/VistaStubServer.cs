// Stand-in for the VistA server, a host program that is not rebuilt here. It speaks the EOT-framed
// VistALink XML on 127.0.0.1: heartbeat, closeSocket and a small table of RPCs, with its own parsing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace VistaStub
{
    /// <summary>
    /// Answers the VistALink messages of each connection that it accepts.
    /// </summary>
    public class VistaStubServer
    {
        private static readonly Dictionary<string, Func<string[], string>> Rpcs = new Dictionary<string, Func<string[], string>>
        {
            { "ECHO", parameters => string.Join("^", parameters) },
            { "SUM", parameters => parameters.Sum(int.Parse).ToString() },
        };

        private readonly TcpListener _listener;
        private readonly int _heartbeatRateMs;
        private readonly TextWriter _log;

        public VistaStubServer(int port, int heartbeatRateMs, TextWriter log)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _heartbeatRateMs = heartbeatRateMs;
            _log = log;
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            VistaStubServer server = new VistaStubServer(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 180000, Console.Out);
            server.Start();
            Console.WriteLine($"VistA stand-in listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = new BufferedStream(client.GetStream());
                    MemoryStream text = new MemoryStream();
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b != 4)
                        {
                            text.WriteByte((byte)b);
                            continue;
                        }
                        string request = Encoding.UTF8.GetString(text.ToArray());
                        text.SetLength(0);
                        _log.WriteLine("received: " + request);
                        string reply = Answer(request, out bool close);
                        if (reply != null)
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(reply + "\u0004");
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Flush();
                            _log.WriteLine("answered: " + reply);
                        }
                        if (close)
                        {
                            _log.WriteLine("closed the connection");
                            return;
                        }
                    }
                }
            }
            catch (IOException e)
            {
                _log.WriteLine("connection lost: " + e.Message);
            }
        }

        /// <summary>
        /// Gets the reply to a message, or null for none, and whether to close the connection after it.
        /// </summary>
        protected virtual string Answer(string text, out bool close)
        {
            close = false;
            XElement request;
            try
            {
                request = XElement.Parse(text).Element("Request");
            }
            catch (XmlException)
            {
                request = null;
            }
            string type = (string)request?.Attribute("type");
            string rpcName = (string)request?.Attribute("rpcName");
            if (type == "heartbeat")
            {
                return Message("system.response", new XElement("Response", new XAttribute("type", type), new XAttribute("status", "success"), new XAttribute("rate", _heartbeatRateMs)));
            }
            if (type == "closeSocket")
            {
                close = true;
                return Message("system.response", new XElement("Response", new XAttribute("type", type), new XAttribute("status", "success")));
            }
            if (rpcName != null)
            {
                string[] parameters = request.Elements("Params").Elements("Param").OrderBy(p => (int)p.Attribute("position")).Select(p => p.Value).ToArray();
                if (!Rpcs.TryGetValue(rpcName, out Func<string[], string> rpc))
                {
                    return Fault("rpc.fault", "RpcNotFound", $"The RPC {rpcName} is not served.");
                }
                try
                {
                    return Message("rpc.response", new XElement("Response", new XAttribute("type", "string"), rpc(parameters)));
                }
                catch (FormatException e)
                {
                    return Fault("rpc.fault", "BadParameters", e.Message);
                }
            }
            close = true;
            return Fault("system.fault", "UnreadableMessage", "The message could not be read.");
        }

        private static string Message(string messageType, XElement body)
        {
            return new XElement("VistaLink", new XAttribute("messageType", messageType), body).ToString(SaveOptions.DisableFormatting);
        }

        private static string Fault(string messageType, string code, string text)
        {
            return Message(messageType, new XElement("Fault", new XElement("FaultCode", code), new XElement("FaultString", text)));
        }
    }
}
