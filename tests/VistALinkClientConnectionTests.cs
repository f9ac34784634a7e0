using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

using gov.va.med.vbecs.DAL.VistALink.OpenLibrary;
using gov.va.med.vbecs.DAL.VistALink.OpenLibrary.Messages;
using gov.va.med.VBECS.Communication.Channels;
using gov.va.med.VBECS.Communication.Clients;
using gov.va.med.VBECS.Communication.Common;
using VistaStub;
using Xunit;

namespace gov.va.med.vbecs.DAL.VistALink.Client.Tests
{
    public class VistALinkClientConnectionTests
    {
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _writer;
        private readonly VistaStubServer _server;
        /// <summary>
        /// Holds each IsAvailable value in the order raised; Take and TryTake block until one
        /// arrives.
        /// </summary>
        private readonly BlockingCollection<bool> _states = new BlockingCollection<bool>();

        public VistALinkClientConnectionTests()
        {
            _writer = TextWriter.Synchronized(_log);
            // Port 0 lets the system pick a free port, which is read back through Port. The 10 ms
            // rate is what makes rate="10" appear in the log.
            _server = new VistaStubServer(0, 10, _writer);
            _server.Start();
        }

        private VistALinkClientConnection Create(int port, IClient client = null)
        {
            // A null client is passed straight to the constructor; tests pass FailingClient to
            // make Connect itself fail.
            VistALinkClientConnection connection = new VistALinkClientConnection(new ServerConnectionInfo(IPAddress.Loopback, port), client);
            connection.ConnectionStateChanged += (sender, e) => _states.Add(e.IsAvailable);
            return connection;
        }

        private VistALinkClientConnection Open(int port)
        {
            VistALinkClientConnection connection = Create(port);
            connection.Connect();
            // Blocks until the first state event and requires it to report the link available.
            Assert.True(_states.Take());
            return connection;
        }

        /// <summary>
        /// Gets what the stand-in has printed, under the lock of its synchronized writer.
        /// </summary>
        private string Log()
        {
            lock (_writer)
            {
                return _log.ToString();
            }
        }

        private bool NextState()
        {
            // Waits up to 40 s so that a missing event fails the test instead of hanging it.
            Assert.True(_states.TryTake(out bool state, 40000));
            return state;
        }

        private static VistALinkMessage Rpc(string name, params string[] parameters)
        {
            return new RpcRequestMessage(new RpcRequest(name, parameters));
        }

        [Fact]
        public void Connect_OpensLink_AndRejectsSecondConnect()
        {
            VistALinkClientConnection connection = Open(_server.Port);
            Assert.True(connection.IsConnected);
            Assert.Throws<InvalidOperationException>(() => connection.Connect());
            connection.Close();
        }

        [Fact]
        public void Connect_Fails_ThrowsNetworkErrorForSocketException_VistALinkExceptionOtherwise()
        {
            // Binding to port 0 and stopping at once yields a port with nothing listening, so the
            // connect is refused with a SocketException.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            VistALinkNetworkErrorException e = Assert.Throws<VistALinkNetworkErrorException>(
                () => new VistALinkClientConnection(new ServerConnectionInfo(IPAddress.Loopback, port)).Connect());
            Assert.IsType<SocketException>(e.InnerException);

            // FailingClient throws IOException, which must come back wrapped in
            // VistALinkException. Assert.Empty then checks that neither failed connect raised a
            // state event.
            VistALinkClientConnection failing = Create(port, new FailingClient());
            VistALinkException other = Assert.Throws<VistALinkException>(() => failing.Connect());
            Assert.IsType<IOException>(other.InnerException);
            Assert.Empty(_states);
        }

        [Fact]
        public void SendReceiveMessage_Rpc_GetsReply_AfterHeartbeat()
        {
            VistALinkClientConnection connection = Open(_server.Port);
            Assert.Equal("a^b", ((RpcResponseMessage)connection.SendReceiveMessage(Rpc("ECHO", "a", "b"))).RawRpcResult);
            Assert.True(SpinWait.SpinUntil(() => Log().Contains("rate=\"10\""), 5000));
            connection.Close();
        }

        [Fact]
        public void SendReceiveMessage_Faults_NonFatalKeepsLink_FatalDropsIt()
        {
            VistALinkClientConnection connection = Open(_server.Port);
            VistALinkFaultException fault = Assert.Throws<VistALinkFaultException>(() => connection.SendReceiveMessage(Rpc("NOPE")));
            Assert.False(fault.IsFatal);
            Assert.Contains("NOPE", fault.Message);
            Assert.Equal("3", ((RpcResponseMessage)connection.SendReceiveMessage(Rpc("SUM", "1", "2"))).RawRpcResult);

            fault = Assert.Throws<VistALinkFaultException>(() => connection.SendReceiveMessage(new UnreadableMessage()));
            Assert.True(fault.IsFatal);
            Assert.False(connection.IsConnected);
            Assert.False(NextState());
        }

        [Fact]
        public void SendReceiveMessage_NoReplyWithinRpcTimeout_ThrowsNetworkErrorAndDropsLink()
        {
            // A ScriptedServer with no answer and no close never replies. With a 1 s RPC timeout,
            // the 900–10000 ms range leaves room for scheduling delays.
            VistALinkClientConnection connection = Open(new ScriptedServer(null, false).Port);
            RpcRequestMessage request = new RpcRequestMessage(new RpcRequest("ECHO") { RpcTimeout = TimeSpan.FromSeconds(1) });
            Stopwatch watch = Stopwatch.StartNew();
            VistALinkNetworkErrorException e = Assert.Throws<VistALinkNetworkErrorException>(() => connection.SendReceiveMessage(request));
            Assert.InRange(watch.ElapsedMilliseconds, 900, 10000);
            Assert.IsType<TimeoutException>(e.InnerException);
            Assert.False(connection.IsConnected);
            Assert.False(NextState());
        }

