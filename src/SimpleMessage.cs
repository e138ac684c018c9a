/*
 * Message type taken by SimpleMessageClient.sendMessage, built from a message id.
 */
namespace org.talbetec.simplesock
{
    class SimpleMessage
    {
        public SimpleMessage(int messageId)
        { 
        
        }


    }
}
