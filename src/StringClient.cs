/*
 * Sends and receives ASCII strings over the SSClient byte stream. Each received chunk becomes one
 * onStringData event, so one sent string may arrive in several pieces.
 */
using org.talbetec.dispatching;
using System.Text;
using System.Net.Sockets;

namespace org.talbetec.simplesock
{
	public class StringClient : SSClient
	{
		public delegate void OnStringData(StringClient source, string data);
		public event OnStringData onStringData;
		
			
		public StringClient() : base()
		{

		}

		/// <summary>
		/// Bytes above 0x7F decode as '?' under ASCII.
		/// </summary>
		protected override void onIncomingData(byte[] data)
		{
			if (onStringData != null)
				onStringData(this, new string(Encoding.ASCII.GetChars(data)));
		}
		
		public void send(string data)
		{
			send(Encoding.ASCII.GetBytes(data));
		}
		

	}

	
	
}
