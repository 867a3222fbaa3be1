using System;
using System.Collections.Generic;
using System.Linq;
using BelnoTra.Hybrid.Bridge.Exceptions;
using Newtonsoft.Json;

namespace BelnoTra.Hybrid.Bridge
{
    /// <summary>
    /// Holds the handlers the page can call and answers the page's calls. A reply is the script
    /// BelnoTraBridge.reply("callId", result, null) or BelnoTraBridge.reply("callId", null, "error").
    /// </summary>
    public abstract class BridgeController
    {
        protected readonly Dictionary<string, IBridgeHandler> Handlers = new Dictionary<string, IBridgeHandler>();

        public string Protocol { get; protected set; }

        public virtual bool UseNativeJavascriptObject => false;

        public abstract void ExecuteJavascript(string jsCode);

        /// <summary>
        /// Gives the script statement that posts jsMessage, a script expression of the JSON text.
        /// </summary>
        public abstract string GenerateJavascriptBridgeCall(string jsMessage);

        public void Add(IBridgeHandler handler)
        {
            lock (Handlers)
            {
                if (Handlers.ContainsKey(handler.Name))
                    throw new RedundantHandlerException();
                Handlers.Add(handler.Name, handler);
            }
        }

        protected IBridgeHandler[] GetHandlers()
        {
            lock (Handlers)
                return Handlers.Values.ToArray();
        }

        public void HandleJavascriptCall(JavascriptCall call)
        {
            string reply;
            try
            {
                IBridgeHandler handler;
                lock (Handlers)
                    Handlers.TryGetValue(call.ClassName ?? "", out handler);
                if (handler == null)
                    throw new MissingMemberException($"Unknown class {call.ClassName}");
                var result = handler.Invoke(call.MethodName, call.Arguments);
                reply = $"BelnoTraBridge.reply({JsonConvert.ToString(call.CallId)}, {JsonConvert.SerializeObject(result)}, null);";
            }
            catch (Exception ex)
            {
                reply = $"BelnoTraBridge.reply({JsonConvert.ToString(call.CallId)}, null, {JsonConvert.ToString(ex.Message)});";
            }
            ExecuteJavascript(reply);
        }
    }
}
