// Stand-in for Xilium.CefGlue's V8 types and CEF's V8 engine: values, contexts and handlers run on Jint.
using System;
using System.Collections.Generic;
using System.Linq;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace Xilium.CefGlue
{
    public sealed class CefV8Context
    {
        private static readonly Stack<CefV8Context> Entered = new Stack<CefV8Context>();

        private readonly CefBrowser browser;

        internal CefV8Context(Engine engine, CefBrowser browser)
        {
            Engine = engine;
            this.browser = browser;
        }

        internal Engine Engine { get; }

        public static CefV8Context GetCurrentContext()
        {
            return Entered.Peek();
        }

        public CefBrowser GetBrowser()
        {
            return browser;
        }

        public CefV8Value GetGlobal()
        {
            return new CefV8Value(Engine.Global);
        }

        public bool Enter()
        {
            Entered.Push(this);
            return true;
        }

        public bool Exit()
        {
            Entered.Pop();
            return true;
        }

        /// <summary>
        /// startLine is ignored in this stub, while CEF uses it to number the script's lines in
        /// errors.
        /// </summary>
        public bool TryEval(string code, string scriptUrl, int startLine, out CefV8Value returnValue, out CefV8Exception exception)
        {
            try
            {
                returnValue = new CefV8Value(Engine.Evaluate(code, scriptUrl));
                exception = null;
                return true;
            }
            catch (JavaScriptException ex)
            {
                returnValue = null;
                exception = new CefV8Exception(ex.Message);
                return false;
            }
        }
    }

    public sealed class CefV8Exception
    {
        internal CefV8Exception(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public enum CefV8PropertyAttribute
    {
        None = 0,
    }

    public abstract class CefV8Accessor
    {
    }

    public abstract class CefV8Interceptor
    {
    }

    public abstract class CefV8Handler
    {
        protected internal abstract bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception);
    }

    public sealed class CefV8Value
    {
        private readonly JsValue value;

        internal CefV8Value(JsValue value)
        {
            this.value = value;
        }

        public bool IsFunction => value is Function;

        public bool IsString => value.IsString();

        /// <summary>
        /// The accessor and interceptor are ignored in this stub, while CEF uses them for property
        /// access on the new object.
        /// </summary>
        public static CefV8Value CreateObject(CefV8Accessor accessor, CefV8Interceptor interceptor)
        {
            return new CefV8Value(new JsObject(CefV8Context.GetCurrentContext().Engine));
        }

        public static CefV8Value CreateFunction(string name, CefV8Handler handler)
        {
            var engine = CefV8Context.GetCurrentContext().Engine;
            return new CefV8Value(new ClrFunction(engine, name, (thisObj, arguments) =>
            {
                if (!handler.Execute(name, new CefV8Value(thisObj), arguments.Select(a => new CefV8Value(a)).ToArray(), out CefV8Value returnValue, out string exception))
                {
                    return JsValue.Undefined;
                }
                if (exception != null)
                {
                    throw new JavaScriptException(engine.Intrinsics.Error, exception);
                }
                return returnValue?.value ?? JsValue.Undefined;
            }));
        }

        public static CefV8Value CreateString(string value)
        {
            return new CefV8Value(new JsString(value));
        }

        public static CefV8Value CreateBool(bool value)
        {
            return new CefV8Value(value ? JsBoolean.True : JsBoolean.False);
        }

        public static CefV8Value CreateUInt(uint value)
        {
            return new CefV8Value(new JsNumber(value));
        }

        public static CefV8Value CreateUndefined()
        {
            return new CefV8Value(JsValue.Undefined);
        }

        public string GetStringValue()
        {
            return value.AsString();
        }

        /// <summary>
        /// The attribute is ignored in this stub, unlike CEF, which applies it as the property's
        /// read-only, non-enumerable or non-deletable flags.
        /// </summary>
        public bool SetValue(string key, CefV8Value value, CefV8PropertyAttribute attribute)
        {
            return this.value.AsObject().Set(key, value.value);
        }

        public bool IsSame(CefV8Value that)
        {
            return ReferenceEquals(value, that.value);
        }

        public CefV8Value ExecuteFunction(CefV8Value obj, CefV8Value[] arguments)
        {
            var engine = CefV8Context.GetCurrentContext().Engine;
            try
            {
                return new CefV8Value(engine.Call(value, obj?.value ?? JsValue.Undefined, arguments.Select(a => a.value).ToArray()));
            }
            catch (JavaScriptException ex)
            {
                Console.Error.WriteLine($"Uncaught {ex.Message}");
                return null;
            }
        }
    }
}
