// Stands in for the old Jint 0.9 API (Jint.JintEngine); the work is handed to Jint 4.18.0.
extern alias JintNew;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Jint.Debugger;
using Jint.Expressions;
using Jint.Native;
using JintNew::Jint;
using JintNew::Jint.Native.Object;
using JintNew::Jint.Runtime.Interop;
using Velvobex.Portable.Script;
using JsValue = JintNew::Jint.Native.JsValue;

namespace Jint
{
    /// <summary>
    /// One Jint 4 engine behind the old API. Every access goes through one lock, as the engine is shared across
    /// threads.
    /// </summary>
    public partial class JintEngine : IScriptEngine
    {
        private static readonly ScriptParsingOptions ParsingOptions = new ScriptParsingOptions { AllowReturnOutsideFunction = true };
        private readonly object _lock = new object();
        private readonly Engine _engine;
        // script objects handed to the CLR as ExpandoObject, so that JsObject parameters get the object itself
        private readonly ConditionalWeakTable<ExpandoObject, ObjectInstance> _sources = new ConditionalWeakTable<ExpandoObject, ObjectInstance>();
        private bool _debugMode;

        public JintEngine()
        {
            _engine = new Engine(options =>
            {
                options.AllowClr();
                options.AddObjectConverter(new InstanceConverter());
                options.SetTypeConverter(engine => new InstanceTypeConverter(engine, _sources));
                options.Interop.CreateClrObject = source =>
                {
                    var expando = new ExpandoObject();
                    _sources.Add(expando, source);
                    return expando;
                };
            });
            AddNamespaces();
        }

        partial void AddNamespaces();

#pragma warning disable 67
        /// <summary>
        /// Neither event is ever raised here and BreakPoints is never read, unlike Jint 0.9, which
        /// raised Step and Break while running in debug mode.
        /// </summary>
        public event EventHandler<DebugInformation> Step;
        public event EventHandler<DebugInformation> Break;
#pragma warning restore 67

        public List<BreakPoint> BreakPoints { get; } = new List<BreakPoint>();

        public bool IsDebugging => _debugMode;

        public IScriptEngine SetDebugMode(bool debugMode)
        {
            // Only the flag is stored; unlike Jint 0.9, debug mode changes nothing in how scripts
            // run here.
            _debugMode = debugMode;
            return this;
        }

        public IJintVisitor GetVisitor()
        {
            throw new NotSupportedException();
        }

        public object Run(string script)
        {
            return Run(script, true);
        }

        public object Run(char[] script)
        {
            return Run(new string(script), true);
        }

        public object Run(TextReader reader)
        {
            return Run(reader.ReadToEnd(), true);
        }

        public object Run(TextReader reader, bool unwrap)
        {
            return Run(reader.ReadToEnd(), unwrap);
        }

        /// <summary>
        /// A top-level return gives the script's result; without one, the value of the last statement.
        /// </summary>
        public object Run(string script, bool unwrap)
        {
            lock (_lock)
            {
                var result = _engine.Evaluate(script, ParsingOptions);
                return unwrap ? ToClr(result) : JsInstance.Wrap(result);
            }
        }

        public IScriptEngine SetParameter(string name, object value)
        {
            lock (_lock)
                _engine.SetValue(name, value);
            return this;
        }

        public IScriptEngine SetParameter(string name, double value)
        {
            return SetParameter(name, (object) value);
        }

        public IScriptEngine SetParameter(string name, string value)
        {
            return SetParameter(name, (object) value);
        }

        public IScriptEngine SetParameter(string name, int value)
        {
            return SetParameter(name, (object) value);
        }

        public IScriptEngine SetParameter(string name, bool value)
        {
            return SetParameter(name, (object) value);
        }

        public IScriptEngine SetParameter(string name, DateTime value)
        {
            return SetParameter(name, (object) value);
        }

        public IScriptEngine SetFunction(string name, Delegate function)
        {
            return SetParameter(name, function);
        }

        public bool HasFunction(string name)
        {
            lock (_lock)
                return Find(name, out _) is JintNew::Jint.Native.Function.Function;
        }

        /// <summary>
        /// Calls a function by its dotted path from the global object, with the object that holds it as this.
        /// </summary>
        public object CallFunction(string name, params object[] args)
        {
            lock (_lock)
            {
                var function = Find(name, out var owner);
                if (!(function is JintNew::Jint.Native.Function.Function))
                    throw new ArgumentException("No function " + name, nameof(name));
                return ToClr(_engine.Invoke(function, owner, args));
            }
        }

        public object CallFunction(JsFunction function, params object[] args)
        {
            lock (_lock)
                return ToClr(_engine.Invoke(function.JsValue, args));
        }

        public object CallFunctionWithScope(JsFunction function, object that, params object[] args)
        {
            lock (_lock)
                return ToClr(_engine.Invoke(function.JsValue, that, args));
        }

        public Task<object> CallFunctionAsync(JsFunction function, params object[] args)
        {
            return Task.Run(() => CallFunction(function, args));
        }

        public Task<object> CallFunctionAsync(string name, params object[] args)
        {
            return Task.Run(() => CallFunction(name, args));
        }

        private JsValue Find(string name, out JsValue owner)
        {
            owner = JsValue.Undefined;
            JsValue value = _engine.Global;
            foreach (var part in name.Split('.'))
            {
                if (!(value is ObjectInstance obj))
                    return JsValue.Undefined;
                owner = value;
                value = obj.Get(part);
            }
            return value;
        }

        /// <summary>
        /// Numbers, strings and booleans become CLR values, CLR objects come back as themselves, undefined as
        /// JsUndefined, and script objects, arrays and functions as the JsObject wrappers.
        /// </summary>
        internal static object ToClr(JsValue value)
        {
            if (value.IsNull())
                return null;
            if (value is IObjectWrapper wrapper)
                return wrapper.Target;
            if (value.IsUndefined() || value is ObjectInstance)
                return JsInstance.Wrap(value);
            return value.ToObject();
        }

        private class InstanceConverter : IObjectConverter
        {
            public bool TryConvert(Engine engine, object value, out JsValue result)
            {
                result = (value as JsInstance)?.JsValue;
                return result != null;
            }
        }

        /// <summary>
        /// CLR parameters and properties typed object or as a JsInstance get the wrappers, as ToClr gives them.
        /// </summary>
        private class InstanceTypeConverter : DefaultTypeConverter
        {
            private readonly ConditionalWeakTable<ExpandoObject, ObjectInstance> _sources;

            public InstanceTypeConverter(Engine engine, ConditionalWeakTable<ExpandoObject, ObjectInstance> sources)
                : base(engine)
            {
                _sources = sources;
            }

            public override object Convert(object value, Type type, IFormatProvider formatProvider)
            {
                return TryWrap(value, type, out var result) ? result : base.Convert(value, type, formatProvider);
            }

            public override bool TryConvert(object value, Type type, IFormatProvider formatProvider, out object converted)
            {
                return TryWrap(value, type, out converted) || base.TryConvert(value, type, formatProvider, out converted);
            }

            private bool TryWrap(object value, Type type, out object result)
            {
                result = null;
                JsValue source = null;
                if (value is Delegate function && function.Target is JintNew::Jint.Native.Function.Function)
                    source = (JsValue) function.Target;
                else if (value is ExpandoObject expando && _sources.TryGetValue(expando, out var obj))
                    source = obj;
                if (source == null || !(type == typeof(object) || typeof(JsInstance).IsAssignableFrom(type)))
                    return false;
                result = JsInstance.Wrap(source);
                return type.IsInstanceOfType(result);
            }
        }
    }
}
