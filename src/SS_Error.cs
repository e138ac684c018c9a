/*
 * Error codes carried by the onError events of the clients and the server.
 */
namespace org.talbetec.simplesock
{
    public enum SS_ERROR
    {
        SSE_ConnectionFailed,
        SSE_SendingWhileNotConnected,
        SSE_ListenFailed,
        SSE_AcceptAttemptWhileConnecting,
        SSE_ReceiveFailed,
        SSE_PortInUse,
    }
}
