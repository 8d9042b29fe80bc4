/*
 * Keeps a TCP link with one peer that exchanges newline-terminated UTF-16 little-endian text.
 * Either Listen accepts a single connection and drops the listening socket, or Connect dials
 * RemoteIP and RemotePort. Both paths set Worker, start the receive loop and raise Connected.
 * OnReceive keeps Buffer, NumByteLeft and Message across callbacks to rebuild whole lines for
 * StringReceived, and Send appends the terminator. Failures on the calling thread throw the
 * CouldNot exceptions, while failures inside callbacks are reported only through
 * AsyncExceptionHappened.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Calsanix.Network
{
    /// <summary>
    /// Tells AsyncExceptionHappened handlers which stage failed: accept and connect both map to
    /// CouldNotConnect.
    /// </summary>
    public enum AsyncExceptionType
    {
        CouldNotConnect,
        CouldNotReceive,
        CouldNotSend
    }

    /// <summary>
    /// Carries one delivery from OnReceive: all complete lines buffered so far joined with CR LF,
    /// or at end of stream whatever text remained.
    /// </summary>
    public sealed class StringReceivedEventArgs : EventArgs
    {
        private string PropReceivedString;
        
        public StringReceivedEventArgs(string data)
        {
            PropReceivedString = data;
        }

        public string ReceivedString
        {
            get
            {
                return PropReceivedString;
            }
        }
    }

    public sealed class ConnectedEventArgs : EventArgs
    {
        public ConnectedEventArgs()
        {
        }
    }

    public sealed class AsyncExceptionHappenedEventArgs : EventArgs
    {
        private string PropMessage;
        private AsyncExceptionType PropErrorType;

        public AsyncExceptionHappenedEventArgs(string Message, AsyncExceptionType ErrorType)
        {
            PropMessage = Message;
            PropErrorType = ErrorType;
        }

        public string Message
        {
            get
            {
                return PropMessage;
            }
        }

        public AsyncExceptionType ErrorType
        {
            get
            {
                return PropErrorType;
            }
        }
    }

    public delegate void StringReceivedEventHandler(object sender, StringReceivedEventArgs e);

    public delegate void ConnectedEventHandler(object sender, ConnectedEventArgs e);

    public delegate void AsyncExceptionHappenedEventHandler(object sender, AsyncExceptionHappenedEventArgs e);

    public class CouldNotConnectException : Exception
    {
        public CouldNotConnectException(string Message) : base(Message)
        {
        }

    }

    public class CouldNotCloseException : Exception
    {

        public CouldNotCloseException(string Message) : base(Message)
        {
        }

    }

    public class CouldNotReceiveException : Exception
    {

        public CouldNotReceiveException(string Message) : base(Message)
        {
        }

    }

    public class CouldNotSendException : Exception
    {

        public CouldNotSendException(string Message) : base(Message)
        {
        }

    }

    public class CouldNotFinishSendException : Exception
    {

        public CouldNotFinishSendException(string Message) : base(Message)
        {
        }

    }

    public class Network
    {
        private IPAddress PropLocalIP;
        private IPAddress PropRemoteIP;
        private int PropRemotePort = 10000;
        /// <summary>
        /// Port that Listen binds; left at 0 unless LocalPort is set, which lets the operating
        /// system choose one.
        /// </summary>
        private int PropLocalPort;
        private Socket Listener;
        private Socket Worker;
        /// <summary>
        /// After each callback its first NumByteLeft bytes hold undecoded bytes carried over, so
        /// the next BeginReceive fills from that offset.
        /// </summary>
        private byte[] Buffer = new byte[1024];
        private int NumByteLeft = 0;
        /// <summary>
        /// Decoded text after the last newline seen, waiting for the rest of its line; null until
        /// data first arrives.
        /// </summary>
        private string Message;

        /// <summary>
        /// Every event raise below constructs another Network as sender, repeating this host-name
        /// lookup each time.
        /// </summary>
        public Network()
        {
            PropLocalIP = Dns.Resolve(Dns.GetHostName()).AddressList[0];
        }

        public event StringReceivedEventHandler StringReceived;

        public event ConnectedEventHandler Connected;

        public event AsyncExceptionHappenedEventHandler AsyncExceptionHappened;

        #region Listen
        /// <summary>
        /// Binds LocalIP and LocalPort with a backlog of one and returns at once; the accept
        /// finishes in OnAccept.
        /// </summary>
        public void Listen()
        {
            try
            {
                IPEndPoint listenerEndPoint = new IPEndPoint(PropLocalIP, PropLocalPort);
                Listener = new Socket(listenerEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                Listener.Bind(listenerEndPoint);
                Listener.Listen(1);
                Listener.BeginAccept(new AsyncCallback(OnAccept), null);
            }
            catch (Exception listenerException)
            {
                //クローズ処理
                if (Listener != null)
                {
                    Listener.Close();
                    Listener = null;
                }

                throw new CouldNotConnectException(listenerException.Message);
            }
        }

        /// <summary>
        /// Takes the accepted socket as Worker, records the peer address in RemoteIP, starts
        /// receiving into Buffer and only then raises Connected.
        /// </summary>
        private void OnAccept(IAsyncResult ar)
        {
            try
            {
                ConnectedEventArgs ConnectedE = new ConnectedEventArgs();

                Worker = Listener.EndAccept(ar);
                //ひとりとしか通信しないのでもういらない
                Listener.Close();
                Listener = null;

                PropRemoteIP = ((IPEndPoint)Worker.RemoteEndPoint).Address;

                Worker.BeginReceive(Buffer, 0, Buffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), null);

                Connected?.Invoke(new Network(), ConnectedE);
            }
            catch (Exception OnAcceptException)
            {
                AsyncExceptionHappenedEventArgs AsyncExceptionHappenedE = new AsyncExceptionHappenedEventArgs(OnAcceptException.Message, AsyncExceptionType.CouldNotConnect);

                AsyncExceptionHappened?.Invoke(new Network(), AsyncExceptionHappenedE);
            }
        }
        #endregion

        #region Connect
        /// <summary>
        /// RemoteIP must be set first, since a null address makes the IPEndPoint constructor throw,
        /// surfacing as CouldNotConnectException. Returns before the link exists, so callers wait
        /// for Connected or AsyncExceptionHappened.
        /// </summary>
        public void Connect()
        {
            try
            {
                IPEndPoint EndPoint = new IPEndPoint(PropRemoteIP, PropRemotePort);
                Worker = new Socket(EndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                Worker.BeginConnect(EndPoint, new AsyncCallback(OnConnect), null);
            }
            catch (Exception ConnectException)
            {
                if (Worker != null)
                {
                    Worker.Close();
                    Worker = null;
                }
                throw new CouldNotConnectException(ConnectException.Message);
            }
        }
        #endregion

        #region Async
        /// <summary>
        /// Mirrors OnAccept once the dial completes: records the peer address, starts the receive
        /// loop, then raises Connected.
        /// </summary>
        private void OnConnect(IAsyncResult ar)
        {
            try
            {
                ConnectedEventArgs ConnectedE = new ConnectedEventArgs();

                Worker.EndConnect(ar);

                PropRemoteIP = ((IPEndPoint)Worker.RemoteEndPoint).Address;

                Worker.BeginReceive(Buffer, 0, Buffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), null);

                Connected?.Invoke(new Network(), ConnectedE);
            }
            catch (Exception OnConnectException)
            {
                AsyncExceptionHappenedEventArgs AsyncExceptionHappenedE = new AsyncExceptionHappenedEventArgs(OnConnectException.Message, AsyncExceptionType.CouldNotConnect);

                AsyncExceptionHappened?.Invoke(new Network(), AsyncExceptionHappenedE);
            }
        }

        /// <summary>
        /// Raises StringReceived only when a newline has arrived or the peer closed; otherwise it
        /// just re-arms the receive.
        /// </summary>
        private void OnReceive(IAsyncResult ar)
        {
            try
            {
                int ReceivedDataBytes = Worker.EndReceive(ar);
                string ReceivedData = "";
                bool CanSendToUI = false;

                if (ReceivedDataBytes > 0)
                {
                    // New bytes plus carried ones, rounded down to even because each UTF-16 code
                    // unit is two bytes; e.g. 5 new and 0 carried gives 4. The test below checks
                    // the high byte of the last little-endian unit for 0xD8–0xDB.
                    int ValidDataBytes = ((ReceivedDataBytes + NumByteLeft) & 0x7FFFFFFE);
                    //サロゲートペアの前半は次の受信まで残す
                    if (ValidDataBytes > 0 && (Buffer[ValidDataBytes - 1] & 0xFC) == 0xD8)
                        ValidDataBytes -= 2;
                    Message += Encoding.Unicode.GetString(Buffer, 0, ValidDataBytes);

                    // All text up to the last newline goes out at once, with inner newlines turned
                    // into CR LF and the final one dropped; e.g. "ab\ncd\nef" yields "ab\r\ncd"
                    // and keeps "ef".
                    int LastLineIndex = Message.LastIndexOf('\n');

                    if (LastLineIndex >= 0)
                    {
                        ReceivedData = Message.Substring(0, LastLineIndex);
                        ReceivedData = ReceivedData.Replace("\n", "\r\n");
                        Message = Message.Remove(0, LastLineIndex + 1);
                        CanSendToUI = true;
                    }

                    // At most three bytes remain here, one odd byte plus a held-back high
                    // surrogate; they move to the front of Buffer so the next read appends after
                    // them.
                    NumByteLeft = ReceivedDataBytes + NumByteLeft - ValidDataBytes;

                    if (NumByteLeft > 0)
                        Array.Copy(Buffer, ValidDataBytes, Buffer, 0, NumByteLeft);

                    Worker.BeginReceive(Buffer, NumByteLeft, Buffer.Length - NumByteLeft, SocketFlags.None, new AsyncCallback(OnReceive), null);
                }
                else
                {
                    // A zero-byte read means the peer closed: leftover unterminated text, or an
                    // empty string if none, is delivered and the loop ends with Worker closed.
                    if (Message != null && Message.Length > 0)
                        ReceivedData = Message;
                    CanSendToUI = true;
                    Worker.Close();
                }

                if (!CanSendToUI)
                    return;

                StringReceivedEventArgs StringReceivedE = new StringReceivedEventArgs(ReceivedData);

                StringReceived?.Invoke(new Network(), StringReceivedE);
            }
            catch (Exception OnReceiveException)
            {
                // No new BeginReceive is issued here, so a failure ends the receive loop.
                AsyncExceptionHappenedEventArgs AsyncExceptionHappenedE = new AsyncExceptionHappenedEventArgs(OnReceiveException.Message, AsyncExceptionType.CouldNotReceive);

                AsyncExceptionHappened?.Invoke(new Network(), AsyncExceptionHappenedE);
            }
        }
        #endregion

        #region Send
        /// <summary>
        /// Adds the newline that the peer's OnReceive splits on and returns before the bytes go
        /// out; before Worker is set this throws CouldNotSendException.
        /// </summary>
        public void Send(string data)
        {
            try
            {
                byte[] DataBytes = Encoding.Unicode.GetBytes(data + "\n");
                Worker.BeginSend(DataBytes, 0, DataBytes.Length, SocketFlags.None, new AsyncCallback(OnSend), this);
            }
            catch (Exception SendException)
            {
                throw new CouldNotSendException(SendException.Message);
            }
        }

        /// <summary>
        /// Only completes the send; a failure is reported as CouldNotSend and the socket is not
        /// closed.
        /// </summary>
        private void OnSend(IAsyncResult ar)
        {
            try
            {
                Worker.EndSend(ar);
            }
            catch (Exception OnSendException)
            {
                AsyncExceptionHappenedEventArgs AsyncExceptionHappenedE = new AsyncExceptionHappenedEventArgs(OnSendException.Message, AsyncExceptionType.CouldNotSend);

                AsyncExceptionHappened?.Invoke(new Network(), AsyncExceptionHappenedE);
            }
        }
        #endregion

        /// <summary>
        /// Shuts down both directions only while connected, then closes Worker; with Worker still
        /// null the exception becomes CouldNotCloseException.
        /// </summary>
        public void Close()
        {
            try
            {
                if (IsConnected)
                    Worker.Shutdown(SocketShutdown.Both);
                Worker.Close();
            }
            catch (Exception CloseException)
            {
                throw new CouldNotCloseException(CloseException.Message);
            }

        }

        public IPAddress LocalIP
        {
            get
            {
                return PropLocalIP;
            }
        }

        /// <summary>
        /// Set before Connect; once connected it is overwritten with the peer's actual address.
        /// </summary>
        public IPAddress RemoteIP
        {
            get
            {
                return PropRemoteIP;
            }
            set
            {
                PropRemoteIP = value;
            }
        }

        public int LocalPort
        {
            get
            {
                return PropLocalPort;
            }
            set
            {
                PropLocalPort = value;
            }
        }

        public int RemotePort
        {
            get
            {
                return PropRemotePort;
            }
            set
            {
                PropRemotePort = value;
            }
        }

        /// <summary>
        /// Reflects the socket's last known state; any exception, such as Worker not yet assigned,
        /// reads as false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    return Worker.Connected;
                }
                catch
                {
                    return false;
                }
            }
        }

    }
}
