using System.IO;
using System.Text;

using gov.va.med.VBECS.Communication.Common;

namespace gov.va.med.VBECS.Communication.Protocols
{
    /// <summary>
    /// Turns the text of a message that arrived into a message.
    /// </summary>
    public interface IMessageFactory
    {
        IMessage CreateMessage(string text);
    }

    /// <summary>
    /// Frames each message as its text followed by one EOT byte (0x04).
    /// </summary>
    public class MessagesProtocolEot
    {
        private const int Eot = 4;
        private readonly Encoding _encoding;
        private readonly IMessageFactory _factory;

        /// <summary>
        /// Initializes a new instance of the MessagesProtocolEot class; a null encoding means UTF-8.
        /// </summary>
        public MessagesProtocolEot(Encoding encoding, IMessageFactory factory)
        {
            _encoding = encoding ?? Encoding.UTF8;
            _factory = factory;
        }

        /// <summary>
        /// Gets the bytes of a message on the wire.
        /// </summary>
        public byte[] GetBytes(IMessage message)
        {
            return _encoding.GetBytes(message.ToString() + (char)Eot);
        }

        /// <summary>
        /// Reads the next message from the stream, or null at its end.
        /// </summary>
        public IMessage ReadMessage(Stream stream)
        {
            MemoryStream bytes = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != Eot)
            {
                if (b < 0)
                {
                    return null;
                }
                bytes.WriteByte((byte)b);
            }
            return _factory.CreateMessage(_encoding.GetString(bytes.ToArray()));
        }
    }
}
