/*
 * Wraps one TCP connection and raises all of its events through Dispatcher.invoke rather than on
 * socket threads. connect starts an asynchronous connect, and accept adopts an already connected
 * TcpClient; either way, reaching Connected starts a send thread and a receive thread. send only
 * queues bytes, which the send thread drains while the state stays Connected. The receive thread
 * copies each chunk out and passes it to the overridable onIncomingData. Whichever worker ends
 * first aborts the other and sets the state to Disconnected, so a reconnect has to join both
 * first.
 */
using org.talbetec.dispatching;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace org.talbetec.simplesock
{
    /// <summary>
    /// connect and accept both require Disconnected, so a client holds only one connection at a
    /// time.
    /// </summary>
    public enum CONNECT_STATE
    {
        CS_Disconnected,
        CS_Connecting,
        CS_Connected,
    }

    public class SSClient
    {
        /// <summary>
        /// Replaced on each connect or accept; the worker threads read this field directly, so they
        /// follow whatever socket it holds.
        /// </summary>
        private TcpClient client;

        private string host;
        private int port;

        public delegate void OnConnectedDelegate(SSClient source);
        public event OnConnectedDelegate onConnected;

        public delegate void OnErrorDelegate(SSClient source, SS_ERROR error_type, string message);
        public event OnErrorDelegate onError;

        public delegate void OnClosedDelegate(SSClient source);
        public event OnClosedDelegate onClosed;

        public delegate void OnDataReceivedDelegate(SSClient source, byte[] data);
        public event OnDataReceivedDelegate onDataReceived;

        public delegate void OnStateChangeDelegate(SSClient source, CONNECT_STATE newstate);
        public event OnStateChangeDelegate onStateChange;

        private Thread receiveThread;
        private Thread sendThread;

        /// <summary>
        /// Read without locking by the send loop, which runs only while this is Connected.
        /// </summary>
        private CONNECT_STATE state;

        /// <summary>
        /// disconnect sets this while Connecting; connectResult checks it before anything else and
        /// tears the connection down instead of completing it.
        /// </summary>
        private bool abortConnecting;

        // Filled by the callers of send and emptied by the send thread, so it must be thread-safe.
        private ConcurrentQueue<byte[]> sendqueue;

        /// <summary>
        /// Initialises and starts the Dispatcher to which every event of these classes is posted.
        /// </summary>
        public static void InitDispatcher()
        {
            Dispatcher.InitDispatcher();
            Dispatcher.StartDispatcher();
        }

        public SSClient()
        {
            sendqueue = new ConcurrentQueue<byte[]>();

            client = new TcpClient();
            setState(CONNECT_STATE.CS_Disconnected);
        }

        ~SSClient()
        {
            if (state == CONNECT_STATE.CS_Connected)
            {
                disconnect();
            }

        }

        /// <summary>
        /// Returns early on an unchanged state, so onStateChange fires only on real transitions;
        /// the handler gets the st captured here, not a later value of state.
        /// </summary>
        private void setState(CONNECT_STATE st)
        {
            if (state == st)
                return;

            state = st;

            Dispatcher.invoke(delegate()
            {
                if (onStateChange != null)
                    onStateChange(this, st);
            });
        }

        /// <summary>
        /// Outside Disconnected it raises an error event and changes nothing. Each call gets a
        /// fresh TcpClient and send queue, so bytes queued for an earlier connection are not sent
        /// on the new one.
        /// </summary>
        public void connect(string host, int port)
        {
            if (state != CONNECT_STATE.CS_Disconnected)
            {
                throwError(SS_ERROR.SSE_ConnectionFailed, "Already connected!");
                return;
            }

			// The worker threads of the last connection end first: they read the fields replaced
			// here, and would stop the new connection's threads.
			if (sendThread != null)
			{
				sendThread.Join();
				receiveThread.Join();
			}

			if (client != null)
				client.Close();

            client = new TcpClient();
            sendqueue = new ConcurrentQueue<byte[]>();

            this.host = host;
            this.port = port;

            // Set before BeginConnect so that a disconnect made while the connect is pending sees
            // Connecting and flags the abort.
            setState(CONNECT_STATE.CS_Connecting);

            abortConnecting = false;

            client.BeginConnect(host, port, connectResult, null);
        }


        private void throwError(SS_ERROR errcode, string message)
        {
            Dispatcher.invoke(delegate()
            {
                if (onError != null)
                    onError(this, errcode, message);
            });
        }

        /// <summary>
        /// Takes a socket connected elsewhere, such as one from SSServer.onIncomingConnection, and
        /// starts the worker threads at once; onConnected is not raised on this path.
        /// </summary>
        public void accept(TcpClient client)
        {
            if (state == CONNECT_STATE.CS_Disconnected)
            {
                this.client = client;
                setState(CONNECT_STATE.CS_Connected);
                beginSendingAndReceiving();
            }
            else
                throwError(SS_ERROR.SSE_AcceptAttemptWhileConnecting, "Can not accept a connection while being connected!");
        }

        /// <summary>
        /// An abort requested by disconnect takes priority over the outcome: the socket is dropped
        /// and onClosed raised without calling EndConnect. Otherwise an EndConnect exception
        /// becomes SSE_ConnectionFailed, and only a connected socket leads on to the worker
        /// threads.
        /// </summary>
        private void connectResult(IAsyncResult o)
        {
            if (abortConnecting)
            {

                if (client.Client.Connected)
                    client.Client.Disconnect(true);
				setState(CONNECT_STATE.CS_Disconnected);
				
                Dispatcher.invoke(delegate()
                {
                    if (onClosed != null)
                        onClosed(this);
                });


                return;
            }

            try
            {
                client.Client.EndConnect(o);
            }
            catch (Exception ex)
            {
                throwError(SS_ERROR.SSE_ConnectionFailed, ex.Message);
                setState(CONNECT_STATE.CS_Disconnected);
                return;
            }

            
            if (client.Connected)
            {
                
                // The state must be Connected before the threads start, because the send loop
                // exits at once if it sees anything else.
                setState(CONNECT_STATE.CS_Connected);
                
                Dispatcher.invoke(delegate()
                {
                    if (onConnected != null)
                        onConnected(this);
                });

                beginSendingAndReceiving();
            }
            else
            {
                setState(CONNECT_STATE.CS_Disconnected);
                throwError(SS_ERROR.SSE_ConnectionFailed, "Connection failed!");
            }
            
        }

        private void beginSendingAndReceiving()
        {
            // Both threads exist before either starts, since whichever ends first stops the other.
            // The send thread starts first, so that a receive loop that ends at once finds it alive.
            receiveThread = new Thread(beginReceiving);
            // Background threads, so an open connection does not keep the process alive.
            receiveThread.IsBackground = true;
            receiveThread.Priority = ThreadPriority.Lowest;

            sendThread = new Thread(beginSending);
            sendThread.IsBackground = true;
            sendThread.Priority = ThreadPriority.Lowest;

            sendThread.Start();
            receiveThread.Start();
        }

        // sender thread
        private void beginSending()
        {
            // Checks the queue every millisecond and sends each array whole with a blocking Send,
            // in the order they were queued. The loop ends once the state leaves Connected, for
            // example after disconnect.
            try
            {
                while (state == CONNECT_STATE.CS_Connected)
                {
                    Thread.Sleep(1);

                    byte[] data;
                    while (sendqueue.TryDequeue(out data))
                    {
                        client.Client.Send(data);
                    }
                }
            }
            catch (SocketException ex)
            {
                // A send failure is reported but does not close the socket here; aborting the
                // receive thread below does that through its finally block.
                throwError(SS_ERROR.SSE_SendingWhileNotConnected, ex.Message);
            }
            catch (ThreadAbortException) { }

            // Aborting the receive thread runs its finally block, which disconnects and raises
            // onClosed.
            if (receiveThread.IsAlive)
                receiveThread.Abort();

			setState(CONNECT_STATE.CS_Disconnected);
        }

        /// <summary>
        /// Runs on the Dispatcher, because the receive loop posts it there. Subclasses override it
        /// to decode the bytes, in which case onDataReceived is not raised.
        /// </summary>
        protected virtual void onIncomingData(byte[] data)
        {
            if (onDataReceived != null)
                onDataReceived(this, data);
        }

        private void beginReceiving()
        {
            bool wasShutdown = false;

            try
            {

                BinaryReader reader = new BinaryReader(client.GetStream());
                while (client.Connected)
                {
                    // One Receive reads at most 1024 bytes, and TCP keeps no boundaries, so one
                    // message from the peer may be split across calls or share a chunk with
                    // another.
                    byte[] receiveBuffer = new byte[1024];

                    
                    try
                    {
                        // to see whether the client is sitll connected or not
                        client.Client.Send(new byte[0]);

                        // Blocks until data arrives. A result of 0 means the stream has ended;
                        // both that and a SocketException leave the loop with wasShutdown set.
                        int byteGot = client.Client.Receive(receiveBuffer, receiveBuffer.Length, SocketFlags.None);

                        if (byteGot > 0)
                        {
                            // Trimmed to the bytes actually read: a 300-byte receive gives a
                            // 300-byte array, not the 1024-byte buffer.
                            byte[] newbytes = new Byte[byteGot];
                            for (int i = 0; i < newbytes.Length; i++) { newbytes[i] = receiveBuffer[i]; }

                            Dispatcher.invoke(delegate()
                            {
                                onIncomingData(newbytes);
                            });
                        }
                        else
                        {
                            // shutdown
                            wasShutdown = true;
                            break;
                        }

                    }
                    catch (SocketException)
                    {
                        wasShutdown = true;
                        break;
                    }
                }


            }
            catch (ThreadAbortException) { }
            finally
            {
                // The send thread may abort this one inside the loop or after it; an abort waits while
                // a finally block runs, so the cleanup and onClosed always happen.

                if (!wasShutdown)
                {
                    // Reached only when the loop ended without a shutdown or socket error, that is
                    // on abort or when client.Connected turned false. Errors from an
                    // already-broken socket are ignored.
                    try
                    {
                        if (client.Connected)
                            client.Client.Disconnect(true);
                    }
                    catch (SocketException)
                    {

                    }
                }


                if (sendThread.IsAlive)
                    sendThread.Abort();

				setState(CONNECT_STATE.CS_Disconnected);

                Dispatcher.invoke(delegate()
                {
                    if (onClosed != null)
                        onClosed(this);
                });


            }
        }

        public CONNECT_STATE getConnectionState()
        {
            return state;
        }

        /// <summary>
        /// While Connecting it only flags the abort for connectResult. While Connected it shuts the
        /// socket down in both directions so the blocked Receive ends, and ignores errors from a
        /// socket that is already broken.
        /// </summary>
        public void disconnect()
        {
            if (state == CONNECT_STATE.CS_Connecting)
                abortConnecting = true;
            else if (state == CONNECT_STATE.CS_Connected)
            {
                try
                {
                    if (client.Client.Connected)
                    {
                        client.Client.Shutdown(SocketShutdown.Both);
                    }
                }
                catch (Exception)
                {

                }
            }



            // Raised here; the worker threads find it already set when they finish, so it is not
            // raised a second time.
            setState(CONNECT_STATE.CS_Disconnected);

        }
        /// <summary>
        /// When not Connected it raises an error event instead of throwing. Otherwise the array
        /// itself is queued, so changes the caller makes before the send thread reaches it are what
        /// goes out.
        /// </summary>
        public void send(byte[] b)
        {
            if (state != CONNECT_STATE.CS_Connected)
            {
                Dispatcher.invoke(delegate()
                {
                    if (onError != null)
                        onError(this, SS_ERROR.SSE_SendingWhileNotConnected, "Trying to send data while not being connected!");
                });
            }
            else
                sendqueue.Enqueue(b);        

        }


    }



    /// <summary>
    /// Gathers incoming chunks in incomingBuffer and reads a two-byte length prefix to find message
    /// boundaries.
    /// </summary>
    internal class SimpleMessageClient : SSClient
    {
        private List<byte> incomingBuffer = new List<byte>();

        public SimpleMessageClient() : base()
        { 
            
        }

        public void sendMessage(SimpleMessage message)
        { 

        }

        protected override void onIncomingData(byte[] data)
        {

            incomingBuffer.AddRange(data);

            // first two bytes should be message length; a chunk may bring only the first of them
            if (incomingBuffer.Count < 2)
                return;
            // High byte first: the bytes 0x01, 0x2C give 1*256 + 44 = 300.
            int len = incomingBuffer[0] * 256 + incomingBuffer[1];

            if(incomingBuffer.Count >= len)
            {
            
            
            }
        }
    }
}
