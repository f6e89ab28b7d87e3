/*
 * Declares a JavaScript engine wrapper built on Jint types: scripts run from a string, a char
 * array or a reader, parameters and delegates are bound by name, and functions are called by name
 * or as a JsFunction, either directly or as a Task. The binding and debug-mode setters return the
 * engine, so these calls can be chained. Breakpoints and the Step and Break events carry
 * DebugInformation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Jint.Debugger;
using Jint.Expressions;
using Jint.Native;

namespace Velvobex.Portable.Script
{
    public interface IScriptEngine
    {
        event EventHandler<DebugInformation> Step;
        event EventHandler<DebugInformation> Break;
        List<BreakPoint> BreakPoints { get; }
        IScriptEngine SetDebugMode(bool debugMode);
        bool IsDebugging { get; }
        object Run(string script);
        object Run(char[] script);
        object Run(TextReader reader);
        /// <summary>
        /// Only the reader and string overloads take the unwrap flag.
        /// </summary>
        object Run(TextReader reader, bool unwrap);
        object Run(string script, bool unwrap);
        IScriptEngine SetParameter(string name, object value);
        IScriptEngine SetParameter(string name, double value);
        IScriptEngine SetParameter(string name, string value);
        IScriptEngine SetParameter(string name, int value);
        IScriptEngine SetParameter(string name, bool value);
        IScriptEngine SetParameter(string name, DateTime value);
        bool HasFunction(string name);
        object CallFunction(JsFunction function, params object[] args);
        object CallFunction(string name, params object[] args);
        object CallFunctionWithScope(JsFunction function, object that, params object[] args);
        IScriptEngine SetFunction(string name, Delegate function);
        IJintVisitor GetVisitor();
        Task<object> CallFunctionAsync(JsFunction function, params object[] args);
        Task<object> CallFunctionAsync(string name, params object[] args);
    }
}
