using System;
using System.Collections.Generic;
using System.Text;

namespace CommonClassLib
{
    /// <summary>
    /// Framing of one connection: each message is its UTF-8 text followed by the terminator byte.
    /// Bytes are kept until a terminator arrives, so several messages in one read and one message
    /// split over reads both come out whole.
    /// </summary>
    internal class MessageBuffer
    {
        private readonly byte terminator;
        private readonly List<byte> pending = new List<byte>();

        public MessageBuffer(byte terminator)
        {
            this.terminator = terminator;
        }

        public static byte[] Frame(string message, byte terminator)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            byte[] framed = new byte[text.Length + 1];
            text.CopyTo(framed, 0);
            framed[text.Length] = terminator;
            return framed;
        }

        public List<string> Append(byte[] data)
        {
            List<string> messages = new List<string>();
            foreach (byte b in data)
            {
                if (b != terminator)
                {
                    pending.Add(b);
                    continue;
                }
                messages.Add(Encoding.UTF8.GetString(pending.ToArray()));
                pending.Clear();
            }
            return messages;
        }

        public void Clear()
        {
            pending.Clear();
        }
    }
}
