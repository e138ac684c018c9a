/*
 * Runs a loopback demo of the library: a TCP server on the given port wraps each accepted
 * connection in a StringClient that sends every string straight back, a StringClient connects to
 * it and sends each word, then each word goes as an ASCII datagram from one SSUdpClient to
 * another, and finally everything is closed. One AutoResetEvent, step, joins the handlers to Main:
 * the handler that marks a step done sets it, and Main waits on it for up to 5 s after each
 * action, so the steps run one after another.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using org.talbetec.simplesock;

namespace org.talbetec.simplesock.example
{
    /// <summary>
    /// Example port word...: echoes each word over TCP on that port, then sends it as a datagram.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // The port and at least one word are needed.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example <port> <word>...");
                return 1;
            }
            // int.Parse throws on a port that is not a number.
            int port = int.Parse(args[0]);

            SSClient.InitDispatcher();

            // Set by the event each step waits for.
            AutoResetEvent step = new AutoResetEvent(false);

            SSServer server = new SSServer();
            server.onError += delegate(SSServer s, SS_ERROR e, string m) { Console.WriteLine("server error " + e + ": " + m); };
            server.onStoppedListening += delegate(SSServer s) { Console.WriteLine("server stopped listening"); step.Set(); };
            server.onIncomingConnection += delegate(SSServer s, TcpClient c)
            {
                StringClient echo = new StringClient();
                echo.onStringData += delegate(StringClient source, string data) { source.send(data); };
                // Sets step once the server side closes, which is what the wait after
                // client.disconnect() consumes.
                echo.onClosed += delegate(SSClient source) { Console.WriteLine("server side closed"); step.Set(); };
                echo.accept(c);
            };
            server.listen(port);

            StringClient client = new StringClient();
            client.onStateChange += delegate(SSClient s, CONNECT_STATE st) { Console.WriteLine("client " + st); };
            client.onConnected += delegate(SSClient s) { step.Set(); };
            client.onError += delegate(SSClient s, SS_ERROR e, string m) { Console.WriteLine("client error " + e + ": " + m); };
            client.onStringData += delegate(StringClient s, string data) { Console.WriteLine("echoed over TCP: " + data); step.Set(); };
            client.connect("127.0.0.1", port);
            // Gives up with exit code 1 if no connect completes within 5 s.
            if (!step.WaitOne(5000))
                return 1;
            for (int i = 1; i < args.Length; i++)
            {
                client.send(args[i]);
                // Waits for the echo of this word before sending the next; a missing echo only
                // costs the 5 s, since the result is not checked.
                step.WaitOne(5000);
            }

            SSUdpClient sender = new SSUdpClient();
            // The receiver listens on a port it picks itself, read back through getListenPort().
            SSUdpClient receiver = new SSUdpClient();
            receiver.onDataReceived += delegate(SSUdpClient s, byte[] data, string ip, int p)
            {
                Console.WriteLine("datagram from " + ip + ":" + p + ": " + Encoding.ASCII.GetString(data));
                step.Set();
            };
            receiver.onError += delegate(SSUdpClient s, SS_ERROR e, string m) { Console.WriteLine("udp error " + e + ": " + m); };
            receiver.startListening();
            for (int i = 1; i < args.Length; i++)
            {
                sender.sendData("127.0.0.1", receiver.getListenPort(), Encoding.ASCII.GetBytes(args[i]));
                step.WaitOne(5000);
            }

            client.disconnect();
            step.WaitOne(5000);
            server.stopListening();
            step.WaitOne(5000);
            receiver.stop();
            sender.stop();
            return 0;
        }
    }
}
