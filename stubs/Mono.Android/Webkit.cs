// Stand-in for Xamarin.Android's Android.Webkit: WebView.LoadUrl fetches the page over HTTP off the UI
// thread between the client's OnPageStarted and OnPageFinished; AddJavascriptInterface keeps the
// object so the page side can get it (GetJavascriptInterface) and call its [JavascriptInterface] method;
// EvaluateJavascript records (EvaluatedScripts) and prints the script. No script engine runs here.
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Views;

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute { }

    public enum CacheModes { NoCache = 2 }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public class WebSettings : Java.Lang.Object
    {
        public enum RenderPriority { Normal, High }

        public bool JavaScriptEnabled { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool AllowContentAccess { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool DatabaseEnabled { get; set; }
        public CacheModes CacheMode { get; set; }
        public void SetGeolocationEnabled(bool flag) { }
        public void SetRenderPriority(RenderPriority priority) { }
    }

    public sealed class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieManager();
        public void RemoveAllCookie() { }
        public void SetAcceptThirdPartyCookies(WebView webview, bool accept) { }
    }

    public class ConsoleMessage : Java.Lang.Object
    {
        readonly string message;
        readonly MessageLevel level;

        public enum MessageLevel { Debug, Error, Log, Tip, Warning }

        public ConsoleMessage(string message, string sourceId, int lineNumber, MessageLevel msgLevel)
        {
            this.message = message;
            level = msgLevel;
        }

        public string Message() => message;
        public MessageLevel InvokeMessageLevel() => level;
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnConsoleMessage(ConsoleMessage consoleMessage) => false;
    }

    public class WebView : View
    {
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false });
        readonly Dictionary<string, Java.Lang.Object> interfaces = new Dictionary<string, Java.Lang.Object>();
        readonly List<string> scripts = new List<string>();
        WebViewClient client = new WebViewClient();

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url { get; private set; }
        /// <summary>Stand-in's own: the text of the last page loaded.</summary>
        public string PageText { get; private set; }
        /// <summary>Stand-in's own: every script evaluated so far, in order.</summary>
        public string[] EvaluatedScripts { get { lock (scripts) return scripts.ToArray(); } }

        public void SetWebViewClient(WebViewClient client) => this.client = client;
        /// <summary>
        /// The chrome client is dropped here, so OnConsoleMessage never runs.
        /// </summary>
        public void SetWebChromeClient(WebChromeClient client) { }
        public void SetLayerType(LayerType layerType, Java.Lang.Object paint) { }
        public void ClearHistory() { }

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
            lock (interfaces) interfaces[interfaceName] = obj;
        }

        /// <summary>Stand-in's own: the object the page reaches as window.&lt;name&gt;.</summary>
        public object GetJavascriptInterface(string interfaceName)
        {
            lock (interfaces) return interfaces.TryGetValue(interfaceName, out var obj) ? obj : null;
        }

        /// <summary>
        /// Like Android's, it returns at once: the page is fetched off the UI thread, then
        /// OnPageFinished runs on the UI thread.
        /// </summary>
        public void LoadUrl(string url)
        {
            client.OnPageStarted(this, url, null);
            Task.Run(() =>
            {
                string text = null, status;
                try
                {
                    using var response = http.GetAsync(url).GetAwaiter().GetResult();
                    text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    status = ((int)response.StatusCode).ToString();
                }
                catch (Exception e)
                {
                    // A failed fetch still ends in OnPageFinished with PageText null and only the
                    // exception message logged; Android would also call the client's
                    // OnReceivedError, which this WebViewClient lacks.
                    status = e.Message;
                }
                Post(() =>
                {
                    PageText = text;
                    Url = url;
                    AndroidHost.Log($"[WebView] load {url} ({status})");
                    client.OnPageFinished(this, url);
                });
            });
        }

        /// <summary>
        /// The callback is ignored here and never gets a value, unlike Android, which passes the
        /// script's result to OnReceiveValue.
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            lock (scripts) scripts.Add(script);
            AndroidHost.Log($"[WebView] eval {script}");
        }
    }
}
