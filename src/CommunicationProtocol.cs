/*
 * Frames, encrypts and exchanges typed messages over one TCP socket. Each frame is a 3-byte header
 * followed by the payload: a 2-byte payload length written with BitConverter, then a 1-byte
 * CustomMessageType. Encryptor builds outgoing frames, and ReceiveCallback rebuilds incoming ones
 * from partial reads before raising OnDataReceive. SetSocket or ConnectSocket starts the receive
 * loop, which re-arms itself after each callback, while sends are queued on a task chain so frames
 * go out in call order. Disconnect sets ForceDisconnect, which stops both loops, then closes the
 * socket and raises OnDisconnect.
 */
namespace PokerGameServer
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;

    using ProtoBuf;

    /// <summary>
    /// Each instance wraps one socket and keeps its own frame state; only the instance counter and
    /// the binary formatter are shared between instances.
    /// </summary>
    public class CommunicationProtocol : IDisposable
    {

        #region Members
        /// <summary>
        /// On receive, size is the whole frame length with its 3-byte header; on send it is the
        /// byte count of the frame passed to SendBytes.
        /// </summary>
        public delegate void OnDataTransferHandler(CustomMessageType type, object data, CommunicationProtocol protocol, int size);

        /// <summary>
        /// ex is null when Disconnect is called without one, as on a zero-byte read from a peer
        /// that closed the connection.
        /// </summary>
        public delegate void OnDisconnectHandler(Exception ex, CommunicationProtocol protocol);

        /// <summary>
        /// Two length bytes plus one type byte; this must match the header layout Encryptor writes.
        /// </summary>
        private const int HeaderSize = 3;

        /// <summary>
        /// Counter behind InstanceNumber; each new instance takes the current value and then
        /// increments it.
        /// </summary>
        private static int _instanceCount;

        private const bool DisplaySend = false;

        /// <summary>
        /// Reused by every read; its 256 bytes cap how much one read asks for, so a larger payload
        /// arrives over several callbacks.
        /// </summary>
        private readonly byte[] _bufferReceive = new byte[256];

        // Binary frames come from the network, so they may only hold this program's own types.
        private static readonly BinaryFormatter Formatter = new BinaryFormatter { Binder = new MessageTypesBinder() };

        /// <summary>
        /// Payload length of the frame being assembled; 0 means its header has not been parsed yet.
        /// </summary>
        private ushort _messageSize;

        /// <summary>
        /// Holds the current frame, header included; it is replaced with a fresh stream after each
        /// complete frame.
        /// </summary>
        private MemoryStream _streamIncoming = new MemoryStream();

        private Socket _socket;

        /// <summary>
        /// Each SendBytes call appends a continuation to this task, so socket writes run one at a
        /// time in call order.
        /// </summary>
        private Task _taskSending = Task.Factory.StartNew(() =>
        {
            // No operation initialization, to be sure this task is always non null.
            return;
        });
        #endregion

        #region Properties
        public CommunicationProtocol()
        {
            // Numbers instances in creation order, starting at 0.
            this.InstanceNumber = _instanceCount++;
        }

        public int InstanceNumber { get; set; }

        /// <summary>
        /// When set, a file path to which the raw received and sent bytes are appended after short
        /// text markers.
        /// </summary>
        public string DumpLog { get; set; }

        public string Version { get; set; }

        public bool IsConnected
        {
            get
            {
                return this._socket != null && this._socket.Connected;
            }
        }

        public IPAddress IP
        {
            get
            {
                // Returns IPAddress.None when no socket is attached, for example after Disconnect
                // has cleared it.
                if (this._socket == null)
                {
                    return IPAddress.None;
                }
                IPEndPoint endpoint = this._socket.RemoteEndPoint as IPEndPoint;
                return endpoint.Address;
            }
        }

        public object Tag { get; set; }

        #endregion

        #region Events

        public event OnDataTransferHandler OnDataReceive;

        public event OnDataTransferHandler OnDataSent;

        public event OnDisconnectHandler OnDisconnect;

        #endregion

        #region Methods


        /// <summary>
        /// Once true, receive callbacks stop re-arming and sends are dropped; Disconnect sets it.
        /// </summary>
        public bool ForceDisconnect { get; set; }

        /// <summary>
        /// Adopts an existing socket and starts the receive loop by asking for just the 3 header
        /// bytes.
        /// </summary>
        public void SetSocket(Socket socket)
        {
            this._socket = socket;
            this._socket.BeginReceive(this._bufferReceive, 0, HeaderSize, SocketFlags.None, this.ReceiveCallback, null);
        }


        /// <summary>
        /// Opens an IPv4 TCP connection synchronously, then starts the same header-first receive
        /// loop as SetSocket.
        /// </summary>
        protected void ConnectSocket(string host, int port)
        {
            this._socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this._socket.Connect(host, port);
            this._socket.BeginReceive(this._bufferReceive, 0, HeaderSize, SocketFlags.None, this.ReceiveCallback, null);
        }

        /// <summary>
        /// Handles one completed read. It appends the bytes to the frame stream, parses the length
        /// once 3 bytes are present, decodes the payload once the whole frame is present, and then
        /// asks for only the bytes still missing. Each read asks for no more than the current frame
        /// needs, so the stream never holds bytes of the next frame. Example with a 600-byte
        /// payload: reads of 3, 256, 256 and 88 bytes.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Returning here without re-arming ends the receive loop; this is how Disconnect
                // stops it.
                if (this._socket == null || !this._socket.Connected || this.ForceDisconnect)
                {
                    return;
                }

                int read = this._socket.EndReceive(ar);
                // A zero-byte read means the peer closed the connection.
                if (read == 0)
                {
                    this.Disconnect();
                    return;
                }

                // Appends a marker with the read count, then the raw bytes just received, to the
                // dump file.
                if (this.DumpLog != null)
                {
                    lock (this.DumpLog)
                    {
                        using (FileStream dumpLog = File.OpenWrite(this.DumpLog))
                        {
                            dumpLog.Seek(0, SeekOrigin.End);

                            var b = Encoding.UTF8.GetBytes(Environment.NewLine + "Received " + read + ": ");
                            dumpLog.Write(b, 0, b.Length);
                            dumpLog.Write(this._bufferReceive, 0, read);
                            dumpLog.Close();
                        }
                    }
                }

                // Write data
                this._streamIncoming.Write(this._bufferReceive, 0, read);
                // Header has been read
                if (this._messageSize == 0 && this._streamIncoming.Length >= HeaderSize)
                {
                    // Only the first two bytes give the length; the position then goes back to the
                    // end so later writes append.
                    this._streamIncoming.Seek(0, SeekOrigin.Begin);

                    this._streamIncoming.Read(this._bufferReceive, 0, HeaderSize);
                    this._messageSize = BitConverter.ToUInt16(this._bufferReceive, 0);
                    this._streamIncoming.Seek(0, SeekOrigin.End);
                }

                // A frame is complete once the stream holds length + 3 bytes; until then the loop
                // keeps reading.
                if (this._messageSize > 0 && this._streamIncoming.Length >= this._messageSize + HeaderSize)
                {
                    // Position 2 is the type byte, and reading it leaves the stream at the start
                    // of the payload.
                    this._streamIncoming.Seek(2, SeekOrigin.Begin);

                    var messageType = (CustomMessageType)this._streamIncoming.ReadByte();

                    object data = null;
                    // Start at 3 as seek is from the beggining
                    if (messageType == CustomMessageType.Binary)
                    {
                        // The binder limits which types this may create; a rejected type throws
                        // and ends in the general catch, which disconnects.
                        data = Formatter.Deserialize(this._streamIncoming);
                    }
                    else if (messageType != CustomMessageType.Binary)
                    {
                        // Every other type is DES-decrypted and then read with protobuf-net as the
                        // type Encryptor serialized for that message type.
                        var cryptic = new DESCryptoServiceProvider
                        {
                            Key = Encoding.ASCII.GetBytes("CHANGEME"),
                            IV = Encoding.ASCII.GetBytes("CHANGEME")
                        };

                        CryptoStream csDecrypt = new CryptoStream(this._streamIncoming, cryptic.CreateDecryptor(), CryptoStreamMode.Read);

                        switch (messageType)
                        {
                            // ServerMsg frames are read as a list; Send(ServerMsg) wraps a single
                            // message in a list to match.
                            case CustomMessageType.ServerMsg:
                                {
                                    data = Serializer.Deserialize<System.Collections.Generic.List<ServerMsg>>(csDecrypt);
                                    break;
                                }

                            case CustomMessageType.ClientMsg:
                                {
                                    data = Serializer.Deserialize<ClientMsg>(csDecrypt);
                                    break;
                                }

                            case CustomMessageType.MemberProfile:
                                {
                                    data = Serializer.Deserialize<MemberProfile>(csDecrypt);
                                    break;
                                }

                            case CustomMessageType.TableSummary:
                                {
                                    data = Serializer.Deserialize<TableSummary>(csDecrypt);
                                    break;
                                }

                            case CustomMessageType.TableSummaries:
                                {
                                    data = Serializer.Deserialize<System.Collections.Generic.List<TableSummary>>(csDecrypt);
                                    break;
                                }

                            case CustomMessageType.TournamentsSummaries:
                                {
                                    data = Serializer.Deserialize<System.Collections.Generic.List<TournamentSummary>>(csDecrypt);
                                    break;
                                }

                            case CustomMessageType.TournamentSummary:
                                {
                                    data = Serializer.Deserialize<TournamentSummary>(csDecrypt);
                                    break;
                                }

                            case CustomMessageType.Gifts:
                                {
                                    data = Serializer.Deserialize<System.Collections.Generic.List<Gift>>(csDecrypt);
                                    break;
                                }
                            case CustomMessageType.Settings:
                                {
                                    data = Serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(csDecrypt);
                                    break;
                                }
                            // For an unknown type, data stays null and the type is logged, but
                            // OnDataReceive is still raised below.
                            default:
                                ExceptionLog.Log(string.Format("Unknown custom message type. Type : {0} ", messageType), new Exception());
                                break;
                        }
                    }

                    if (this.OnDataReceive != null)
                    {
                        // Passes the full frame length, e.g. 603 for a 600-byte payload.
                        this.OnDataReceive(messageType, data, this, this._messageSize + HeaderSize);
                    }

                    // Resetting both fields makes the next header be parsed from a fresh stream.
                    this._messageSize = 0;
                    this._streamIncoming = new MemoryStream();
                }

                int toRead;
                if (this._messageSize > 0)
                {
                    // Asks for the payload bytes still missing, capped at the buffer size: with
                    // 600 expected and 259 held, 600 - 256 = 344 remain, so 256 is asked for.
                    toRead = Math.Min(this._bufferReceive.Length, this._messageSize - ((int)this._streamIncoming.Length - HeaderSize));
                }
                else
                {
                    // While the header is incomplete, asks for only the missing header bytes so no
                    // payload byte is read before the length is known.
                    toRead = HeaderSize - (int)this._streamIncoming.Length;
                }

                // The socket is null after Disconnect, which can run from an OnDataReceive handler
                // above.
                if (this._socket != null)
                {
                    this._socket.BeginReceive(this._bufferReceive, 0, toRead, SocketFlags.None, this.ReceiveCallback, null);
                }
            }
            catch (SocketException ex)
            {
                // A network failure disconnects, and the exception is passed to OnDisconnect
                // listeners.
                this.Disconnect(ex);
                this._socket = null;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a payload that fails to decrypt or deserialize, is
                // logged before disconnecting.
                ExceptionLog.Log("CommunicationProtocol.ReceiveCallback", ex);
                this.Disconnect(ex);
            }
        }

        /// <summary>
        /// Wraps the message in a one-item list because ServerMsg frames are decoded as
        /// List&lt;ServerMsg&gt;.
        /// </summary>
        public void Send(ServerMsg msg)
        {
            this.Send(new System.Collections.Generic.List<ServerMsg> { msg }, CustomMessageType.ServerMsg);
        }

        public void Send(ClientMsg msg)
        {
            this.Send(msg, CustomMessageType.ClientMsg);
        }

        public void Send<T>(T data, CustomMessageType msgType)
        {
            // Drops the message without error when not connected, after a forced disconnect, or
            // for null data.
            if (!this.IsConnected || this.ForceDisconnect || data == null)
            {
                return;
            }

            // Encryptor returns the complete frame, header included.
            this.SendBytes(msgType, Encryptor.Instance.Encrypt(data, msgType));
        }

        /// <summary>
        /// data must already be a full frame, because OnDataSent reads its type from byte 2.
        /// </summary>
        public void SendBytes(CustomMessageType messageType, byte[] data)
        {
            if (this._socket == null || !this._socket.Connected || this.ForceDisconnect)
            {
                return;
            }

            try
            {
                if (this.DumpLog != null)
                {
                    lock (this.DumpLog)
                    {
                        using (FileStream dumpLog = File.OpenWrite(this.DumpLog))
                        {
                            dumpLog.Seek(0, SeekOrigin.End);

                            var b = Encoding.UTF8.GetBytes(Environment.NewLine + "Send " + messageType + " " + data.Length + ": ");
                            dumpLog.Write(b, 0, b.Length);
                            dumpLog.Write(data, 0, data.Length);
                            dumpLog.Close();
                        }
                    }
                }

                // Chaining each send onto the previous task keeps frames from interleaving on the
                // socket and keeps call order; this method returns before the bytes are written.
                this._taskSending = this._taskSending.ContinueWith(t =>
                    {
                        try
                        {
                            // Checked again inside the task because Disconnect can clear the
                            // socket before a queued send runs.
                            if (this._socket != null)
                            {
                                this._socket.Send(data, data.Length, SocketFlags.None);
                            }

                            if (this.OnDataSent != null)
                            {
                                // The data argument here carries the header's type byte, not the
                                // payload.
                                this.OnDataSent(messageType, (CustomMessageType)data[2], this, data.Length);
                            }
                        }
                        catch (SocketException ex)
                        {
                            // Nothing waits on the send chain, so exceptions are handled here
                            // instead of reaching the caller; a failed write tears the connection
                            // down.
                            this.Disconnect(ex);
                        }
                        catch (Exception ex)
                        {
                            ExceptionLog.Log("CommunicationProtocol.SendBytes " + this.Tag, ex);
                        }
                    });
            }
            catch (Exception ex)
            {
                ExceptionLog.Log("Error in _SendStream " + this.Tag, ex);
            }
        }

        /// <summary>
        /// On a second call the socket is already null, so only the listeners run again.
        /// </summary>
        public void Disconnect(Exception ex = null)
        {
            // Set first so that pending receive callbacks and queued sends stop using the socket.
            this.ForceDisconnect = true;

            try
            {
                // Locking on the instance means that when two Disconnect calls overlap, only the
                // first finds a socket to close.
                lock (this)
                {
                    if (this._socket != null)
                    {
                        try
                        {
                            // Shutdown or Disconnect can throw on a socket the peer already
                            // dropped; the error is logged and Close still runs.
                            this._socket.Shutdown(SocketShutdown.Both);
                            this._socket.Disconnect(false);
                        }
                        catch (SocketException teardown)
                        {
                            ExceptionLog.Log("CommunicationProtocol.Disconnect " + this.Tag, teardown);
                        }

                        this._socket.Close();
                    }

                    this._socket = null;
                }

                // Listeners run outside the lock, and anything they throw is swallowed by the
                // empty catch below.
                OnDisconnectHandler disconnectListeners = this.OnDisconnect;
                if (disconnectListeners != null)
                {
                    disconnectListeners(ex, this);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only disposes the socket; unlike Disconnect, it sets no flag and raises no event.
        /// </summary>
        public void Dispose()
        {
            if (this._socket != null)
            {
                this._socket.Dispose();
            }
        }

        /// <summary>
        /// Lets a binary frame hold the types of this program, primitives, strings, enums, arrays
        /// and generic collections of them; any other type stops the frame.
        /// </summary>
        private sealed class MessageTypesBinder : SerializationBinder
        {
            /// <summary>
            /// BinaryFormatter calls this for each type named in the stream; throwing here aborts
            /// the whole Deserialize call.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsMessageType(type))
                {
                    throw new SerializationException("Type not allowed in a binary message: " + typeName);
                }

                return type;
            }

            /// <summary>
            /// Arrays are judged by their element type, and generics pass only if they come from
            /// System.Collections.Generic and every type argument passes. So List&lt;string&gt; and
            /// Dictionary&lt;string, Gift&gt; pass, while Nullable&lt;int&gt;, whose namespace is
            /// System, does not.
            /// </summary>
            private static bool IsMessageType(Type type)
            {
                if (type.IsArray)
                {
                    return IsMessageType(type.GetElementType());
                }

                if (type.IsGenericType)
                {
                    return type.Namespace == "System.Collections.Generic" && Array.TrueForAll(type.GetGenericArguments(), IsMessageType);
                }

                return type.Assembly == typeof(CommunicationProtocol).Assembly || type.IsPrimitive || type.IsEnum
                    || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid);
            }
        }

        #endregion

    }
}
