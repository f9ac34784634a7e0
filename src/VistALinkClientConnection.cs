using System;
using System.Net;
using System.Reflection;

using gov.va.med.vbecs.Common;
using gov.va.med.vbecs.Common.Log;
using gov.va.med.vbecs.DAL.VistALink.OpenLibrary;
using gov.va.med.vbecs.DAL.VistALink.OpenLibrary.Messages;
using gov.va.med.VBECS.Communication.Channels;
using gov.va.med.VBECS.Communication.Common;
using gov.va.med.VBECS.Communication.Clients;
using gov.va.med.VBECS.Communication.Protocols;

namespace gov.va.med.vbecs.DAL.VistALink.Client
{
    public delegate void VistALinkConnectionStateChangedDelegate(object sender, VistALinkConnectionStateChangedEventArgs e);

    /// <summary>
    /// Represents client side connection to VistA VistALink infrastructure.
    /// </summary>
    public class VistALinkClientConnection : IDisposable
    {
        private readonly ILogger _logger = LogManager.Instance().LoggerLocator.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly SequentialMessager<VistaLinkPinger> _messager;
        private readonly VistALinkFaultExceptionFactory _faultXcpFactory = new VistALinkFaultExceptionFactory();

        public event VistALinkConnectionStateChangedDelegate ConnectionStateChanged;

        /// <summary>
        /// Initializes a new instance of the VistALinkClientConnection class.
        /// </summary>
        /// <param name="serverConnectionInfo">The serverConnectionInfo<see cref="ServerConnectionInfo"/>.</param>
        /// <param name="client">The client<see cref="IClient"/>.</param>
        public VistALinkClientConnection(ServerConnectionInfo serverConnectionInfo, IClient client = null)
        {
            if (serverConnectionInfo == null)
            {
                throw new ArgumentNullException(nameof(serverConnectionInfo));
            }

            ServerConnectionInfo = serverConnectionInfo;
            // When no client is given, one is built for the configured address and port using
            // MessagesProtocolEot. Requests with no timeout of their own wait for the global
            // default RPC timeout.
            _messager = new SequentialMessager<VistaLinkPinger>(
                client
                ?? ClientFactory.CreateClient<MockPinger>(
                    new IPEndPoint(serverConnectionInfo.IPAddress, serverConnectionInfo.PortNumber),
                    new MessagesProtocolEot(null, new VistaLinkMessageFactory())),
                GlobalConfig.DefaultRpcRequestTimeout.ToInt32Milliseconds());
        }

        /// <summary>
        /// Connects to VistALink. 
        /// </summary>
        /// <exception cref="InvalidOperationException">Is thrown if connection has been already done.</exception>
        /// <exception cref="VistALinkException">Is thrown in any error case.</exception> 
        public void Connect()
        {
            // A second Connect while already connected is rejected, so no second link is opened.
            if (_messager.CommunicationStatus == CommunicationStatus.Connected)
            {
                throw new InvalidOperationException(SR.Exceptions.VistALinkConnectionIsAlreadyOpen());
            }

            try
            {
                _logger.Debug($"Start connect to VistA server: IP={ServerConnectionInfo.IPAddress}, PORT={ServerConnectionInfo.PortNumber}");
                // This is subscribed before connecting so that a later drop reaches listeners as
                // IsAvailable false. Dispose removes the handler again, and a repeated Connect
                // removes it before adding it, so each drop is reported once.
                _messager.Disconnected -= this.client_on_disconnected;
                _messager.Disconnected += this.client_on_disconnected;
                _messager.Connect();
            }
            catch (Exception e)
            {
                _logger.Error("Can't connect to VistA server", e);
                // Socket errors and timeouts reach the caller as VistALinkNetworkErrorException,
                // any other failure as VistALinkException, with the original exception kept as the
                // inner exception.
                if (e is System.Net.Sockets.SocketException
                    || e is TimeoutException)
                {
                    _logger.Debug("SocketException and TimeoutException are wrapped to VistALinkNetworkErrorException and re-throwed");
                    throw new VistALinkNetworkErrorException(SR.Exceptions.GeneralNetworkError(), e);
                }
                throw new VistALinkException(e.Message, e);
            }

            _logger.Debug("Successfully connected to VistA server");
            OnConnectionStateChanged(new VistALinkConnectionStateChangedEventArgs(true));
        }

