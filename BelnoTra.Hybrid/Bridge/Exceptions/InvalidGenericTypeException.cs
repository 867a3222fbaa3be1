/*
 * Bridge exception deriving from HybridBridgeException that carries no extra data or message.
 */
namespace BelnoTra.Hybrid.Bridge.Exceptions
{
    public class InvalidGenericTypeException : HybridBridgeException
    {
        public InvalidGenericTypeException()
        {
        }
    }
}
