/*
 * Hosts the hybrid bridge in an Android WebView. Either constructor configures the view, injects a
 * JavascriptBridgeObject under the name JSObject and attaches the web view and chrome clients.
 * Page scripts call JSObject.PostMessage with JSON, which is deserialized into a JavascriptCall
 * and handed to the base class's HandleJavascriptCall on a pool task. Native-to-page traffic goes
 * through ExecuteJavascript, which queues evaluation onto the main thread and then onto the view.
 * Console output reaches subscribers through JavascriptMessage, and finished page loads through
 * JavascriptPushed.
 */
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Java.Interop;
using Newtonsoft.Json;
using Ninject;
using CalnoMex.Shell;
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Bridge;
using BelnoTra.Hybrid.Essentials;
using BelnoTra.Hybrid.HybridBridge;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JavaObject = Java.Lang.Object;

namespace CalnoMex.Android.Ultilities
{
    public class WebBrowserHybridServer : HybridBridgeLocalServer
    {
        public delegate void JavascriptMessageEvent(object sender, JavascriptMessageEventArgs eventArgs);

        /// <summary>
        /// Passes the bridge handlers to the base class; unlike the other constructor, it sets no
        /// cookie, layer or render-priority options.
        /// </summary>
        public WebBrowserHybridServer(WebView webView, IEnumerable<IBridgeHandler> collection)
            : base(collection)
        {
            WebView = webView;
            WebView.Settings.JavaScriptEnabled = true;
            WebView.Settings.AllowUniversalAccessFromFileURLs = false;
            WebView.Settings.AllowFileAccess = true;
            WebView.Settings.AllowContentAccess = true;

            // Pages loaded from file URLs can't read other file URLs or cross-origin content,
            // while the view itself may still load file and content URLs.
            WebView.Settings.AllowFileAccessFromFileURLs = false;
            WebView.Settings.DomStorageEnabled = true;
            WebView.Settings.DatabaseEnabled = true;
            WebView.Settings.SetGeolocationEnabled(true);
            WebView.Settings.CacheMode = CacheModes.NoCache;
            // JSObject is the name that GenerateJavascriptBridgeCall writes into its generated
            // calls, so the two must match.
            WebView.AddJavascriptInterface(new JavascriptBridgeObject(this), "JSObject");
            WebView.ClearHistory();
            // Stored cookies are cleared every time a server is constructed.
            CookieManager.Instance.RemoveAllCookie();

            WebView.SetWebViewClient(new AndroidWebViewClient(this));
            WebView.SetWebChromeClient(new AndroidWebChromeClient(this));
        }

        public WebBrowserHybridServer(WebView webView) : base()
        {
            WebView = webView;

            WebView.Settings.JavaScriptEnabled = true;
            WebView.Settings.AllowUniversalAccessFromFileURLs = false;
            WebView.Settings.AllowFileAccess = true;
            WebView.Settings.AllowContentAccess = true;

            WebView.Settings.AllowFileAccessFromFileURLs = false;
            WebView.Settings.DomStorageEnabled = true;
            WebView.Settings.DatabaseEnabled = true;
            WebView.Settings.SetGeolocationEnabled(true);
            WebView.Settings.CacheMode = CacheModes.NoCache;

            // Third-party cookie acceptance is set only on Lollipop and later.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                CookieManager.Instance.SetAcceptThirdPartyCookies(WebView, true);
            }

            // Kitkat and later render with a hardware layer; older versions use a software layer.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
            {
                WebView.SetLayerType(LayerType.Hardware, null);
            }
            else
            {
                WebView.SetLayerType(LayerType.Software, null);
            }

            WebView.Settings.SetRenderPriority(WebSettings.RenderPriority.High);
            WebView.Settings.CacheMode = CacheModes.NoCache;

            WebView.AddJavascriptInterface(new JavascriptBridgeObject(this), "JSObject");
            WebView.ClearHistory();
            CookieManager.Instance.RemoveAllCookie();

            WebView.SetWebViewClient(new AndroidWebViewClient(this));
            WebView.SetWebChromeClient(new AndroidWebChromeClient(this));
        }

        /// <summary>
        /// Fixed at construction; every script evaluation is posted to this view.
        /// </summary>
        public WebView WebView { get; }

