/*
 * Runs work on the UI thread, either fire-and-forget with BeginInvokeOnMainThread or as an
 * awaitable task, with the generic overload returning a value.
 */
using System;
using System.Threading.Tasks;

namespace BelnoTra.Hybrid.Essentials
{
    public interface IMainThread
    {
        bool IsMainThread { get; }
        void BeginInvokeOnMainThread(Action action);
        Task InvokeOnMainThreadAsync(Action action);
        Task<T> InvokeOnMainThreadAsync<T>(Func<T> func);
    }
}