        [Fact]
        public void SendReceiveMessage_CloseSocketRequest_DropsLinkAfterReply()
        {
            VistALinkClientConnection connection = Open(_server.Port);
            VistALinkCloseSocketResponseMessage reply = (VistALinkCloseSocketResponseMessage)connection.SendReceiveMessage(new VistALinkCloseSocketRequestMessage());
            Assert.Equal(ResponseStatus.Success, reply.ResponseStatus);
            Assert.False(connection.IsConnected);
            Assert.False(NextState());
        }

        [Fact]
        public void Close_NotifiesServerAndDropsLink_UnlessReplyIsNotSuccess()
        {
            VistALinkClientConnection connection = Open(_server.Port);
            connection.Close();
            Assert.Contains("closeSocket", Log());
            Assert.False(connection.IsConnected);
            Assert.False(NextState());

            // {0} is the reply's type and {1} its status. Heartbeats get a success, while
            // closeSocket gets "failure".
            string reply = "<VistaLink messageType=\"system.response\"><Response type=\"{0}\" status=\"{1}\" rate=\"60000\"/></VistaLink>";
            connection = Open(new ScriptedServer(text => text.Contains("closeSocket") ? string.Format(reply, "closeSocket", "failure") : string.Format(reply, "heartbeat", "success"), false).Port);
            VistALinkException e = Assert.Throws<VistALinkException>(() => connection.Close());
            // Requires exactly VistALinkException, not a subclass, and the link must drop even
            // though the close failed.
            Assert.Equal(typeof(VistALinkException), e.GetType());
            Assert.False(connection.IsConnected);
            Assert.False(NextState());
        }

        [Fact]
        public void ServerDroppingLink_RaisesUnavailable_AndLaterRequestIsNetworkError()
        {
            // The drop may be reported before Connect reports the link open.
            VistALinkClientConnection connection = Create(new ScriptedServer(null, true).Port);
            // With close set, ScriptedServer drops the socket after the first message it receives,
            // without replying.
            connection.Connect();
            // Waits for both events, one true and one false, in either order.
            Assert.True(SpinWait.SpinUntil(() => _states.Count == 2, 5000));
            Assert.Contains(false, _states);
            Assert.False(connection.IsConnected);
            Assert.Throws<VistALinkNetworkErrorException>(() => connection.SendReceiveMessage(Rpc("ECHO")));
        }

        [Fact]
        public void Pinger_PingsIdleLink_AndDropsLinkWhoseHeartbeatGetsNoReply()
        {
            VistALinkClientConnection idle = Open(_server.Port);
            // The silent server never answers the heartbeat, so its link is expected to be the one
            // reported unavailable.
            VistALinkClientConnection silent = Open(new ScriptedServer(null, false).Port);
            Assert.False(NextState());
            Assert.False(silent.IsConnected);
            // ScriptedServer logs to TextWriter.Null, so only the idle link's heartbeats are
            // counted here; two of them show the pinging repeats.
            Assert.True(SpinWait.SpinUntil(() => Regex.Matches(Log(), "received: .*heartbeat").Count == 2, 10000));
            Assert.True(idle.IsConnected);
            idle.Close();
        }

        [Fact]
        public void Constructor_NullServerConnectionInfo_ThrowsAndFinalizerDoesNotCrash()
        {
            // Forcing a collection and waiting for finalizers makes the half-built instance's
            // finalizer run within this test.
            Assert.Throws<ArgumentNullException>(() => new VistALinkClientConnection(null));
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// A message that the stand-in cannot read.
        /// </summary>
        private class UnreadableMessage : VistALinkMessage
        {
            public UnreadableMessage() : base(SystemRequestType, new XElement("Junk")) {}
        }

        /// <summary>
        /// A client whose Connect fails with an error that is neither a socket error nor a timeout.
        /// </summary>
        private class FailingClient : IClient
        {
            /// <summary>
            /// Empty accessors drop any handler, so this client never raises either event.
            /// </summary>
            public event EventHandler Disconnected { add {} remove {} }
            public event Action<IMessage> MessageReceived { add {} remove {} }
            public CommunicationStatus CommunicationStatus => CommunicationStatus.Disconnected;
            public DateTime LastReceivedTime => DateTime.MinValue;
            public DateTime LastSentTime => DateTime.MinValue;
            public void Connect() { throw new IOException("The link could not be set up."); }
            public void Disconnect() {}
            public void Send(IMessage message) {}
        }

        /// <summary>
        /// A listener built on the stand-in that answers each message with the given text, if any, and may close after it.
        /// </summary>
        private class ScriptedServer : VistaStubServer
        {
            private readonly Func<string, string> _answer;
            private readonly bool _close;

            /// <summary>
            /// Uses a free port, a zero rate and no log, and starts at once so Port is ready when
            /// the constructor returns.
            /// </summary>
            public ScriptedServer(Func<string, string> answer, bool close) : base(0, 0, TextWriter.Null)
            {
                _answer = answer;
                _close = close;
                Start();
            }

            protected override string Answer(string text, out bool close)
            {
                close = _close;
                return _answer?.Invoke(text);
            }
        }
    }
}
