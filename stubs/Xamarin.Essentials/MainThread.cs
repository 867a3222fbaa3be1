// Stand-in for Xamarin.Essentials.MainThread: the main thread is the stand-in Android's UI thread
// (Looper.MainLooper). Work is run at once when already on it, else posted to it.
using System;
using System.Threading.Tasks;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static bool IsMainThread => Looper.MyLooper() == Looper.MainLooper;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread) action();
            else new Handler(Looper.MainLooper).Post(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action) => Run(() => { action(); return Task.FromResult(true); });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func) => Run(() => Task.FromResult(func()));

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) => Run(async () => { await funcTask(); return true; });

        /// <summary>The task ends with the work, its exception included; the UI thread goes on.</summary>
        static Task<T> Run<T>(Func<Task<T>> func)
        {
            if (IsMainThread)
            {
                try { return func(); }
                catch (Exception e) { return Task.FromException<T>(e); }
            }
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(async () =>
            {
                try { done.SetResult(await func()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }
    }
}
