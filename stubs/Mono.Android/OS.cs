// Stand-in for Xamarin.Android's Android.OS (Looper, Handler, Bundle, Build): Looper.MainLooper is one
// dedicated UI thread that runs posted work in order (no SynchronizationContext: the app blocks on
// async server calls from the UI thread, which would wait forever on one). A throw there is what a crash is on Android: printed, recorded in AndroidHost.Crashes, and the
// thread goes on.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Android.Host;

namespace Android.OS
{
    public sealed class Looper
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        int pending;

        Looper()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static Looper MainLooper { get; } = new Looper();

        public static Looper MyLooper() => Thread.CurrentThread == MainLooper.thread ? MainLooper : null;

        internal bool IsIdle => Volatile.Read(ref pending) == 0;

        internal void Enqueue(Action action)
        {
            Interlocked.Increment(ref pending);
            queue.Add(action);
        }

        void Loop()
        {
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { AndroidHost.Crash(e); }
                finally { Interlocked.Decrement(ref pending); }
            }
        }
    }

    public class Handler
    {
        readonly Looper looper;

        public Handler(Looper looper) { this.looper = looper; }

        public bool Post(Action action)
        {
            looper.Enqueue(action);
            return true;
        }
    }

    public class Bundle : Java.Lang.Object { }

    public enum BuildVersionCodes { Kitkat = 19, Lollipop = 21 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Lollipop;
        }
    }
}
