using System;
using System.IO;
using System.Linq;
using System.Threading;
using AlnoRel.Android;
using Android.Host;
using Android.Webkit;
using CalnoMex.Android;
using CalnoMex.Shell.JavascriptService;
using CalnoMex.Stubs.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalnoMex.Tests.App
{
    /// <summary>
    /// Test helper: starts the app as Android does (App, then the launcher activity) against the
    /// server stand-in on loopback, posts page messages and reads the replies the page gets.
    /// </summary>
    public sealed class AppHarness : IDisposable
    {
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "calnomex-tests-" + Guid.NewGuid().ToString("N"));
        public static string AppDataFolder => Path.Combine(DataHome, "prod");
        private static int nextCallId;

        public StubServer Server { get; private set; }
        public MainActivity Activity { get; private set; }
        public WebView WebView { get; set; }

        static AppHarness()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        }

        /// <summary>
        /// Starts the server stand-in (none when options is null and withServer false) and the app;
        /// returns once the first page has loaded or the UI thread has crashed. With leaveAndReturn
        /// the user leaves the splash screen at once and comes back.
        /// </summary>
        public static AppHarness Start(bool freshData = true, bool withServer = true, StubServerOptions options = null, bool leaveAndReturn = false)
        {
            if (freshData && Directory.Exists(DataHome))
                Directory.Delete(DataHome, true);
            Directory.CreateDirectory(DataHome);
            var harness = new AppHarness();
            if (withServer)
                harness.Server = StubServer.Start(options ?? new StubServerOptions { Port = 0 });
            Environment.SetEnvironmentVariable("CALNOMEX_SERVICE_URL", harness.Server?.ServiceUrl ?? "http://127.0.0.1:1/api-inspect");
            Environment.SetEnvironmentVariable("CALNOMEX_IDENTITY_URL", harness.Server?.IdentityUrl ?? "http://127.0.0.1:1/identity");
            AndroidHost.Reset();
            LocalDeviceService.AppVariables.Clear();
            BelnoTra.Hybrid.Utilities.TranslationHelper.Translations = new System.Collections.Generic.Dictionary<string, string>();
            AndroidHost.StartApplication(typeof(CalnoMex.Android.App));
            AndroidHost.LaunchMainActivity(typeof(CalnoMex.Android.App).Assembly);
            if (leaveAndReturn)
            {
                AndroidHost.Home();
                AndroidHost.Return();
            }
            // The activity is current before its OnCreate has set the layout: wait for the WebView.
            WaitUntil(() => (AndroidHost.CurrentActivity as MainActivity)?.FindViewById<WebView>(Resource.Id.aWebView) != null || AndroidHost.Crashes.Length > 0);
            harness.Activity = AndroidHost.CurrentActivity as MainActivity;
            harness.WebView = harness.Activity?.FindViewById<WebView>(Resource.Id.aWebView);
            WaitUntil(() => harness.WebView?.Url != null || AndroidHost.Crashes.Length > 0);
            return harness;
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("The app did not get there in time.");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Sends the page's message for ClassName.Method(args) through JSObject.PostMessage and
        /// returns the reply the page gets: [callId, result, error].
        /// </summary>
        public JArray Call(string className, string method, params object[] args)
        {
            var callId = Interlocked.Increment(ref nextCallId).ToString();
            var message = JsonConvert.SerializeObject(new { ClassName = className, MethodName = method, Arguments = args, CallId = callId });
            var bridge = WebView.GetJavascriptInterface("JSObject");
            bridge.GetType().GetMethod("PostMessage").Invoke(bridge, new object[] { message });
            var prefix = $"BelnoTraBridge.reply({JsonConvert.ToString(callId)},";
            string reply = null;
            WaitUntil(() => (reply = WebView.EvaluatedScripts.FirstOrDefault(s => s.StartsWith(prefix))) != null, 120);
            return JArray.Parse("[" + reply.Substring("BelnoTraBridge.reply(".Length).TrimEnd(';').TrimEnd(')') + "]");
        }

        /// <summary>
        /// The service result (IsSuccess, Data, ErrorMessage...) of a call that the bridge ran.
        /// </summary>
        public JObject Result(string className, string method, params object[] args)
        {
            var reply = Call(className, method, args);
            return (JObject)reply[1];
        }

        public void Dispose()
        {
            if (Activity != null)
            {
                AndroidHost.RunOnUiThread(() => Activity.Finish());
                AndroidHost.WaitForIdle(TimeSpan.FromSeconds(30));
            }
            Server?.Dispose();
        }
    }
}
