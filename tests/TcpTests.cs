/*
 * Tests SSServer, SSClient and StringClient over loopback TCP, one fresh instance per test as
 * xUnit creates them, with Dispose stopping the listener afterwards. Each instance has its own
 * server, a port probed by Events.freePort, a server log, and a queue that onIncomingConnection
 * fills with server-side TcpClients. A test listens, connects one client, takes the matching
 * TcpClient with nextIncoming and accepts it into another SSClient, then checks the order of
 * events through the Events logs, each read bounded by 5 s.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace org.talbetec.simplesock.tests
{
    /// <summary>
    /// SSServer, SSClient and StringClient on loopback: each connection the server takes goes into
    /// an SSClient through accept(), as a caller joins them.
    /// </summary>
    public class TcpTests : IDisposable
    {
        private SSServer server = new SSServer();
        private Events serverLog;
        /// <summary>
        /// freePort closes its probe socket before returning, so the port is only known to have
        /// been free at that moment.
        /// </summary>
        private int port = Events.freePort();
        private BlockingCollection<TcpClient> incoming = new BlockingCollection<TcpClient>();

        public TcpTests()
        {
            serverLog = Events.watch(server);
            // Only queues the server-side TcpClient; each test takes it with nextIncoming and
            // chooses what accepts it.
            server.onIncomingConnection += delegate(SSServer s, TcpClient c) { incoming.Add(c); };
        }

        public void Dispose()
        {
            server.stopListening();
        }

        private TcpClient nextIncoming()
        {
            TcpClient c;
            // Fails the test after 5 s instead of blocking forever.
            Assert.True(incoming.TryTake(out c, 5000), "no incoming connection");
            return c;
        }

        private Events connect(SSClient a)
        {
            Events log = Events.watch(a);
            a.connect("127.0.0.1", port);
            // waitFor skips the CS_Connecting and CS_Connected entries that come before
            // "connected".
            log.waitFor("connected");
            return log;
        }

        private static byte[] bytes(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        /// <summary>
        /// Holds the server's accept callback at the line it prints, until go is set.
        /// </summary>
        private class PausingWriter : StringWriter
        {
            public ManualResetEvent written = new ManualResetEvent(false);
            public ManualResetEvent go = new ManualResetEvent(false);

            /// <summary>
            /// Drops the text and blocks whichever thread writes, after signalling written.
            /// </summary>
            public override void WriteLine(string s)
            {
                written.Set();
                go.WaitOne();
            }
        }

        [Fact]
        public void connectReportsItsStatesAndBytesCrossBothWays()
        {
            server.listen(port);
            SSClient a = new SSClient();
            Events aLog = Events.watch(a);
            a.connect("127.0.0.1", port);
            // A connect reports CS_Connecting, then CS_Connected, then onConnected, in that order.
            Assert.Equal("CS_Connecting", aLog.next());
            Assert.Equal("CS_Connected", aLog.next());
            Assert.Equal("connected", aLog.next());

            SSClient b = new SSClient();
            Events bLog = Events.watch(b);
            b.accept(nextIncoming());
            // An accepted connection starts at CS_Connected, with no CS_Connecting first.
            Assert.Equal("CS_Connected", bLog.next());

            a.send(bytes("ping"));
            Assert.Equal("got ping", bLog.next());
            b.send(bytes("pong"));
            Assert.Equal("got pong", aLog.next());

            // Sends queued while the send thread empties the queue all arrive.
            for (int i = 0; i < 200000; i++)
                a.send(bytes("x"));
            // Bytes arrive in chunks of any size, so each log entry adds its length minus "got ";
            // for "got xxx" that is 3.
            int got = 0;
            while (got < 200000)
                got += bLog.next().Length - "got ".Length;
        }

        [Fact]
        public void stringClientsExchangeText()
        {
            server.listen(port);
            StringClient a = new StringClient();
            connect(a);
            StringClient b = new StringClient();
            Events bLog = Events.watch(b);
            // Added beside the handlers from watch, so the log also gets "got hello", which
            // waitFor skips.
            b.onStringData += delegate(StringClient s, string d) { bLog.add("text " + d); };
            b.accept(nextIncoming());

            a.send("hello");
            bLog.waitFor("text hello");
        }

        [Fact]
        public void disconnectClosesBothSidesAndTheClientConnectsAgain()
        {
            server.listen(port);
            SSClient a = new SSClient();
            Events aLog = connect(a);
            SSClient b = new SSClient();
            Events bLog = Events.watch(b);
            b.accept(nextIncoming());

            a.disconnect();
            aLog.waitFor("CS_Disconnected");
            bLog.waitFor("CS_Disconnected");
            // On the accepting side "closed" follows CS_Disconnected directly.
            Assert.Equal("closed", bLog.next());

            // The same client again; this time the peer closes.
            a.connect("127.0.0.1", port);
            aLog.waitFor("connected");
            SSClient c = new SSClient();
            c.accept(nextIncoming());
            c.disconnect();
            // When the peer disconnects, the client reports CS_Disconnected and then onClosed,
            // with nothing between.
            Assert.Equal("CS_Disconnected", aLog.next());
            Assert.Equal("closed", aLog.next());

            // A local disconnect while the peer is still sending closes the client's own side too.
            for (int i = 0; i < 10; i++)
            {
                a.connect("127.0.0.1", port);
                aLog.waitFor("connected");
                c = new SSClient();
                c.accept(nextIncoming());
                // A megabyte of zeros keeps data arriving while a disconnects; waitFor("got")
                // waits only for the first chunk, and waitFor("closed") skips any later ones.
                c.send(new byte[1000000]);
                aLog.waitFor("got");
                a.disconnect();
                aLog.waitFor("closed");
            }
        }

        [Fact]
        public void acceptingAConnectionWhosePeerHasClosedRaisesOnClosed()
        {
            server.listen(port);
            for (int i = 0; i < 20; i++)
            {
                TcpClient peer = new TcpClient("127.0.0.1", port);
                TcpClient c = nextIncoming();
                // The peer is gone before accept, and accept must still end in onClosed.
                peer.Close();

                SSClient b = new SSClient();
                Events bLog = Events.watch(b);
                b.accept(c);
                bLog.waitFor("closed");
            }
        }

        [Fact]
        public void stopListeningIsReportedAndLaterConnectsFail()
        {
            for (int i = 0; i < 50; i++)
            {
                server.listen(port);
                server.stopListening();
                // Each of the 50 listen and stop cycles on the same port is followed by a
                // "stopped" entry.
                Assert.Equal("stopped", serverLog.next());
            }

            SSClient a = new SSClient();
            Events aLog = Events.watch(a);
            a.connect("127.0.0.1", port);
            // Nothing listens now, so the connect is refused.
            aLog.waitFor("SSE_ConnectionFailed");

            // A connection accepted just as the listener stops is still handed on.
            server.listen(port);
            TextWriter stdout = Console.Out;
            PausingWriter pause = new PausingWriter();
            // From here the first line written to the console blocks in PausingWriter, so
            // stopListening runs while that thread is held; go releases it, the console is
            // restored, and the held connection must still reach nextIncoming.
            Console.SetOut(pause);
            TcpClient peer = new TcpClient("127.0.0.1", port);
            Assert.True(pause.written.WaitOne(5000));
            server.stopListening();
            pause.go.Set();
            Console.SetOut(stdout);
            nextIncoming();
        }

        [Fact]
        public void connectRefusedIsReportedBeforeDisconnected()
        {
            SSClient a = new SSClient();
            Events aLog = Events.watch(a);
            // This test never listens, so the port refuses and the failure comes between
            // CS_Connecting and CS_Disconnected.
            a.connect("127.0.0.1", port);
            Assert.Equal("CS_Connecting", aLog.next());
            Assert.StartsWith("SSE_ConnectionFailed", aLog.next());
            Assert.Equal("CS_Disconnected", aLog.next());
        }

        [Fact]
        public void callsOutOfStateRaiseErrors()
        {
            SSClient a = new SSClient();
            Events aLog = Events.watch(a);
            a.send(bytes("x"));
            Assert.StartsWith("SSE_SendingWhileNotConnected", aLog.next());

            server.listen(port);
            a.connect("127.0.0.1", port);
            a.connect("127.0.0.1", port);
            // The second call comes while connecting, or after the connect has completed.
            string[] got = { aLog.next(), aLog.next(), aLog.next(), aLog.next() };
            // The four entries come in no fixed order, so only their presence is checked.
            Assert.Contains("SSE_ConnectionFailed Already connected!", got);
            Assert.Contains("connected", got);

            SSClient b = new SSClient();
            Events bLog = Events.watch(b);
            b.accept(nextIncoming());
            // A second accept, with an unconnected TcpClient, on a client that is already
            // connected; its error follows CS_Connected.
            b.accept(new TcpClient());
            Assert.Equal("CS_Connected", bLog.next());
            Assert.StartsWith("SSE_AcceptAttemptWhileConnecting", bLog.next());
        }

        [Fact]
        public void listenTwiceOrOnAPortInUseFails()
        {
            server.listen(port);
            server.listen(port);
            Assert.Equal("SSE_ListenFailed Already listening!", serverLog.next());

            // holder keeps the port bound with ReuseAddress off, so the other server cannot bind
            // it.
            using (Socket holder = Events.takePort(SocketType.Stream, ProtocolType.Tcp))
            {
                SSServer other = new SSServer();
                Events otherLog = Events.watch(other);
                other.listen(((System.Net.IPEndPoint)holder.LocalEndPoint).Port);
                Assert.StartsWith("SSE_ListenFailed", otherLog.next());
            }
        }
    }
}
