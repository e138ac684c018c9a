/*
 * Listens for TCP connections on one port on every IPv4 address and hands each accepted TcpClient
 * to onIncomingConnection on the Dispatcher. Only one accept is pending at a time: each callback
 * posts the next one before raising its event. stopListening sets the state before it stops the
 * listener, so a failing callback can tell a stop apart from an error.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using org.talbetec.dispatching;

namespace org.talbetec.simplesock
{
	public enum SSS_State
	{
		SSS_NotListening = 1,
		SSS_Listening = 2
	}

	public class SSServer
	{
		private TcpListener listener;
		private int port;
		
		private SSS_State state;
		
		public delegate void OnErrorDelegate(SSServer source, SS_ERROR errcode, string message);
		public event OnErrorDelegate onError;
		
		public delegate void OnIncomingConnectionDelegate(SSServer source, TcpClient newclient);
		public event OnIncomingConnectionDelegate onIncomingConnection;

		public delegate void OnStoppedListeningDelegate(SSServer source);
		public event OnStoppedListeningDelegate onStoppedListening;
		
		public SSServer()
		{
			state = SSS_State.SSS_NotListening;
		}
		
		~SSServer()
		{
			stopListening();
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
		/// Failures, including a port that cannot be bound, are reported through onError rather
		/// than thrown, and the state stays NotListening.
		/// </summary>
		public void listen(int port)
		{
			if(state == SSS_State.SSS_Listening)
			{
				throwError(SS_ERROR.SSE_ListenFailed, "Already listening!");
				return;
			}
				
			this.port = port;
			
			
			try
			{
				listener = new TcpListener(IPAddress.Any, port);
				listener.Start();
				
				state = SSS_State.SSS_Listening;
				beginListening();
			}
			catch(Exception e)
			{
				Dispatcher.invoke(delegate()
				{	
					if(onError != null)
						onError(this, SS_ERROR.SSE_ListenFailed, "Failed listening: " + e.Message);
				});
			}
		}



		private ManualResetEvent tcpClientConnected = new ManualResetEvent(false);
		/// <summary>
		/// Runs on a pool thread for each completed accept. A failed accept only re-arms listening,
		/// unless the server has been stopped.
		/// </summary>
		public void DoAcceptTcpClientCallback(IAsyncResult ar)
		{
			TcpListener listener = (TcpListener) ar.AsyncState;
			
			// Get the connection
			TcpClient client = null;
			try
			{
				client = listener.EndAcceptTcpClient(ar);
			}
			catch (Exception)
			{
				if (state == SSS_State.SSS_NotListening)	// listener already closed
					return;
				beginListening();
				return;
			}
		
			Console.WriteLine("Client connected completed");
			// Re-armed before the event is posted, so new clients can be accepted while handlers
			// run.
			beginListening();
			
			Dispatcher.invoke(delegate () 
			{	
				if(onIncomingConnection != null)
				{
					onIncomingConnection(this, client);
				}
			});
			
			
			
		}
		
		private void beginListening()
		{
			try
			{
				listener.BeginAcceptTcpClient(new AsyncCallback(DoAcceptTcpClientCallback), listener);
			}
			catch (InvalidOperationException)
			{
				// stopListening stopped the listener while a callback re-armed it (a disposed one throws
				// the subclass ObjectDisposedException); there is nothing left to accept on.
			}
		}
		
		/// <summary>
		/// Does nothing unless listening, so a second call, or the one from the finalizer, raises
		/// no second onStoppedListening.
		/// </summary>
		public void stopListening()
		{
			if (state == SSS_State.SSS_Listening && listener!=null)
			{
				state = SSS_State.SSS_NotListening;
				listener.Stop();
				
				Dispatcher.invoke(delegate ()
				{
					if (onStoppedListening != null)
					{
						onStoppedListening(this);
					}									
				});
			}
		}
		
	}
}
