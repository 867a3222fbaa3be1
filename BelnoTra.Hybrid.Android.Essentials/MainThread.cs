/*
 * Adapts IMainThread to the Xamarin.Essentials main-thread helpers. BeginInvokeOnMainThread queues
 * an action without waiting. The InvokeOnMainThreadAsync overloads return tasks that finish after
 * the action or function has run, and the generic one carries the function's return value.
 */
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Essentials;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace BelnoTra.Hybrid.Android.Essentials
{
    public class MainThread : IMainThread
    {
        public bool IsMainThread => Xamarin.Essentials.MainThread.IsMainThread;

        public void BeginInvokeOnMainThread(Action action)
        {
            Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(action);
        }

        public Task InvokeOnMainThreadAsync(Action action)
        {
            return Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(action);
        }

        public async Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            return await Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync<T>(func);
        }
    }
}
