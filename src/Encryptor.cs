/*
 * Turns a message into a wire frame. protobuf-net serializes it into a DES CryptoStream, and the
 * encrypted bytes are prefixed with a 2-byte length and a 1-byte type, which is the layout
 * CommunicationProtocol.ReceiveCallback parses.
 */
namespace PokerGameServer
{
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    using ProtoBuf;
    using System;

    public class Encryptor
    {
        private const int HeaderSize = 3;

        /// <summary>
        /// One shared instance; Encrypt locks on it so concurrent senders use the provider one at a
        /// time.
        /// </summary>
        public static readonly Encryptor Instance = new Encryptor();


        private readonly DESCryptoServiceProvider _cryptic = new DESCryptoServiceProvider { Key = Encoding.ASCII.GetBytes("CHANGEME"), IV = Encoding.ASCII.GetBytes("CHANGEME") };

        public byte[] Encrypt<T>(T data, CustomMessageType messageType)
        {
            lock (this)
            {
                MemoryStream ms = new MemoryStream();
                // A new transform for each frame: Mono's DES transform keeps its CBC chain after FlushFinalBlock.
                ICryptoTransform transform = this._cryptic.CreateEncryptor();

                CryptoStream csEncrypt = new CryptoStream(ms, transform, CryptoStreamMode.Write);
                Serializer.Serialize(csEncrypt, data);
                csEncrypt.FlushFinalBlock();
                // Write the message : 2 bytes size, 1 byte type, followed by data
                ushort size = (ushort)ms.Length;

                byte[] b = new byte[size + HeaderSize];

                BitConverter.GetBytes(size).CopyTo(b, 0);
                b[2] = (byte)messageType;

                ms.Seek(0, SeekOrigin.Begin);
                ms.Read(b, HeaderSize, size);
                return b;
            }
        }
    }
}
