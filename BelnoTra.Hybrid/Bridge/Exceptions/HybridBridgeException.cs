/*
 * Base exception for the bridge; the two bridge exceptions shown here derive from it.
 */
using System;

namespace BelnoTra.Hybrid.Bridge.Exceptions
{
    public class HybridBridgeException : Exception
    {
        public HybridBridgeException()
        {
        }
    }
}
