/*
 * Connects to a TCP end point and turns the link into request and reply exchanges.
 * TcpMessageClient owns the socket. Its Connect opens the socket and starts a background thread
 * that reads framed messages and raises MessageReceived until the stream ends or fails. That
 * thread then calls Disconnect, which closes the link once. SequentialMessager wraps any client
 * and lets one SendReceive run at a time, gated by a semaphore, and completes the waiting exchange
 * with whichever message arrives next. A disconnect fails any pending exchange and is raised again
 * by the wrapper with itself as sender.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using gov.va.med.vbecs.Common.Log;
using gov.va.med.VBECS.Communication.Channels;
using gov.va.med.VBECS.Communication.Common;
using gov.va.med.VBECS.Communication.Protocols;

namespace gov.va.med.VBECS.Communication.Clients
{
    /// <summary>
    /// Creates clients.
    /// </summary>
    public static class ClientFactory
    {
        /// <summary>
        /// Creates a TCP client of the end point that frames its messages with the protocol.
        /// </summary>
        public static IClient CreateClient<TPinger>(IPEndPoint endPoint, MessagesProtocolEot protocol) where TPinger : IPinger, new()
        {
            return new TcpMessageClient<TPinger>(endPoint, protocol);
        }
    }

    /// <summary>
    /// A client over a TCP socket; a thread of its own reads the messages that arrive.
    /// </summary>
    class TcpMessageClient<TPinger> : IClient where TPinger : IPinger, new()
    {
        private readonly ILogger _logger = LogManager.Instance().LoggerLocator.GetLogger(typeof(TcpMessageClient<TPinger>));
        private readonly IPEndPoint _endPoint;
        private readonly MessagesProtocolEot _protocol;
        private Socket _socket;
        /// <summary>
        /// Each Connect creates a new pinger, and Disconnect stops it.
        /// </summary>
        private TPinger _pinger;

        public TcpMessageClient(IPEndPoint endPoint, MessagesProtocolEot protocol)
        {
            _endPoint = endPoint;
            _protocol = protocol;
        }

        public event EventHandler Disconnected;
        public event Action<IMessage> MessageReceived;

        public CommunicationStatus CommunicationStatus { get; private set; }
        public DateTime LastReceivedTime { get; private set; }
        public DateTime LastSentTime { get; private set; }

        public void Connect()
        {
            Socket socket = new Socket(_endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(_endPoint);
            // The socket and status are set only after Connect succeeds, so a failed connect
            // leaves the status Disconnected and Disconnect a no-op.
            _socket = socket;
            CommunicationStatus = CommunicationStatus.Connected;
            _pinger = new TPinger();
            // Status is set before the reader starts, so a reader that ends at once can still
            // close the link through Disconnect; being a background thread, it does not keep the
            // process alive.
            new Thread(() => receive(socket)) { IsBackground = true }.Start();
            _pinger.Start(this);
        }

        private void receive(Socket socket)
        {
            try
            {
                // ReadMessage pulls one byte at a time, so the buffer keeps each ReadByte from
                // becoming a socket read.
                Stream stream = new BufferedStream(new NetworkStream(socket));
                IMessage message;
                // Null means the server ended the stream; a reset, or the socket closed by
                // Disconnect, surfaces as the exception below.
                while ((message = _protocol.ReadMessage(stream)) != null)
                {
                    LastReceivedTime = DateTime.Now;
                    MessageReceived?.Invoke(message);
                }
            }
            catch (Exception e)
            {
                _logger.Debug("Receive ended: " + e.Message);
            }
            // Reached on every exit; if Disconnect already closed the link, the call returns at
            // its status check.
            Disconnect();
        }

        public void Send(IMessage message)
        {
            byte[] bytes = _protocol.GetBytes(message);
            // Connect must have run first, since it sets _socket; the lock keeps frames from
            // concurrent senders from interleaving, and Disconnect takes the same lock, so the
            // socket is not closed mid-send.
            lock (this)
            {
                _socket.Send(bytes);
            }
            LastSentTime = DateTime.Now;
        }

        /// <summary>
        /// Closes the link, once, and raises Disconnected; safe when already closed.
        /// </summary>
        public void Disconnect()
        {
            lock (this)
            {
                // A second call, such as the reader's after a local close, returns here; so does a
                // call before any Connect, because the default status is Disconnected.
                if (CommunicationStatus != CommunicationStatus.Connected)
                {
                    return;
                }
                CommunicationStatus = CommunicationStatus.Disconnected;
                _pinger.Stop();
                _socket.Close();
                // Handlers run while the lock is held, so Send from other threads waits until they
                // return.
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Runs one request and reply exchange at a time over a client: the next message to arrive is the reply.
    /// </summary>
    public class SequentialMessager<TPinger> : ISequentialMessager, IClient where TPinger : IPinger, new()
    {
        private readonly IClient _client;
        private readonly int _defaultTimeoutMs;
        /// <summary>
        /// Count of one: the holder owns _reply and is the only exchange in flight.
        /// </summary>
        private readonly SemaphoreSlim _exchange = new SemaphoreSlim(1, 1);
        private TaskCompletionSource<IMessage> _reply;
        private TPinger _pinger;

        public SequentialMessager(IClient client, int defaultTimeoutMs)
        {
            _client = client;
            _defaultTimeoutMs = defaultTimeoutMs;
            // A message that arrives with no exchange pending reaches only pass-through
            // subscribers and is not kept for a later SendReceive.
            _client.MessageReceived += message => _reply?.TrySetResult(message);
            _client.Disconnected += (sender, e) =>
            {
                _pinger?.Stop();
                // Fails the waiting SendReceive at once rather than leaving it to time out.
                _reply?.TrySetException(new IOException("The link was closed."));
                Disconnected?.Invoke(this, e);
            };
        }

        public event EventHandler Disconnected;

        public event Action<IMessage> MessageReceived
        {
            add { _client.MessageReceived += value; }
            remove { _client.MessageReceived -= value; }
        }

        public CommunicationStatus CommunicationStatus => _client.CommunicationStatus;
        public DateTime LastReceivedTime => _client.LastReceivedTime;
        public DateTime LastSentTime => _client.LastSentTime;

        /// <summary>
        /// Gets a value indicating whether an exchange is waiting for its reply.
        /// </summary>
        public bool IsBusy => _exchange.CurrentCount == 0;

        /// <summary>
        /// Connects the client, then starts a pinger on this messager.
        /// </summary>
        public void Connect()
        {
            // The pinger starts only once the client is connected, gets this messager, and is
            // stopped by the Disconnected handler.
            _client.Connect();
            _pinger = new TPinger();
            _pinger.Start(this);
        }

        public void Disconnect()
        {
            _client.Disconnect();
        }

        public void Send(IMessage message)
        {
            _client.Send(message);
        }

        public IMessage SendReceive(IMessage message)
        {
            return SendReceive(message, _defaultTimeoutMs);
        }

        /// <summary>
        /// Sends the message after the exchange before it and waits for the reply; none within the timeout throws TimeoutException.
        /// </summary>
        public IMessage SendReceive(IMessage message, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Time spent waiting for the previous exchange counts against the same timeout.
            if (!_exchange.Wait(timeoutMs))
            {
                throw new TimeoutException("No reply within " + timeoutMs + " ms.");
            }
            try
            {
                TaskCompletionSource<IMessage> reply = new TaskCompletionSource<IMessage>();
                // Set before sending, so a reply that arrives before WaitAny still completes this
                // exchange.
                _reply = reply;
                _client.Send(message);
                // The remaining budget is used: with timeoutMs 5000 and 1200 ms spent at the
                // semaphore, it waits 3800 ms; an overrun clamps to 0, a single check. WaitAny
                // returns -1 on timeout.
                if (Task.WaitAny(new Task[] { reply.Task }, Math.Max(0, timeoutMs - (int)watch.ElapsedMilliseconds)) < 0)
                {
                    throw new TimeoutException("No reply within " + timeoutMs + " ms.");
                }
                // A disconnect's IOException is rethrown as itself, not wrapped in an
                // AggregateException.
                return reply.Task.GetAwaiter().GetResult();
            }
            finally
            {
                // A reply arriving after this line and before the next exchange sets _reply finds
                // it null and is dropped.
                _reply = null;
                _exchange.Release();
            }
        }

        /// <summary>
        /// Runs the exchange without blocking; the callback gets the reply, or an ErrorMessage.
        /// </summary>
        public void Send(IMessage message, Action<IMessage> callback, int timeoutMs)
        {
            // Runs on a thread-pool thread, so the caller returns at once, and the callback runs
            // on that thread.
            Task.Run(() =>
            {
                IMessage reply;
                try
                {
                    reply = SendReceive(message, timeoutMs);
                }
                catch (Exception e)
                {
                    // A timeout, a disconnect or a send failure becomes an ErrorMessage carrying
                    // the exception text, so the callback is reached either way.
                    reply = new ErrorMessage(e.Message);
                }
                callback(reply);
            });
        }
    }
}
