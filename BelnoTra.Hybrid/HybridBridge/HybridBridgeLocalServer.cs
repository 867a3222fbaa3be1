/*
 * Serves the web view's files over HTTP from a local HttpListener and links its pages to the
 * bridge. RunServer binds the listener and sets Protocol. StartServer then runs a background
 * thread that accepts requests and hands each one to the thread pool, and StopServer ends both.
 * Each GET is mapped to a file under BASE_FILE_PATH, and an HTML response gets a script that
 * defines BelnoTraBridge plus one window object per handler. Those functions post calls through
 * GenerateJavascriptBridgeCall and wait for the reply script that HandleJavascriptCall sends back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BelnoTra.Hybrid.Bridge;
using Newtonsoft.Json;

namespace BelnoTra.Hybrid.HybridBridge
{
    /// <summary>
    /// The local web server the WebView loads pages from. It serves the files under BASE_FILE_PATH
    /// and puts the bridge script into every HTML page it serves.
    /// </summary>
    public abstract class HybridBridgeLocalServer : BridgeController
    {
        /// <summary>
        /// Static, so it is shared by all servers; while it is null or empty, every GET gets 404.
        /// </summary>
        public static string BASE_FILE_PATH;

        /// <summary>
        /// Extension with its dot to MIME type, case-insensitive.
        /// </summary>
        public static Dictionary<string, string> MimeTypeMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "application/javascript" },
            { ".css", "text/css" }, { ".json", "application/json" }, { ".txt", "text/plain" },
            { ".xml", "application/xml" }, { ".svg", "image/svg+xml" }, { ".png", "image/png" },
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".bmp", "image/bmp" }, { ".ico", "image/x-icon" }, { ".webp", "image/webp" },
            { ".woff", "font/woff" }, { ".woff2", "font/woff2" }, { ".ttf", "font/ttf" },
            { ".pdf", "application/pdf" }, { ".zip", "application/zip" }
        };

        /// <summary>
        /// The thread running Listen; StartServer checks it so that a second start while it is
        /// alive does nothing.
        /// </summary>
        private Thread _serverThread;

        protected HybridBridgeLocalServer()
        {
        }

        /// <summary>
        /// Each handler goes through Add, so a repeated Name throws RedundantHandlerException from
        /// the constructor.
        /// </summary>
        protected HybridBridgeLocalServer(IEnumerable<IBridgeHandler> collection)
        {
            foreach (var handler in collection)
                Add(handler);
        }

        /// <summary>
        /// Null before RunServer and after StopServer.
        /// </summary>
        public HttpListener Server { get; private set; }

        public abstract void OpenUrl(string url);

        /// <summary>
        /// Creates the listener and binds it to hostingUrl:port; StartServer then serves.
        /// </summary>
        public void RunServer(string hostingUrl, ushort port)
        {
            Protocol = $"{hostingUrl}:{port}/";
            Server = new HttpListener();
            Server.Prefixes.Add(Protocol);
            Server.Start();
        }

        public void StartServer()
        {
            // Works on a local copy, so a StopServer running at the same time and setting Server
            // to null cannot change it partway through.
            var server = Server;
            if (server == null || (_serverThread != null && _serverThread.IsAlive))
                return;
            // RunServer has already started the listener, so this start matters only if the
            // listener was stopped some other way.
            if (!server.IsListening)
                server.Start();
            // A background thread does not keep the process alive when the app exits.
            _serverThread = new Thread(() => Listen(server)) { IsBackground = true, Name = "HybridBridgeLocalServer" };
            _serverThread.Start();
        }

        public void StopServer()
        {
            var server = Server;
            // Clearing Server first makes any later StartServer return at once.
            Server = null;
            if (server == null)
                return;
            // Stopping and closing the listener makes the waiting GetContext throw, which ends
            // Listen; the join below waits up to five seconds for that.
            server.Stop();
            server.Close();
            _serverThread?.Join(TimeSpan.FromSeconds(5));
            // The thread reference is dropped even if the join timed out.
            _serverThread = null;
        }

        private void Listen(HttpListener server)
        {
            // Each accepted context is served on the thread pool, so a slow file does not hold up
            // accepting the next request.
            while (server.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = server.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once the listener is stopped or closed, and returning here
                    // ends the thread.
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                // Only the path is used and the query string is ignored: "/app/index.html?v=2"
                // looks up app/index.html.
                var filePath = ResolveFile(context.Request.Url.AbsolutePath);
                if (context.Request.HttpMethod != "GET" || filePath == null)
                {
                    // Any method other than GET gets 405 even when the file exists, and a GET with
                    // no matching file gets 404; the finally block sends either one with an empty
                    // body.
                    response.StatusCode = context.Request.HttpMethod != "GET" ? 405 : 404;
                    return;
                }
                var extension = Path.GetExtension(filePath);
                // Unknown extensions, and files with none, are sent as application/octet-stream.
                response.ContentType = MimeTypeMappings.TryGetValue(extension, out var mimeType) ? mimeType : "application/octet-stream";
                // no-cache makes the web view revalidate each file instead of reusing a stored
                // copy.
                response.Headers["Cache-Control"] = "no-cache";
                var content = File.ReadAllBytes(filePath);
                // Only .html and .htm map to text/html and get the script; the file is decoded and
                // re-encoded as UTF-8.
                if (response.ContentType == "text/html")
                    content = Encoding.UTF8.GetBytes(InjectBridgeScript(Encoding.UTF8.GetString(content)));
                // Set after injection so that the length matches the bytes actually written.
                response.ContentLength64 = content.Length;
                response.OutputStream.Write(content, 0, content.Length);
            }
            catch (Exception)
            {
                // Any failure while resolving, reading or writing answers 500.
                response.StatusCode = 500;
            }
            finally
            {
                // Closing in finally sends the response in every case, including the early 404 and
                // 405 returns.
                response.Close();
            }
        }

        /// <summary>
        /// Maps a request path to a file inside BASE_FILE_PATH; null when there is none.
        /// </summary>
        private static string ResolveFile(string urlPath)
        {
            if (string.IsNullOrEmpty(BASE_FILE_PATH))
                return null;
            // Decodes percent escapes and strips leading slashes so Path.Combine does not treat
            // the path as rooted: "/css/a%20b.css" becomes "css/a b.css".
            var relativePath = Uri.UnescapeDataString(urlPath).TrimStart('/', '\\');
            // The base ends in exactly one separator, so the prefix test below cannot accept a
            // sibling folder such as "www2" for a base of "www".
            var basePath = Path.GetFullPath(BASE_FILE_PATH).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            // GetFullPath folds ".." segments, so "../secret.txt" ends up outside the base and
            // fails the ordinal, case-sensitive prefix test; the path must also be an existing
            // file, so a directory gives null.
            return fullPath.StartsWith(basePath, StringComparison.Ordinal) && File.Exists(fullPath) ? fullPath : null;
        }

        private string InjectBridgeScript(string html)
        {
            var script = $"<script>{GenerateBridgeScript()}</script>";
            // The script goes right after the first match of the head pattern, or at the very
            // start if there is none, so it runs before scripts inside the head.
            var head = Regex.Match(html, "<head[^>]*>", RegexOptions.IgnoreCase);
            return head.Success ? html.Insert(head.Index + head.Length, script) : script + html;
        }

        /// <summary>
        /// BelnoTraBridge.call posts a JavascriptCall and returns a Promise that the native reply
        /// settles; window.ClassName.Method(...) calls it for every handler's methods.
        /// </summary>
        private string GenerateBridgeScript()
        {
            // Builds one self-running function: calls keeps each pending promise's resolve and
            // reject under its CallId, and nextId starts at 1 on each page load.
            var sb = new StringBuilder();
            sb.Append("(function(){var calls={},nextId=1;window.BelnoTraBridge={");
            sb.Append("call:function(className,methodName,args){var callId=String(nextId++);");
            sb.Append("var message=JSON.stringify({ClassName:className,MethodName:methodName,Arguments:args,CallId:callId});");
            sb.Append("return new Promise(function(resolve,reject){calls[callId]={resolve:resolve,reject:reject};");
            // The subclass supplies the statement that posts the message variable; it runs inside
            // the Promise executor after the resolvers are stored, so even an immediate reply
            // finds them.
            sb.Append(GenerateJavascriptBridgeCall("message"));
            // reply settles the pending call and then forgets it, so an unknown or repeated callId
            // is ignored; a non-null error rejects with new Error(error), which matches the two
            // reply forms BridgeController writes.
            sb.Append("});},reply:function(callId,result,error){var call=calls[callId];if(!call)return;delete calls[callId];");
            sb.Append("if(error!==null)call.reject(new Error(error));else call.resolve(result);}};");
            // Handlers are read as a snapshot, so a handler added after a page is served appears
            // only when the next HTML file is loaded.
            foreach (var handler in GetHandlers())
            {
                // JsonConvert.ToString quotes and escapes names as script strings: handler
                // LocalDeviceService with GenerateUUID gives
                // window["LocalDeviceService"]={"GenerateUUID":function(){...}}, which passes its
                // arguments on as an array.
                var name = JsonConvert.ToString(handler.Name);
                var functions = handler.MethodNames.Select(method =>
                    $"{JsonConvert.ToString(method)}:function(){{return BelnoTraBridge.call({name},{JsonConvert.ToString(method)},Array.prototype.slice.call(arguments));}}");
                sb.Append($"window[{name}]={{{string.Join(",", functions)}}};");
            }
            sb.Append("})();");
            return sb.ToString();
        }
    }
}
