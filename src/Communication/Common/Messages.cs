namespace gov.va.med.VBECS.Communication.Common
{
    /// <summary>
    /// A message that a client sends or receives; its ToString is its text.
    /// </summary>
    public interface IMessage
    {
    }

    /// <summary>
    /// A reply to a ping.
    /// </summary>
    public interface IPingMessage : IMessage
    {
    }

    /// <summary>
    /// What a send gets in place of a reply when none came or the send failed.
    /// </summary>
    public class ErrorMessage : IMessage
    {
        private readonly string _reason;

        public ErrorMessage(string reason) { _reason = reason; }

        public override string ToString() { return _reason; }
    }
}