        public override void OpenUrl(string url)
        {
            // Only this exact string is rewritten, for example to
            // HOSTING_URL:PORT_NUMBER/index.html from ShellHelper's values; any other URL loads
            // unchanged, and a null url throws here.
            if (url.Equals("file:///index.html"))
                url = $"{ShellHelper.HOSTING_URL}:{ShellHelper.PORT_NUMBER}/index.html";
            WebView.LoadUrl(url);
        }

        public override void ExecuteJavascript(string jsCode)
        {
            // Ensure evaluation is executed on main thread to prevent exception
            var mainThread = ImplementationKernel.Kernel.Get<IMainThread>();
            // IMainThread must already be bound in ImplementationKernel.Kernel, because it is
            // resolved on each call.
            mainThread.BeginInvokeOnMainThread(() =>
            {
                // The only way to prevent javascript evaluation returning after window dispose
                WebView.Post(() =>
                {
                    // With a null callback the script's result is discarded, so callers get no
                    // return value or completion signal.
                    WebView.EvaluateJavascript(jsCode, null);
                });
            });
        }

        public override string GenerateJavascriptBridgeCall(string jsMessage)
        {
            var sb = new StringBuilder();
            // The message is inserted verbatim, so {"a":1} becomes JSObject.PostMessage({"a":1});
            // and the caller must pass text that is already valid JavaScript.
            sb.Append("JSObject.PostMessage(" + jsMessage + ");");
            return sb.ToString();
        }

        public override bool UseNativeJavascriptObject { get { return true; } }

        protected class AndroidWebChromeClient : WebChromeClient
        {
            private readonly WebBrowserHybridServer _bridge;

            public AndroidWebChromeClient(WebBrowserHybridServer bridge)
            {
                _bridge = bridge;
            }

            /// <summary>
            /// Forwards each console line with its level to JavascriptMessage, with the server as
            /// sender, then returns whatever the default handling returns.
            /// </summary>
            public override bool OnConsoleMessage(ConsoleMessage consoleMessage)
            {
                _bridge.JavascriptMessage?.Invoke(_bridge,
                   new JavascriptMessageEventArgs(consoleMessage.Message(), consoleMessage.InvokeMessageLevel()));

                return base.OnConsoleMessage(consoleMessage);
            }
        }

        /// <summary>
        /// It is null while no one has subscribed, which is why it is raised with ?.
        /// </summary>
        public event JavascriptMessageEvent JavascriptMessage;

        public class JavascriptBridgeObject : JavaObject
        {
            private WebBrowserHybridServer _hybridServer;

            public JavascriptBridgeObject(WebBrowserHybridServer server)
            {
                _hybridServer = server;
            }

            /// <summary>
            /// Both attributes are needed for page scripts to see this method through the injected
            /// JSObject.
            /// </summary>
            [JavascriptInterface]
            [Export]
            public void PostMessage(string message)
            {
                // Malformed JSON throws here, in the calling bridge thread, before any task
                // starts; handling then moves to a pool task, so the script's call returns without
                // waiting.
                var jsCall = JsonConvert.DeserializeObject<JavascriptCall>(message);

                Task.Factory.StartNew(() =>
                {
                    _hybridServer.HandleJavascriptCall(jsCall);
                });
            }
        }

        protected class AndroidWebViewClient : WebViewClient
        {
            private readonly WebBrowserHybridServer _bridge;

            public AndroidWebViewClient(WebBrowserHybridServer bridge)
            {
                _bridge = bridge;
            }

            public override void OnPageStarted(WebView view, string url, Bitmap favicon)
            {
                base.OnPageStarted(view, url, favicon);
            }

            public override void OnPageFinished(WebView view, string url)
            {
                base.OnPageFinished(view, url);
                // Raised once per OnPageFinished call with the client, not the server, as sender
                // and null arguments, so subscribers can't tell which URL finished.
                _bridge.JavascriptPushed?.Invoke(this, null);
            }
        }

        protected class JavascriptCallback : JavaObject, IValueCallback
        {
            private readonly Action<object> _callback;

            public JavascriptCallback(Action<object> callback)
            {
                _callback = callback;
            }

            void IValueCallback.OnReceiveValue(JavaObject value)
            {
            }

            #region IDisposable Support
            private bool disposedValue = false;

            protected override void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    disposedValue = true;
                }
            }
            #endregion
        }

        /// <summary>
        /// Subscribers learn only that a page load has finished, not which one.
        /// </summary>
        public event EventHandler JavascriptPushed;
    }
}
