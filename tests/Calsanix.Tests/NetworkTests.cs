/*
 * Exercises Network over real TCP sockets on this host's address. Peer records an instance's
 * events in waitable collections, and Join pairs a listening instance with a connecting one. The
 * tests cover connecting, sending both ways, closing, reassembling split writes, working with no
 * handlers, and the failures that are thrown or raised as events.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Calsanix.Network.Tests
{
    public class NetworkTests
    {
        private const int WaitMilliseconds = 5000;

        // Network とそのイベントの記録
        private sealed class Peer
        {
            public readonly Network Net = new Network();
            public readonly ManualResetEventSlim Connected = new ManualResetEventSlim();
            /// <summary>
            /// Blocking collections let the test thread wait, with a timeout, for values added by
            /// the event handlers.
            /// </summary>
            public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
            public readonly BlockingCollection<AsyncExceptionHappenedEventArgs> Errors = new BlockingCollection<AsyncExceptionHappenedEventArgs>();

            public Peer()
            {
                Net.Connected += (sender, e) => Connected.Set();
                Net.StringReceived += (sender, e) => Received.Add(e.ReceivedString);
                Net.AsyncExceptionHappened += (sender, e) => Errors.Add(e);
            }

            public string NextReceived()
            {
                string Text;
                // TryTake returns false once the timeout passes, which fails the assertion instead
                // of returning null.
                Assert.True(Received.TryTake(out Text, WaitMilliseconds));
                return Text;
            }
        }

        private static int FreePort()
        {
            // Binding port 0 makes the system choose an unused port; the probe is stopped so that
            // Network can bind that same port.
            TcpListener Probe = new TcpListener(Environment.LocalIPAddress, 0);
            Probe.Start();
            int Port = ((IPEndPoint)Probe.LocalEndpoint).Port;
            Probe.Stop();
            return Port;
        }

        private static Peer Listening()
        {
            Peer Listener = new Peer();
            Listener.Net.LocalPort = FreePort();
            Listener.Net.Listen();
            return Listener;
        }

        // 呼び出し側と同じく、Listen した側へこのホストのアドレスで Connect する
        private static Peer[] Join()
        {
            Peer Listener = Listening();
            Peer Connector = new Peer();
            Connector.Net.RemoteIP = Environment.LocalIPAddress;
            Connector.Net.RemotePort = Listener.Net.LocalPort;
            Connector.Net.Connect();
            // Both sides must raise Connected before the pair is returned, so each test starts on
            // an established connection.
            Assert.True(Listener.Connected.Wait(WaitMilliseconds));
            Assert.True(Connector.Connected.Wait(WaitMilliseconds));
            return new Peer[] { Listener, Connector };
        }

        [Fact]
        public void ListenAndConnect_OverThisHostsAddress_ConnectBothSides()
        {
            Peer[] Peers = Join();

            Assert.True(Peers[0].Net.IsConnected);
            Assert.True(Peers[1].Net.IsConnected);
            // The listening side learns the connector's address, which here is this host's own
            // address.
            Assert.Equal(Environment.LocalIPAddress, Peers[0].Net.RemoteIP);
        }

        [Fact]
        public void Send_ArrivesOnTheOtherSide_BothWays()
        {
            Peer[] Peers = Join();

            Peers[1].Net.Send("first line\nsecond line");
            // The newline inside the sent string arrives as CR LF.
            Assert.Equal("first line\r\nsecond line", Peers[0].NextReceived());

            Peers[0].Net.Send("こんにちは、世界");
            Assert.Equal("こんにちは、世界", Peers[1].NextReceived());
        }

        [Fact]
        public void Close_EndsTheConnectionNormallyOnBothSides()
        {
            Peer[] Peers = Join();

            Peers[1].Net.Close();

            // Closing one side delivers an empty string to the other side with no error event, and
            // afterwards both sides report not connected.
            Assert.Equal("", Peers[0].NextReceived());
            Assert.Empty(Peers[0].Errors);
            Assert.False(Peers[0].Net.IsConnected);
            Assert.False(Peers[1].Net.IsConnected);
            Peers[0].Net.Close();
        }

        [Fact]
        public void Receive_JoinsSplitWritesAndDeliversTheRemainderAtTheEnd()
        {
            Peer Listener = Listening();
            TcpClient Raw = new TcpClient();
            // NoDelay makes the two writes below less likely to be merged into one segment.
            Raw.NoDelay = true;
            Raw.Connect(Environment.LocalIPAddress, Listener.Net.LocalPort);
            Assert.True(Listener.Connected.Wait(WaitMilliseconds));
            NetworkStream Stream = Raw.GetStream();
            // In UTF-16 this is 10 bytes: 2 for あ, 4 for the surrogate pair of 😀, 2 for the
            // newline and 2 for う.
            byte[] Bytes = Encoding.Unicode.GetBytes("あ😀\nう");

            // サロゲートペアの途中、文字の途中、行の途中で分けて書く
            Stream.Write(Bytes, 0, 5);
            // The pause lets the first 5 bytes arrive on their own before the rest is written.
            Thread.Sleep(200);
            Stream.Write(Bytes, 5, Bytes.Length - 5);
            // Bytes 0–4 end one byte into the emoji's second surrogate, so nothing can be
            // delivered yet. Once the newline arrives, the joined line is delivered without it.
            Assert.Equal("あ😀", Listener.NextReceived());

            Raw.Close();
            // Text after the last newline is held until the connection ends and is delivered then.
            Assert.Equal("う", Listener.NextReceived());
        }

        [Fact]
        public void Listen_WithNoHandlers_AcceptsAndSends()
        {
            Network Net = new Network();
            Net.LocalPort = FreePort();
            Net.Listen();
            TcpClient Raw = new TcpClient();
            Raw.ReceiveTimeout = WaitMilliseconds;
            Raw.Connect(Environment.LocalIPAddress, Net.LocalPort);
            // Without a Peer there is no Connected event to wait on, so polling IsConnected shows
            // that the listener accepted a connection with no handler attached.
            Assert.True(SpinWait.SpinUntil(() => Net.IsConnected, WaitMilliseconds));

            Net.Send("a");
            byte[] Bytes = new byte[4];
            Raw.GetStream().ReadExactly(Bytes, 0, 4);
            // The four bytes are "a" plus the newline that ends the line, each two bytes in
            // UTF-16.
            Assert.Equal("a\n", Encoding.Unicode.GetString(Bytes));
        }

        [Fact]
        public void Connect_WithNobodyListening_RaisesCouldNotConnect()
        {
            Peer Connector = new Peer();
            Connector.Net.RemoteIP = Environment.LocalIPAddress;
            Connector.Net.RemotePort = FreePort();

            Connector.Net.Connect();

            AsyncExceptionHappenedEventArgs Error;
            // Connect does not throw here; the failure arrives later through
            // AsyncExceptionHappened.
            Assert.True(Connector.Errors.TryTake(out Error, WaitMilliseconds));
            Assert.Equal(AsyncExceptionType.CouldNotConnect, Error.ErrorType);
        }

        [Fact]
        public void ListenSendAndClose_ThrowWhenTheyCannotWork()
        {
            TcpListener Taker = new TcpListener(Environment.LocalIPAddress, 0);
            Taker.Start();
            Network Net = new Network();
            Net.LocalPort = ((IPEndPoint)Taker.LocalEndpoint).Port;

            // Taker already holds the port, so Listen fails. Send and Close then throw their own
            // exception types on a Network that never connected.
            Assert.Throws<CouldNotConnectException>(() => Net.Listen());
            Assert.Throws<CouldNotSendException>(() => Net.Send("text"));
            Assert.Throws<CouldNotCloseException>(() => Net.Close());
            Taker.Stop();
        }
    }
}
