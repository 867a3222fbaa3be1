// Stand-in's own surface (not Android API): plays the device around the app. It starts the
// Application and launcher activity, drives the one UI thread, takes the user's part (Back, Home,
// opening the app again, NFC tag, dialog buttons) and holds the device inputs the stand-ins read,
// each from an environment variable.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace Android.Host
{
    public static class AndroidHost
    {
        static readonly List<Exception> crashes = new List<Exception>();
        static readonly List<AlertDialog> dialogs = new List<AlertDialog>();

        static AndroidHost() => Reset();

        /// <summary>Folder the create-document screen saves into (CALNOMEX_SAVE_FOLDER); null = the user cancels.</summary>
        public static string SaveFolder { get; set; }
        /// <summary>"ok" or "cancel": the button every dialog gets at once (CALNOMEX_DIALOG_BUTTON); null = wait for ClickDialog.</summary>
        public static string DialogButton { get; set; }
        /// <summary>Image the camera sees (CALNOMEX_CAMERA_IMAGE); null = no camera.</summary>
        public static string CameraImagePath { get; set; }
        /// <summary>File the user picks (CALNOMEX_PICK_FILE); null = the user cancels.</summary>
        public static string PickedFilePath { get; set; }
        /// <summary>Permission names the user denies (CALNOMEX_DENY_PERMISSIONS, comma-separated: Camera,StorageRead,StorageWrite).</summary>
        public static string[] DeniedPermissions { get; set; }
        public static Action<string> LogWriter { get; set; } = Console.WriteLine;

        public static Activity CurrentActivity => Activity.Current;
        public static Exception[] Crashes { get { lock (crashes) return crashes.ToArray(); } }
        public static string[] OpenDialogs { get { lock (dialogs) return dialogs.Select(d => d.Text).ToArray(); } }
        public static string LastDialog { get; private set; }

        /// <summary>Inputs read again from the environment; crashes, dialogs and activities forgotten.</summary>
        public static void Reset()
        {
            string Env(string name) => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(name)) ? null : Environment.GetEnvironmentVariable(name).Trim();
            SaveFolder = Env("CALNOMEX_SAVE_FOLDER");
            DialogButton = Env("CALNOMEX_DIALOG_BUTTON")?.ToLowerInvariant();
            CameraImagePath = Env("CALNOMEX_CAMERA_IMAGE");
            PickedFilePath = Env("CALNOMEX_PICK_FILE");
            DeniedPermissions = Env("CALNOMEX_DENY_PERMISSIONS")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? new string[0];
            lock (crashes) crashes.Clear();
            lock (dialogs) dialogs.Clear();
            LastDialog = null;
            Activity.Forget();
        }

        public static void Log(string text) => LogWriter(text);

        /// <summary>Creates the app's Application and runs its OnCreate on the UI thread; returns when done.</summary>
        public static Application StartApplication(Type appType)
        {
            Application app = null;
            // Android makes the app's data folder when it installs the app.
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            RunOnUiThread(() =>
            {
                app = (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                Application.Context = app;
                app.OnCreate();
            });
            return app;
        }

        /// <summary>Starts the activity whose [Activity] has MainLauncher = true.</summary>
        public static void LaunchMainActivity(Assembly appAssembly)
        {
            var type = appAssembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Post(() => Activity.Launch(new Intent(Application.Context, type)));
        }

        /// <summary>Runs the action on the UI thread and waits for it; its exception comes back to the caller.</summary>
        public static void RunOnUiThread(Action action)
        {
            if (Looper.MyLooper() == Looper.MainLooper) { action(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Waits until the UI queue is empty; false if it is not by the timeout.</summary>
        public static bool WaitForIdle(TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (!Looper.MainLooper.IsIdle && DateTime.UtcNow < end) Thread.Sleep(10);
            return Looper.MainLooper.IsIdle;
        }

        /// <summary>The user presses Back.</summary>
        public static void Back() => Post(() => CurrentActivity?.OnBackPressed());

        /// <summary>The user leaves the app (Home): the current activity gets OnPause and OnStop and stays current.</summary>
        public static void Home() => Post(() => CurrentActivity?.Leave());

        /// <summary>The user opens the app again: the current activity gets OnStart and OnResume.</summary>
        public static void Return() => Post(() => CurrentActivity?.Return());

        /// <summary>The user holds an NDEF tag carrying this URI to the device.</summary>
        public static void TapNfcTag(string uri)
        {
            Log($"[NFC] tag {uri}");
            Post(() => CurrentActivity?.DeliverNewIntent(new Intent("android.nfc.action.NDEF_DISCOVERED") { Data = Android.Net.Uri.Parse(uri) }));
        }

        /// <summary>The user presses a button of the newest open dialog; false if none is open.</summary>
        public static bool ClickDialog(bool positive)
        {
            AlertDialog dialog;
            lock (dialogs) dialog = dialogs.LastOrDefault();
            if (dialog == null) return false;
            Post(() => dialog.Click(positive));
            return true;
        }

        internal static void Post(Action action) => Looper.MainLooper.Enqueue(action);

        internal static void Crash(Exception e)
        {
            lock (crashes) crashes.Add(e);
            Log($"FATAL EXCEPTION: {e.Message}");
        }

        internal static void DialogShown(AlertDialog dialog)
        {
            lock (dialogs) dialogs.Add(dialog);
            LastDialog = dialog.Text;
            Log($"[Dialog] {dialog.Text}");
            var button = DialogButton;
            if (button != null) Post(() => dialog.Click(button == "ok"));
        }

        internal static bool DialogClosed(AlertDialog dialog)
        {
            lock (dialogs) return dialogs.Remove(dialog);
        }
    }
}
