/*
 * Packs a message number and text into a fixed 1024-byte body: four bytes of the number in the
 * machine's byte order, then the text as ASCII in the remaining 1020 bytes, zero-padded. Example:
 * number 5 and "ok" give 05 00 00 00 on a little-endian device, then 'o' and 'k', then zeros.
 */
using System;
using System.Text;
using System.MessagingCE;

namespace MessageQueueCustomMessage
{
    public class CustomMessage : System.MessagingCE.Message
    {
        public UInt32 MessageNumber;
        public string Message;

        public CustomMessage()
        {
            this.MessageNumber = 0;
            this.Message = "";
        }

        public override byte[] MessageBytes
        {
            get
            {
                byte[] MN = BitConverter.GetBytes(MessageNumber);
                byte[] M = System.Text.Encoding.ASCII.GetBytes(Message);
                byte[] serialized = new byte[1024];
                System.Buffer.BlockCopy(MN, 0, serialized, 0, 4);
                // Text longer than 1020 bytes makes BlockCopy throw, and non-ASCII characters are
                // encoded as '?'.
                System.Buffer.BlockCopy(M, 0, serialized, 4, M.Length);
                return serialized;
            }

            set
            {
                MessageNumber = BitConverter.ToUInt32(value, 0);
                // All 1020 bytes are decoded, so the padding returns as NUL characters after the
                // text.
                Message = System.Text.Encoding.ASCII.GetString(value, 4, 1020);
                base.MessageBytes = value;
            }
        }

        public void DeSerialize()
        {
            MessageNumber = BitConverter.ToUInt32(base.MessageBytes, 0);
            Message = System.Text.Encoding.ASCII.GetString(base.MessageBytes, 4, 1020);
        }

        public void Serialize()
        {
            byte[] MN = BitConverter.GetBytes(MessageNumber);
            byte[] M = System.Text.Encoding.ASCII.GetBytes(Message);
            byte[] serialized = new byte[1024];
            System.Buffer.BlockCopy(MN, 0, serialized, 0, 4);
            System.Buffer.BlockCopy(M, 0, serialized, 4, M.Length);

            base.MessageBytes = serialized;
        }
    }
}
