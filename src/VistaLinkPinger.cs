using System;
using System.Reflection;
using System.Threading;

using gov.va.med.vbecs.Common;
using gov.va.med.vbecs.Common.Log;
using gov.va.med.vbecs.DAL.VistALink.OpenLibrary;
using gov.va.med.vbecs.DAL.VistALink.OpenLibrary.Messages;
using gov.va.med.VBECS.Communication.Channels;
using gov.va.med.VBECS.Communication.Common;
using gov.va.med.VBECS.Communication.Clients;

namespace gov.va.med.vbecs.DAL.VistALink.Client
{
    /// <summary>
    /// Defines the <see cref="IPinger "/>.  Confirms that remote system is alive by using heartbeat mechanism. 
    /// </summary>
    class VistaLinkPinger : IPinger
    {
        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger logger = LogManager.Instance().LoggerLocator.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The messager
        /// </summary>
        private ISequentialMessager messager;
        /// <summary>
        /// The pingTimer
        /// </summary>
        private readonly Timer pingTimer;
        /// <summary>
        /// The pingTimeout
        /// </summary>
        private int pingTimeout = 60000;

        /// <summary>
        /// Initializes a new instance of the <see cref="VistaLinkPinger"/> class.
        /// </summary>
        public VistaLinkPinger()
        {
            // The timer runs from construction, every 30 seconds, whether or not Start has been
            // called. The callback does nothing until Start sets a messager.
            this.pingTimer = new Timer(this.handle_ping_time_callback, null, 30000, 30000); // first try after 30 sec, second 30 sec later
        }

        /// <summary>
        /// The Start
        /// </summary>
        /// <param name="messager">The messager<see cref="IMessager"/></param>
        public void Start(IMessager messager)
        {
            // The messager must be an ISequentialMessager. It must also be an IClient for a failed
            // ping to disconnect.
            this.messager = (ISequentialMessager)messager;
            // The first heartbeat goes out at once and waits up to 30 seconds. Its reply sets
            // pingTimeout from the server's heartbeat rate.
            this.messager.Send(new VistALinkHeartbeatRequestMessage(), this.on_message_received_method, 30000);
        }

        /// <summary>
        /// The on_message_received_method
        /// </summary>
        /// <param name="message">The message<see cref="IMessage"/></param>
        private void on_message_received_method(IMessage message)
        {
            if(message is ErrorMessage)
            {
                this.logger.Error($"Ping failed: {message}");
                ((IClient)this.messager).Disconnect();
            }
            else
            {
                // Every reply that is not an ErrorMessage must be a
                // VistALinkHeartbeatResponseMessage, or the casts throw.
                this.PingMessageReceived((IPingMessage)message);
            }
        }

        /// <summary>
        /// Stops this connection.
        /// </summary>
        public void Stop()
        {
            this.pingTimer.Change(Timeout.Infinite, Timeout.Infinite); // Stop the ping timer.
        }

        /// <summary>
        /// The PingMessageReceived
        /// </summary>
        /// <param name="msg">The msg<see cref="IPingMessage"/></param>
        public void PingMessageReceived(IPingMessage msg)
        {
            this.logger.Debug("Ping message received");

            int oldPingTimeout = this.pingTimeout;

            VistALinkHeartbeatResponseMessage heartbeatResponse = (VistALinkHeartbeatResponseMessage)msg;
            this.pingTimeout = heartbeatResponse.HeartbeatRate.ToInt32Milliseconds(); // Set heartbeat to something that does not require pinging over all the time.

            this.logger.Debug($"Ping timeout was updated, old value: {oldPingTimeout}, new value: {this.pingTimeout}");
        }

        /// <summary>
        /// The handle_ping_time_callback
        /// </summary>
        /// <param name="state">The state<see cref="object"/></param>
        private void handle_ping_time_callback(object state)
        {
            // The ping is skipped before Start, while disconnected, and while the messager is
            // busy, so it never competes with a pending request.
            if (this.messager == null ||
                this.messager.CommunicationStatus != CommunicationStatus.Connected ||
                this.messager.IsBusy)
            {
                return;
            }

            try
            {
                // Example: with pingTimeout 60000 the window is the last minute, and any traffic
                // in it means no ping is sent. With the 30 s timer, an idle link is pinged 60 to
                // 90 s after its last traffic.
                DateTime intervalStart = DateTime.Now.AddMinutes((this.pingTimeout * -1) / 60000.0); // Timeout has passed if both receive and send have not happened in x interval.
                if (this.messager.LastReceivedTime > intervalStart || this.messager.LastSentTime > intervalStart)
                {
                    return;
                }

                this.logger.Debug("Send ping message");
                this.messager.Send(new VistALinkHeartbeatRequestMessage(), this.on_message_received_method, 30000);
            }
            catch (Exception exception)
            {
                // Exceptions are logged and swallowed, because an unhandled exception on the
                // timer's thread-pool thread would end the process.
                this.logger.Error(exception.Message, exception);
            }
        }
    }
}
