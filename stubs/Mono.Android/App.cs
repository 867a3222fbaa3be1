// Stand-in for Xamarin.Android's Android.App (Application, Activity, [Activity], [Application], Result):
// StartActivity creates the activity and runs OnCreate/OnStart/OnResume on the UI thread while the
// previous one gets OnPause/OnStop (and OnDestroy when its [Activity] has NoHistory); Finish runs
// OnPause/OnStop/OnDestroy; the user's leaving (Home) and return run OnPause/OnStop and OnStart/OnResume;
// SetContentView inflates the app's layout XML; the create-document screen
// answers from AndroidHost.SaveFolder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
    }

    public class Application : Context
    {
        public Application(IntPtr javaReference, JniHandleOwnership transfer) { }

        public static Context Context { get; internal set; }

        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        static readonly List<Activity> stack = new List<Activity>();
        Dictionary<int, View> views = new Dictionary<int, View>();
        bool stopped;

        public Application Application => (Application)global::Android.App.Application.Context;

        internal static Activity Current { get { lock (stack) return stack.LastOrDefault(); } }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() => Finish();
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        public void SetContentView(int layoutResID) => views = LayoutInflater.Inflate(this, layoutResID);

        public T FindViewById<T>(int id) where T : View => views.TryGetValue(id, out var view) ? (T)view : null;

        /// <summary>
        /// Only the finishing activity gets callbacks here; the activity beneath it becomes current
        /// without OnStart or OnResume, unlike Android, which restarts and resumes it.
        /// </summary>
        public void Finish() => AndroidHost.Post(() =>
        {
            lock (stack) if (!stack.Remove(this)) return;
            AndroidHost.Log($"[Activity] finish {GetType().Name}");
            OnPause();
            OnStop();
            OnDestroy();
        });

        /// <summary>
        /// Other intents are only started, so OnActivityResult never follows for them, unlike
        /// Android, which delivers a result when the started activity finishes.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            if (intent.Action != Intent.ActionCreateDocument) { StartActivity(intent); return; }
            AndroidHost.Post(() =>
            {
                var title = intent.GetStringExtra(Intent.ExtraTitle) ?? "document";
                // No picker is shown: the answer comes at once as a file: URI under SaveFolder, or
                // Canceled when that is null, where Android's document screen returns a content:
                // URI.
                var data = AndroidHost.SaveFolder == null ? null
                    : new Intent { Data = Android.Net.Uri.Parse(new System.Uri(Path.GetFullPath(Path.Combine(AndroidHost.SaveFolder, title))).AbsoluteUri) };
                AndroidHost.Log($"[Device] create document {title} ({intent.MimeType}): {data?.DataString ?? "cancelled"}");
                OnActivityResult(requestCode, data == null ? Result.Canceled : Result.Ok, data);
            });
        }

        internal void DeliverNewIntent(Intent intent) => OnNewIntent(intent);

        /// <summary>Runs on the UI thread: the user leaves the app (Home) and the activity stays in the stack.</summary>
        internal void Leave()
        {
            if (stopped) return;
            stopped = true;
            AndroidHost.Log($"[Activity] stop {GetType().Name}");
            OnPause();
            OnStop();
        }

        /// <summary>Runs on the UI thread: the user opens the app again.</summary>
        internal void Return()
        {
            if (!stopped) return;
            stopped = false;
            AndroidHost.Log($"[Activity] start {GetType().Name}");
            // Android calls OnRestart before OnStart when a stopped activity comes back; this stub
            // has no OnRestart.
            OnStart();
            OnResume();
        }

        /// <summary>Runs on the UI thread.</summary>
        internal static void Launch(Intent intent)
        {
            var previous = Current;
            var next = (Activity)Activator.CreateInstance(intent.Component);
            AndroidHost.Log($"[Activity] start {intent.Component.Name}");
            previous?.OnPause();
            lock (stack) stack.Add(next);
            next.OnCreate(null);
            next.OnStart();
            next.OnResume();
            if (previous == null) return;
            previous.OnStop();
            if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
            {
                lock (stack) stack.Remove(previous);
                previous.OnDestroy();
            }
        }

        internal static void Forget()
        {
            lock (stack) stack.Clear();
        }
    }
}
