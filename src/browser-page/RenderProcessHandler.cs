/*
 * Runs in the CEF render process and gives page script two global objects on every new V8 context:
 * _LiveClient (get_web_port, publish, subscre, desubscre) and _Source (get_setting, register).
 * Subscriptions are kept per browser id and channel name as sets of script functions. publish
 * sends a request to the browser process, and a "live.client.publish.resp" reply is passed to
 * every function subscribed to that channel. get_setting and register store their function in the
 * shared CallbackContent under a new id and send the id to the browser process. An
 * "executeCallback" reply with that id and a JSON string parses the string in the main frame,
 * calls the stored function once and then drops it. When the main frame's context is released,
 * that browser's subscriptions are removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xilium.CefGlue;

namespace browser_page
{
    /// <summary>
    /// Shared by RenderProcessHandler and both _Source handlers: the counter issues callback ids
    /// (the first is 1, because it is incremented before use), and the map holds each pending
    /// function until its executeCallback reply arrives.
    /// </summary>
    class CallbackContent
    {
        internal int callbackId = 0;
        internal Dictionary<int, CefV8Value> callbackMaps = new Dictionary<int, CefV8Value>();
    }

    class RenderProcessHandler : CefRenderProcessHandler
    {
        /// <summary>
        /// Outer key is browser.Identifier, inner key is the channel name, and each set holds the
        /// subscribed script functions. The same instance is passed to the subscribe and
        /// unsubscribe handlers.
        /// </summary>
        readonly ConcurrentDictionary<int, ConcurrentDictionary<string, HashSet<CefV8Value>>> subscre_item_map;

        readonly CallbackContent callbackContent = new CallbackContent();

        internal RenderProcessHandler()
        {
            subscre_item_map = new ConcurrentDictionary<int, ConcurrentDictionary<string, HashSet<CefV8Value>>>();
        }

        protected override bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
        {
            // Reply to get_setting or register: argument 0 is the callback id and argument 1 is
            // JSON text for the result.
            if (message.Name == "executeCallback")
            {
                CefV8Context v8Context = browser.GetMainFrame().V8Context;
                var callId = message.Arguments.GetInt(0);
                // An unknown id, or one already used, leaves the message unhandled.
                if (!callbackContent.callbackMaps.ContainsKey(callId))
                {
                    return false;
                }
                string callbackElementInformation = message.Arguments.GetString(1);
                // Serializing turns the text into a quoted, escaped JavaScript string literal, so
                // the script only parses it: {"a":1} becomes JSON.parse("{\"a\":1}");.
                callbackElementInformation = System.Text.Json.JsonSerializer.Serialize(callbackElementInformation);
                var callback = callbackContent.callbackMaps[callId];
                var script = $"JSON.parse({callbackElementInformation});";
                // The context is entered before evaluating and calling, and exited after both,
                // because V8 values may only be used inside an entered context.
                v8Context.Enter();
                v8Context.TryEval(script, browser.GetMainFrame().Url, 0, out CefV8Value result, out CefV8Exception exception);
                callback.ExecuteFunction(null, new CefV8Value[] { result });
                v8Context.Exit();
                // Removing the entry after the call means each callback runs at most once.
                callbackContent.callbackMaps.Remove(callId);
                return true;
            }
            else if (message.Name == "live.client.publish.resp")
            {
                try
                {
                    var channelName = message.Arguments.GetString(0);
                    string execut_result = message.Arguments.GetString(1);
                    subscre_item_map.TryGetValue(browser.Identifier, out ConcurrentDictionary<string, HashSet<CefV8Value>> hs_map);
                    if (hs_map.TryGetValue(channelName, out HashSet<CefV8Value> hs))
                    {
                        var frameContext = browser.GetMainFrame().V8Context;
                        frameContext.Enter();
                        // ToList iterates over a copy, so a subscriber that changes the set while
                        // it runs, for example by calling desubscre, does not break the loop.
                        hs.ToList().ForEach(p =>
                        {
                            // Every subscriber gets the result as a single string argument.
                            p.ExecuteFunction(null, new CefV8Value[] { CefV8Value.CreateString(execut_result) });
                        });
                        frameContext.Exit();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"browser page error : {ex.Message}");
                    Console.WriteLine(ex.StackTrace);
                }
                // The message counts as handled even when an exception was caught and written to
                // the console.
                return true;
            }

            return false;
        }

        protected override void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
            // OnContextCreated fires for each frame's context. TryAdd keeps an existing map for
            // the browser, so a second context does not reset subscriptions made in the first.
            subscre_item_map.TryAdd(browser.Identifier, new ConcurrentDictionary<string, HashSet<CefV8Value>>());

            //注入客户端连接服务器端口
            CefV8Value global = context.GetGlobal();
            // New function objects are made for each context, but the subscribe handlers all share
            // subscre_item_map.
            CefV8Value liveClient = CefV8Value.CreateObject(null, null);
            var get_web_port = CefV8Value.CreateFunction("get_web_port", new GetWebServerPortHandler());
            var publish = CefV8Value.CreateFunction("publish", new PublishHadlaer());
            var subscre = CefV8Value.CreateFunction("subscre", new SubscreHadlaer(subscre_item_map));
            var desubscre = CefV8Value.CreateFunction("desubscre", new DeSubscreHadlaer(subscre_item_map));
            liveClient.SetValue("get_web_port", get_web_port, CefV8PropertyAttribute.None);
            liveClient.SetValue("publish", publish, CefV8PropertyAttribute.None);
            liveClient.SetValue("subscre", subscre, CefV8PropertyAttribute.None);
            liveClient.SetValue("desubscre", desubscre, CefV8PropertyAttribute.None);
            global.SetValue("_LiveClient", liveClient, CefV8PropertyAttribute.None);

            CefV8Value source = CefV8Value.CreateObject(null, null);
            // Both handlers share one CallbackContent across all browsers in this process, so
            // callback ids are unique process-wide.
            var getSetting = CefV8Value.CreateFunction("get_setting", new GetSourceSettingHadlaer(callbackContent));
            var register = CefV8Value.CreateFunction("register", new RegisterHadlaer(callbackContent));
            source.SetValue("get_setting", getSetting, CefV8PropertyAttribute.None);
            source.SetValue("register", register, CefV8PropertyAttribute.None);
            global.SetValue("_Source", source, CefV8PropertyAttribute.None);


            base.OnContextCreated(browser, frame, context);
        }

        protected override void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
            // Only the main frame's release removes the browser's subscriptions; releasing a child
            // frame's context keeps them.
            if (frame.IsMain)
            {
                subscre_item_map.TryRemove(browser.Identifier, out _);
            }
            base.OnContextReleased(browser, frame, context);
        }
    }

    /// <summary>
    /// Implements _Source.get_setting(callback): stores the callback under a new id and asks the
    /// browser process for the setting; the answer comes back as an executeCallback message.
    /// </summary>
    class GetSourceSettingHadlaer : CefV8Handler
    {
        readonly CallbackContent callbackContent;
        internal GetSourceSettingHadlaer(CallbackContent callbackContent)
        {
            this.callbackContent = callbackContent;
        }

        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            exception = null;
            // Script gets false unless the request is actually sent.
            returnValue = CefV8Value.CreateBool(false);
            if (name != "get_setting")
            {
                return false;
            }

            // Exactly one function argument is required. Any other call still returns true, so
            // script receives false and no exception.
            if (arguments.Length == 1 && arguments[0].IsFunction)
            {
                var callbackId = System.Threading.Interlocked.Increment(ref callbackContent.callbackId);
                callbackContent.callbackMaps.TryAdd(callbackId, arguments[0]);
                CefProcessMessage message = CefProcessMessage.Create(name);
                message.Arguments.SetInt(0, callbackId);
                var context = CefV8Context.GetCurrentContext();
                var browser = context.GetBrowser();
                // The message name equals the function name, "get_setting", and carries only the
                // id.
                browser.GetMainFrame().SendProcessMessage(CefProcessId.Browser, message);
                returnValue = CefV8Value.CreateBool(true);
            }

            return true;
        }
    }

    /// <summary>
    /// Implements _Source.register(container, callback): keeps the callback under a new id and
    /// sends the id and container string to the browser process in a "register" message.
    /// </summary>
    class RegisterHadlaer : CefV8Handler
    {
        readonly CallbackContent callbackContent;
        internal RegisterHadlaer(CallbackContent callbackContent)
        {
            this.callbackContent = callbackContent;
        }

        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            exception = null;
            returnValue = CefV8Value.CreateBool(false);
            if (name != "register")
            {
                return false;
            }

            // The call is accepted only with two arguments, a string and then a function.
            // Otherwise script gets false without an exception.
            if (arguments.Length == 2 && arguments[0].IsString && arguments[1].IsFunction)
            {
                var callbackId = System.Threading.Interlocked.Increment(ref callbackContent.callbackId);
                callbackContent.callbackMaps.TryAdd(callbackId, arguments[1]);
                var container = arguments[0].GetStringValue();
                CefProcessMessage message = CefProcessMessage.Create(name);
                message.Arguments.SetInt(0, callbackId);
                message.Arguments.SetString(1, container);
                var context = CefV8Context.GetCurrentContext();
                var browser = context.GetBrowser();
                browser.GetMainFrame().SendProcessMessage(CefProcessId.Browser, message);

                returnValue = CefV8Value.CreateBool(true);
            }

            return true;
        }
    }

    /// <summary>
    /// 获取Web服务端口
    /// </summary>
    class GetWebServerPortHandler : CefV8Handler
    {
        /// <summary>
        /// Reads the __LANLERIX__WEB_PORT__ environment variable on each call: "8080" returns 8080,
        /// while a missing, empty, negative or non-numeric value returns undefined.
        /// </summary>
        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            exception = null;
            returnValue = CefV8Value.CreateUndefined();
            if (name != "get_web_port")
            {
                return false;
            }

            uint web_port = 0;
            if (uint.TryParse(Environment.GetEnvironmentVariable("__LANLERIX__WEB_PORT__"), out web_port))
            {
                returnValue = CefV8Value.CreateUInt(web_port);
            }

            return true;
        }
    }

    /// <summary>
    /// 取消订阅
    /// </summary>
    class DeSubscreHadlaer : CefV8Handler
    {
        readonly ConcurrentDictionary<int, ConcurrentDictionary<string, HashSet<CefV8Value>>> subscre_item_map;
        public DeSubscreHadlaer(ConcurrentDictionary<int, ConcurrentDictionary<string, HashSet<CefV8Value>>> subscre_item_map)
        {
            this.subscre_item_map = subscre_item_map;
        }

        /// <summary>
        /// Requires exactly (string channel, function); otherwise it sets an exception message and
        /// returns false.
        /// </summary>
        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            if (arguments.Length != 2 || !arguments[0].IsString || !arguments[1].IsFunction)
            {
                exception = "参数不正确";
                returnValue = CefV8Value.CreateBool(false);
                return false;
            }
            var eventName = arguments[0].GetStringValue();
            if (string.IsNullOrEmpty(eventName))
            {
                exception = "消息名称不能为空";
                returnValue = CefV8Value.CreateBool(false);
                return false;
            }

            var call_back = arguments[1];

            CefBrowser browser = CefV8Context.GetCurrentContext().GetBrowser();
            if (!subscre_item_map.TryGetValue(browser.Identifier, out ConcurrentDictionary<string, HashSet<CefV8Value>> hs_map))
            {
                exception = "浏览器不存在";
                returnValue = CefV8Value.CreateBool(false);
                return false;
            }
            // GetOrAdd creates an empty set even when the channel was never subscribed, so
            // unsubscribing an unknown channel still succeeds.
            var hs = hs_map.GetOrAdd(eventName, (key) => new HashSet<CefV8Value>());
            // IsSame compares the underlying script function, because each call can give a
            // different CefV8Value wrapper for the same function. Only the first match is removed;
            // subscre never stores duplicates, so one is enough.
            var exsit = hs.Where(p => p.IsSame(call_back)).FirstOrDefault();
            if (exsit != null)
            {
                hs.Remove(exsit);
            }

            returnValue = CefV8Value.CreateBool(true);
            exception = null;

            return true;
        }
    }

    /// <summary>
    /// 订阅
    /// </summary>
    class SubscreHadlaer : CefV8Handler
    {
        readonly ConcurrentDictionary<int, ConcurrentDictionary<string, HashSet<CefV8Value>>> subscre_item_map;
        public SubscreHadlaer(ConcurrentDictionary<int, ConcurrentDictionary<string, HashSet<CefV8Value>>> subscre_item_map)
        {
            this.subscre_item_map = subscre_item_map;
        }
        /// <summary>
        /// Uses the same argument checks as DeSubscreHadlaer: two arguments, a non-empty channel
        /// string and a function.
        /// </summary>
        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            if (arguments.Length != 2 || !arguments[0].IsString || !arguments[1].IsFunction)
            {
                exception = "参数不正确";
                returnValue = CefV8Value.CreateBool(false);
                return false;
            }
            var eventName = arguments[0].GetStringValue();
            if (string.IsNullOrEmpty(eventName))
            {
                exception = "参数不正确";
                returnValue = CefV8Value.CreateBool(false);
                return false;
            }

            var call_back = arguments[1];

            CefBrowser browser = CefV8Context.GetCurrentContext().GetBrowser();
            if (!subscre_item_map.TryGetValue(browser.Identifier, out ConcurrentDictionary<string, HashSet<CefV8Value>> hs_map))
            {
                exception = "浏览器不存在";
                returnValue = CefV8Value.CreateBool(false);
                return false;
            }
            var hs = hs_map.GetOrAdd(eventName, (key) => new HashSet<CefV8Value>());
            // Subscribing the same function twice to one channel is a no-op that still returns
            // true.
            var exsit = hs.Where(p => p.IsSame(call_back)).FirstOrDefault();
            if (exsit == null)
            {
                hs.Add(call_back);
            }

            returnValue = CefV8Value.CreateBool(true);
            exception = null;
            return true;

        }
    }

    /// <summary>
    /// 发布消息
    /// </summary>
    class PublishHadlaer : CefV8Handler
    {
        /// <summary>
        /// The first argument is the channel name. An optional second string argument is the
        /// payload, and it must be a JSON object.
        /// </summary>
        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            if (arguments.Length == 0 || !arguments[0].IsString)
            {
                exception = "参数不正确";
                returnValue = CefV8Value.CreateBool(false);
                return false;
            }
            var eventName = arguments[0].GetStringValue();
            if (string.IsNullOrEmpty(eventName))
            {
                exception = "消息名称不能为空";
                returnValue = CefV8Value.CreateBool(false);
                return false;
            }
            // 有附属数据则解析
            string paramStr = arguments.Length >= 2 && arguments[1].IsString ? arguments[1].GetStringValue().Trim() : string.Empty;
            if (!string.IsNullOrEmpty(paramStr))
            {
                var jsonData = System.Text.Encoding.UTF8.GetBytes(paramStr);
                var json = new System.Text.Json.Utf8JsonReader(jsonData);
                bool isObject;
                try
                {
                    // Only an object root passes: '{"a":1}' is accepted, while '[1]', '5' or
                    // malformed text is rejected. Malformed input throws JsonException, which the
                    // catch below turns into false.
                    isObject = System.Text.Json.JsonDocument.TryParseValue(ref json, out System.Text.Json.JsonDocument jDoc) && jDoc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object;
                }
                catch (System.Text.Json.JsonException)
                {
                    isObject = false;
                }
                if (!isObject)
                {
                    exception = "参数不正确,给定的参数无法转成JSON对象";
                    returnValue = CefV8Value.CreateBool(false);
                    return false;
                }
            }
            // The payload goes in argument 1 only when present. Replies come back to
            // OnProcessMessageReceived as "live.client.publish.resp" and are matched by channel
            // name.
            CefProcessMessage message = CefProcessMessage.Create("live.client.publish.req");
            message.Arguments.SetString(0, eventName);
            if (!string.IsNullOrEmpty(paramStr))
            {
                message.Arguments.SetString(1, paramStr);
            }
            // _LiveClient.publish推送给客户端
            var context = CefV8Context.GetCurrentContext();
            var browser = context.GetBrowser();
            browser.GetMainFrame().SendProcessMessage(CefProcessId.Browser, message);

            returnValue = CefV8Value.CreateBool(true);
            exception = null;
            return true;
        }
    }
}
