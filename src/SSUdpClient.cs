using org.talbetec.dispatching;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;

namespace org.talbetec.simplesock
{
    /// <summary>
    /// UDP sender and receiver over one IPv4 datagram socket. Received datagrams and errors are
    /// raised through the shared dispatcher, not on the socket callback thread.
    /// </summary>
    public class SSUdpClient
    {
        private Socket socket;

        /// <summary>
        /// One receive buffer reused for every datagram. Each datagram is copied out before the
        /// next receive is posted, so handlers never see it overwritten.
        /// </summary>
        private byte[] buffer = new byte[16384];

        private string clientIp;

        private int clientPort;

        private int listenPort;

        private bool listening = false;

        // events

        public delegate void OnDataReceivedDelegate(SSUdpClient source, byte[] data, string sourceIp, int sourcePort);
        public event OnDataReceivedDelegate onDataReceived;

        public delegate void OnErrorDelegate(SSUdpClient source, SS_ERROR error_type, string message);
        public event OnErrorDelegate onError;

        public SSUdpClient()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    
        }

        public void stop()
        {
            if (socket != null)
            {
                Socket closing = socket;
                // A closed socket cannot be bound again, so a fresh one is made to let
                // startListening be called after stop. It is in place before the close, so the
                // receive that the close cancels sees it was posted on a socket no longer in use.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                listening = false;
                closing.Close();
            }
        }

        public void startListening()
        {
            // Port 0 lets the system pick a free port; read it back with getListenPort.
            startListening(0);
        }

        public void startListening(int port)
        {
            if (listening)
            {
                throwError(SS_ERROR.SSE_ListenFailed, "Already listening!");
                return;
            }

            try
            {
                IPEndPoint localIP = new IPEndPoint(IPAddress.Any, port);
                // Bind comes before the first receive, because receiving on an unbound datagram
                // socket fails.
                socket.Bind(localIP);

                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);

                socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remote, dataReceived, socket);

                // Read after binding so that port 0 resolves to the port actually assigned.
                listenPort = ((IPEndPoint)socket.LocalEndPoint).Port;

                listening = true;
            }
            catch (Exception ex)
            {
                // Every failure in this block is reported as a port in use, including failures
                // that are not about the port.
                throwError(SS_ERROR.SSE_PortInUse, "UDP port " + port + " already in use: " + ex.Message);
            }
        }

        public int getListenPort()
        {
            return listenPort;
        }

        public void sendData(string ip, int port, byte[] data)
        {
            // Records only the last destination; each call may go to a different endpoint.
            clientIp = ip;
            clientPort = port;

            socket.BeginSendTo(data, 0, data.Length, SocketFlags.None,
                              new IPEndPoint(IPAddress.Parse(ip), port), OnSent, null);
        }

        private void OnSent(IAsyncResult result)
        {
            try
            {
                socket.EndSendTo(result);
     
            }
            catch (Exception ex)
            {
                throwError(SS_ERROR.SSE_ConnectionFailed, "Failed to send: " + ex.Message);
            }

        }

        private void dataReceived(IAsyncResult result)
        {
            Socket receiving = (Socket)result.AsyncState;
            // The receive that stop() cancelled ends quietly: no error, and nothing is re-armed.
            if (receiving != socket)
                return;

            try
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);

                int size = receiving.EndReceiveFrom(result, ref sender);

                // Copy exactly the received length, e.g. 12 bytes of the 16384-byte buffer, so the
                // handler gets an array sized to the datagram.
                byte[] receivedBytes = new byte[size];
                for (int i = 0; i < size; i++)
                    receivedBytes[i] = buffer[i];

                // The copy and sender endpoint are captured here because the buffer is reused by
                // the next receive.
                Dispatcher.invoke(delegate()
                {
                    if (onDataReceived != null)
                        onDataReceived(this, receivedBytes, ((IPEndPoint)sender).Address.ToString(), ((IPEndPoint)sender).Port);
                });

            }
            catch (Exception ex)
            {
                // stop() may have closed the socket since the check above; that is no failure.
                if (receiving == socket)
                    throwError(SS_ERROR.SSE_ReceiveFailed, "Receiving data failes: " + ex.Message);
            }

            
            // listen for more data
            EndPoint remote = new IPEndPoint(IPAddress.Any, 0);

            // Re-armed even after a failed receive, so one bad datagram does not end listening. It stays
            // on the socket this receive was posted on; once stop() has closed that, nothing is re-armed.
            try
            {
                receiving.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remote, dataReceived, receiving);
            }
            catch (ObjectDisposedException) { }
        }

        private void throwError(SS_ERROR code, string message)
        {
            Dispatcher.invoke(delegate()
            {
                if (onError != null)
                    onError(this, code, message);
            });
        }

    }
}
