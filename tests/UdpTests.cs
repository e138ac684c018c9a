/*
 * Checks SSUdpClient on loopback: a datagram from a to b arrives with its text and with a's
 * listening port as its source, b still receives after 50 stop and start cycles, and a second
 * startListening or a port held by another socket raises an error.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace org.talbetec.simplesock.tests
{
    public class UdpTests
    {
        [Fact]
        public void datagramsArriveWithTheirSourceAndListeningWorksAgainAfterStop()
        {
            SSUdpClient a = new SSUdpClient();
            SSUdpClient b = new SSUdpClient();
            Events bLog = Events.watch(b);
            a.startListening();
            b.startListening();
            // The expected source port is a's listening port, so a sends from that port.
            string from = " from 127.0.0.1:" + a.getListenPort();

            a.sendData("127.0.0.1", b.getListenPort(), Encoding.ASCII.GetBytes("one"));
            Assert.Equal("got one" + from, bLog.next());

            // Stopping is no failure: the receive it cancels raises no error and starts nothing.
            for (int i = 0; i < 50; i++)
            {
                b.stop();
                Thread.Sleep(2);
                b.startListening();
                Thread.Sleep(2);
            }
            // b's port is read again after the restarts.
            a.sendData("127.0.0.1", b.getListenPort(), Encoding.ASCII.GetBytes("two"));
            Assert.Equal("got two" + from, bLog.next());
        }

        [Fact]
        public void startListeningTwiceOrOnATakenPortFails()
        {
            SSUdpClient a = new SSUdpClient();
            Events aLog = Events.watch(a);
            a.startListening();
            a.startListening();
            Assert.Equal("SSE_ListenFailed Already listening!", aLog.next());

            using (Socket holder = Events.takePort(SocketType.Dgram, ProtocolType.Udp))
            {
                SSUdpClient b = new SSUdpClient();
                Events bLog = Events.watch(b);
                // A taken port is reported as SSE_PortInUse rather than SSE_ListenFailed.
                b.startListening(((IPEndPoint)holder.LocalEndPoint).Port);
                Assert.StartsWith("SSE_PortInUse", bLog.next());
            }
        }
    }
}
