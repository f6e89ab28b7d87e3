/*
 * Base for sync commands that run the command's data as a script through the engine from the
 * snippet repository; nothing runs when no engine is available or the data is blank.
 */
using Autofac;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.Model.Commands
{
    public abstract class ExecuteScriptCommand
    {
        private ILifetimeScope lifetimeScope;

        protected ExecuteScriptCommand(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        public void Execute(string data)
        {
            var scriptEngine = lifetimeScope.Resolve<ISnippetRepository>().GetScriptEngine();
            if (scriptEngine != null)
            {
                if (!string.IsNullOrWhiteSpace(data))
                {
                    scriptEngine.Run(data);
                }
            }
        }
    }
}
