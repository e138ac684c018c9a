using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using org.talbetec.dispatching;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace org.talbetec.simplesock.tests
{
    /// <summary>
    /// The events of one watched object, in the order its handlers saw them. An event raised off
    /// the dispatcher thread is marked so, and then matches no expected text.
    /// </summary>
    public class Events
    {
        private static int dispatcherThreadId;

        private BlockingCollection<string> queue = new BlockingCollection<string>();

        static Events()
        {
            SSClient.InitDispatcher();

            // A local, since the dispatcher thread may not touch this class before this ends.
            int id = 0;
            ManualResetEvent ready = new ManualResetEvent(false);
            Dispatcher.invoke(delegate()
            {
                id = Thread.CurrentThread.ManagedThreadId;
                ready.Set();
            });
            ready.WaitOne();
            dispatcherThreadId = id;
        }

        public void add(string e)
        {
            queue.Add(Thread.CurrentThread.ManagedThreadId == dispatcherThreadId ? e : e + " (off the dispatcher)");
        }

        public string next()
        {
            string e;
            Assert.True(queue.TryTake(out e, 5000), "no event within 5 s");
            return e;
        }

        /// <summary>
        /// Takes events up to the first that starts with the given text.
        /// </summary>
        public void waitFor(string start)
        {
            while (!next().StartsWith(start)) { }
        }

        public static Events watch(SSClient c)
        {
            Events log = new Events();
            c.onConnected += delegate(SSClient s) { log.add("connected"); };
            c.onClosed += delegate(SSClient s) { log.add("closed"); };
            c.onStateChange += delegate(SSClient s, CONNECT_STATE st) { log.add(st.ToString()); };
            c.onError += delegate(SSClient s, SS_ERROR e, string m) { log.add(e + " " + m); };
            c.onDataReceived += delegate(SSClient s, byte[] d) { log.add("got " + Encoding.ASCII.GetString(d)); };
            return log;
        }

        public static Events watch(SSServer server)
        {
            Events log = new Events();
            server.onError += delegate(SSServer s, SS_ERROR e, string m) { log.add(e + " " + m); };
            server.onStoppedListening += delegate(SSServer s) { log.add("stopped"); };
            return log;
        }

        public static Events watch(SSUdpClient u)
        {
            Events log = new Events();
            u.onError += delegate(SSUdpClient s, SS_ERROR e, string m) { log.add(e + " " + m); };
            u.onDataReceived += delegate(SSUdpClient s, byte[] d, string ip, int port)
            {
                log.add("got " + Encoding.ASCII.GetString(d) + " from " + ip + ":" + port);
            };
            return log;
        }

        /// <summary>
        /// A loopback socket bound to a port the system picks, which no other socket can bind
        /// while it is open (Mono otherwise sets SO_REUSEADDR).
        /// </summary>
        public static Socket takePort(SocketType type, ProtocolType protocol)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, type, protocol);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return s;
        }

        public static int freePort()
        {
            using (Socket s = takePort(SocketType.Stream, ProtocolType.Tcp))
                return ((IPEndPoint)s.LocalEndPoint).Port;
        }
    }
}
