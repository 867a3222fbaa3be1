using Ninject;

namespace BelnoTra.Hybrid
{
    /// <summary>
    /// The kernel that resolves the platform services; the app sets it when it starts.
    /// </summary>
    public static class ImplementationKernel
    {
        public static IKernel Kernel { get; set; }
    }
}