        /// <summary>
        /// The client_on_disconnected
        /// </summary>
        /// <param name="sender">The sender<see cref="object"/></param>
        /// <param name="eventArgs">The eventArgs<see cref="EventArgs"/></param>
        private void client_on_disconnected(object sender, EventArgs eventArgs)
        {
            _logger.Debug("client_on_disconnected called, inform subscribers");
            OnConnectionStateChanged(new VistALinkConnectionStateChangedEventArgs(false));
        }

        /// <summary>
        /// Disconnects from VistALink.
        /// </summary>
        /// <param name="notifyServer">The notifyServer<see cref="bool"/>.</param>
        /// <exception cref="VistALinkNetworkErrorException">Is thrown if a network error occurs during message sending/receiving.</exception>
        /// <exception cref="VistALinkException">Is thrown in any error case.</exception> 
        void Disconnect(bool notifyServer)
        {
            // With notifyServer, the close request is sent first. If that throws, the link is
            // still closed locally before the exception propagates.
            _logger.Debug($"Disconnects from VistA server {(notifyServer ? "with" : "without")} prior notification");
            try
            {
                if (notifyServer)
                {
                    notify_vista_about_disconnect();
                }
            }
            finally
            {
                _messager?.Disconnect();
            }
        }

        /// <summary>
        /// The notify_vista_about_disconnect
        /// </summary>
        private void notify_vista_about_disconnect()
        {
            VistALinkCloseSocketResponseMessage response;
            // Any send, receive or cast failure is reported as a network error. A reply with a
            // non-success status is reported as a server-side failure instead.
            try
            {
                response =
                    (VistALinkCloseSocketResponseMessage)_messager.SendReceive(new VistALinkCloseSocketRequestMessage());
            }
            catch (Exception e)
            {
                throw new VistALinkNetworkErrorException(SR.Exceptions.GeneralNetworkError(), e);
            }

            if (response.ResponseStatus != ResponseStatus.Success)
            {
                throw new VistALinkException(SR.Exceptions.ServerFailureWhileClosingConnection());
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsConnected.
        /// </summary>
        public bool IsConnected
        {
            get { return _messager.CommunicationStatus == CommunicationStatus.Connected; }
        }

        /// <summary>
        /// Gets the ServerConnectionInfo.
        /// </summary>
        public ServerConnectionInfo ServerConnectionInfo { get; }

        #region Outgoing messages handling

        /// <summary>
        /// Sends request message to VistA server and gets VistA response.
        /// </summary>
        /// <param name="clientMessage">Client request message.</param>
        /// <returns>VistA response.</returns>
        /// <exception cref="VistALinkNetworkErrorException">Is thrown if a network error occurs during message sending/receiving.</exception>
        /// <exception cref="VistALinkFaultException">Is thrown if a server side excepion occurs (received FaultMessage).</exception>
        /// <exception cref="VistALinkException">Is thrown in any error case.</exception> 
        public VistALinkMessage SendReceiveMessage(VistALinkMessage clientMessage)
        {
            VistALinkMessage responseMessage;
            try
            {
                _logger.Debug("Start SendReceive a message");
                // RPC requests wait for their own RpcTimeout. All other messages use the global
                // default RPC timeout.
                responseMessage =
                    (VistALinkMessage) _messager.SendReceive(clientMessage, 
                        ((clientMessage as RpcRequestMessage)?.RpcRequest.RpcTimeout.ToInt32Milliseconds()) ??
                            GlobalConfig.DefaultRpcRequestTimeout.ToInt32Milliseconds());

                // A fault arrives as an ordinary reply. It is turned into an exception here, so
                // callers never get it back as a result.
                BaseFaultMessage responseFault = responseMessage as BaseFaultMessage;
                if (responseFault != null)
                {
                    _logger.Debug($"SendReceiveMessage: BaseFaultMessage received: {responseFault.FaultInfo}{Environment.NewLine}Exception is re-throwed in VistALinkFaultException.");
                    throw _faultXcpFactory.CreateVistALinkExceptionFromFaultMessage(responseFault);
                }
            }
            catch (VistALinkFaultException faultXcp)
            {
                // Only fatal faults drop the connection, and a non-fatal fault leaves the link
                // open for further requests. No close request is sent, so disconnecting does not
                // depend on another exchange with the server.
                if (faultXcp.IsFatal)
                {
                    _logger.Error("SendReceiveMessage: Fatal VistALinkFaultException received, disconnect from Vista without notification");
                    Disconnect(false);
                }
                _logger.Debug($"SendReceiveMessage: VistALinkFaultException received and re-throwed");
                throw;
            }
            catch (Exception e)
            {
                _logger.Error("SendReceiveMessage: exception is received, disconnect from Vista without notification and re-throw currect exception as VistALinkFaultException", e);
                // Any other failure, including a reply of the wrong type, is treated as a broken
                // link. The link is dropped without a close request and the failure is reported as
                // a network error.
                Disconnect(false);
                
                throw new VistALinkNetworkErrorException("VistALink: failed to Send/Receive message. Error: " + e.Message, e);
            }

            _logger.Debug("SendReceiveMessage: Message successfully received");

            // A close-socket exchange has already told the server, so only the local side is
            // closed here.
            if (clientMessage is VistALinkCloseSocketRequestMessage)
            {
                _logger.Debug("SendReceiveMessage: request message was VistALinkCloseSocketRequestMessage, so disconnect from Vista without notification.");
                Disconnect(false);
            }

            return responseMessage;
        }
        #endregion Outgoing messages handling

        /// <summary>
        /// The OnConnectionStateChanged
        /// </summary>
        /// <param name="eventArgs">The eventArgs<see cref="VistALinkConnectionStateChangedEventArgs"/></param>
        protected virtual void OnConnectionStateChanged(VistALinkConnectionStateChangedEventArgs eventArgs)
        {
            ConnectionStateChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Disposes resources that is used by the class.
        /// </summary>
        ~VistALinkClientConnection()
        {
            // On the finalizer path no messages are sent, since other managed objects may already
            // have been finalized.
            Dispose(false);
        }

        #region Implementation of IDisposable

        /// <summary>
        /// Disposes resources that is used by the class.
        /// </summary>
        public void Dispose()
        {
            _logger.Debug("Dispose");
            GC.SuppressFinalize(this); // Take this object off the finalization queue and prevent finalization code for this object from executing a second time.
            Dispose(true);
        }

        /// <summary>
        /// Closes VistALinkClientConnection.
        /// </summary>
        public void Close()
        {
            _logger.Debug("Close");
            Dispose();
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        /// <param name="disposing">The disposing<see cref="bool"/></param>
        private void Dispose(bool disposing)
        {
            _logger.Debug($"Dispose, disposing={disposing}");
            // This serializes concurrent Dispose and Close calls on the same connection.
            lock (this)
            {
                if (disposing && _messager.CommunicationStatus == CommunicationStatus.Connected)
                {
                    // Follow Microsoft Framework Design guidelines for IDisposable:
                    // Cycles can occur when there is circularity in the object graph, for example, when one of the child
                    // objects being disposed calls a method on its parent. These cycles can cause the parent object to be
                    // disposed prematurely, at which point its state is finalized while the child object is attempting to use
                    // it. To avoid this, ordinarily objects will restore finalization in a disposing state. In the case where
                    // the action taken in disposing will not lead to undefined behavior if called multiple times (e.g,
                    // releasing an unmanaged resource), the finalization may be left suppressed.
                    // By sending a disconnect message, the caller has deterministicly released their use of the VistALink connection.
                    // This avoids cases such as forcing the programmer to close database connections and resultset readers
                    // in RPC responses before closing the VLconnection.
                    Disconnect(true);
                }
                else
                {
                    // This path is reached from the finalizer, or when the link is not connected.
                    // The server is not notified.
                    Disconnect(false);
                }

                // The handler is removed only after the disconnect, so a Disconnected event raised
                // by it is still forwarded to listeners.
                _messager?.Disconnected -= this.client_on_disconnected;
            }
        }
        #endregion
    }
}
