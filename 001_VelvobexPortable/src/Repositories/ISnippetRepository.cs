/*
 * Declares a resettable source of script and UI text and of script engines, adding an OnReset
 * event to IResettable.
 */
using System;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Script;

namespace Velvobex.Portable.Repositories
{
    public interface ISnippetRepository : IResettable
    {
        event EventHandler<EventArgs> OnReset;
        string GetScript();
        string GetUI();
        IScriptEngine GetScriptEngine();
        IScriptEngine GetScriptEngineForResource(string[] paths);
        void EnsureLoaded();
    }
}
