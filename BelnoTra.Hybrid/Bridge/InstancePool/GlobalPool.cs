using System.Threading;

namespace BelnoTra.Hybrid.Bridge.InstancePool
{
    /// <summary>
    /// Process-wide count of the live instances that the bridge collections hold.
    /// </summary>
    public static class GlobalPool
    {
        private static int _count;

        public static int Count => Volatile.Read(ref _count);

        public static void AddInstance(object instance)
        {
            Interlocked.Increment(ref _count);
        }

        public static void RemoveInstance(object instance)
        {
            Interlocked.Decrement(ref _count);
        }
    }
}
