// Stand-in for Xilium.CefGlue and the CEF runtime: a renderer subprocess with one browser whose page runs on Jint,
// and the client's browser process as standard input and output, one JSON array a message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Jint;
using Jint.Runtime;

namespace Xilium.CefGlue
{
    public static class CefRuntime
    {
        /// <summary>
        /// Does nothing in this stub, whereas CefGlue's Load loads and checks the native CEF
        /// library and can throw when it is missing or of another version.
        /// </summary>
        public static void Load()
        {
        }

        /// <summary>
        /// The stub ignores windowsSandboxInfo and, for a renderer, runs the page file named by
        /// --url on Jint, then handles one message per line of standard input until input ends,
        /// instead of starting CEF's own subprocess.
        /// </summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp application, IntPtr windowsSandboxInfo)
        {
            var commandLine = new CefCommandLine(args.Args);
            var processType = commandLine.GetSwitchValue("type");
            if (processType == null)
            {
                return -1;
            }
            application.OnBeforeCommandLineProcessing(processType, commandLine);
            if (processType != "renderer")
            {
                return 0;
            }

            var handler = application.GetRenderProcessHandler();
            var url = commandLine.GetSwitchValue("url");
            var browser = new CefBrowser(1);
            var context = new CefV8Context(new Engine(), browser);
            var frame = browser.MainFrame = new CefFrame(url, context);

            context.Enter();
            handler.OnContextCreated(browser, frame, context);
            try
            {
                context.Engine.Execute(File.ReadAllText(url), url);
            }
            catch (JavaScriptException ex)
            {
                Console.Error.WriteLine($"Uncaught {ex.Message}");
            }
            context.Exit();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                handler.OnProcessMessageReceived(browser, frame, CefProcessId.Browser, CefProcessMessage.FromJson(line));
            }

            context.Enter();
            handler.OnContextReleased(browser, frame, context);
            context.Exit();
            return 0;
        }
    }

    public sealed class CefMainArgs
    {
        public CefMainArgs(string[] args)
        {
            Args = args;
        }

        internal string[] Args { get; }
    }

    public sealed class CefCommandLine
    {
        private readonly Dictionary<string, string> switches = new Dictionary<string, string>();

        internal CefCommandLine(string[] args)
        {
            foreach (var arg in args.Where(a => a.StartsWith("--")))
            {
                var parts = arg.Substring(2).Split('=', 2);
                switches[parts[0]] = parts.Length > 1 ? parts[1] : string.Empty;
            }
        }

        internal string GetSwitchValue(string name)
        {
            return switches.TryGetValue(name, out var value) ? value : null;
        }

        public void AppendSwitch(string name, string value)
        {
            switches[name] = value;
        }
    }

    public abstract class CefApp
    {
        protected internal virtual void OnBeforeCommandLineProcessing(string processType, CefCommandLine commandLine)
        {
        }

        protected internal virtual CefBrowserProcessHandler GetBrowserProcessHandler()
        {
            return null;
        }

        protected internal virtual CefRenderProcessHandler GetRenderProcessHandler()
        {
            return null;
        }
    }

    public abstract class CefBrowserProcessHandler
    {
        protected internal virtual void OnBeforeChildProcessLaunch(CefCommandLine commandLine)
        {
        }
    }

    public abstract class CefRenderProcessHandler
    {
        protected internal virtual void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
        }

        protected internal virtual void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context)
        {
        }

        protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
        {
            return false;
        }
    }

    public sealed class CefBrowser
    {
        internal CefBrowser(int identifier)
        {
            Identifier = identifier;
        }

        public int Identifier { get; }

        internal CefFrame MainFrame { get; set; }

        public CefFrame GetMainFrame()
        {
            return MainFrame;
        }
    }

    public sealed class CefFrame
    {
        internal CefFrame(string url, CefV8Context context)
        {
            Url = url;
            V8Context = context;
        }

        public string Url { get; }

        // The stand-in's browser has one frame, its main frame.
        public bool IsMain => true;

        public CefV8Context V8Context { get; }

        /// <summary>
        /// The target process is ignored in this stub: the message is written as one JSON line to
        /// standard output rather than routed by CEF to the browser process.
        /// </summary>
        public void SendProcessMessage(CefProcessId targetProcess, CefProcessMessage message)
        {
            Console.WriteLine(message.ToJson());
        }
    }

    public enum CefProcessId
    {
        Browser,
    }

    public sealed class CefProcessMessage
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private CefProcessMessage(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public CefListValue Arguments { get; } = new CefListValue();

        public static CefProcessMessage Create(string name)
        {
            return new CefProcessMessage(name);
        }

        internal static CefProcessMessage FromJson(string line)
        {
            var items = JsonDocument.Parse(line).RootElement.EnumerateArray().ToList();
            var message = Create(items[0].GetString());
            for (var i = 1; i < items.Count; i++)
            {
                message.Arguments.Values.Add(items[i].ValueKind == JsonValueKind.Number ? items[i].GetInt32() : items[i].GetString());
            }
            return message;
        }

        internal string ToJson()
        {
            return JsonSerializer.Serialize(Arguments.Values.Prepend(Name), JsonOptions);
        }
    }

    public sealed class CefListValue
    {
        internal List<object> Values { get; } = new List<object>();

        public int GetInt(int index)
        {
            return (int)Values[index];
        }

        public string GetString(int index)
        {
            return (string)Values[index];
        }

        public bool SetInt(int index, int value)
        {
            return Set(index, value);
        }

        public bool SetString(int index, string value)
        {
            return Set(index, value);
        }

        private bool Set(int index, object value)
        {
            while (Values.Count <= index)
            {
                Values.Add(null);
            }
            Values[index] = value;
            return true;
        }
    }
}
