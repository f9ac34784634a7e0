using System;

using gov.va.med.VBECS.Communication.Channels;
using gov.va.med.VBECS.Communication.Common;

namespace gov.va.med.VBECS.Communication.Clients
{
    /// <summary>
    /// Something that exchanges messages over a link.
    /// </summary>
    public interface IMessager
    {
        CommunicationStatus CommunicationStatus { get; }
        DateTime LastReceivedTime { get; }
        DateTime LastSentTime { get; }
    }

    /// <summary>
    /// A client that connects, sends messages and reports those that arrive.
    /// </summary>
    public interface IClient : IMessager
    {
        event EventHandler Disconnected;
        event Action<IMessage> MessageReceived;
        void Connect();
        void Disconnect();
        void Send(IMessage message);
    }

    /// <summary>
    /// A messager that runs one request and reply exchange at a time.
    /// </summary>
    public interface ISequentialMessager : IMessager
    {
        bool IsBusy { get; }
        IMessage SendReceive(IMessage message);
        IMessage SendReceive(IMessage message, int timeoutMs);
        void Send(IMessage message, Action<IMessage> callback, int timeoutMs);
    }

    /// <summary>
    /// Keeps a link alive while it is connected.
    /// </summary>
    public interface IPinger
    {
        void Start(IMessager messager);
        void Stop();
    }

    /// <summary>
    /// A pinger that does nothing, for links that need no heartbeat of their own.
    /// </summary>
    public class MockPinger : IPinger
    {
        public void Start(IMessager messager) {}

        public void Stop() {}
    }
}
