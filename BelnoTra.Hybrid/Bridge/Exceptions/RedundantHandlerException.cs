/*
 * Bridge exception deriving from HybridBridgeException that carries no extra data or message.
 */
namespace BelnoTra.Hybrid.Bridge.Exceptions
{
    public class RedundantHandlerException : HybridBridgeException
    {
        public RedundantHandlerException()
        {
        }
    }
}
