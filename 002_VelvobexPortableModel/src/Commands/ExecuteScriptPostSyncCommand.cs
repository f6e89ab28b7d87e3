/*
 * Two thin subclasses register the same script-running behaviour under the post-sync and
 * table-sync command interfaces; neither adds logic of its own.
 */
using Autofac;

namespace Velvobex.Portable.Model.Commands
{
    public class ExecuteScriptPostSyncCommand : ExecuteScriptCommand, IPostSyncCommand
    {
        public ExecuteScriptPostSyncCommand(ILifetimeScope lifetimeScope) : base(lifetimeScope) { }
    }

    public class ExecuteScriptPreSyncCommand : ExecuteScriptCommand, ITableSyncCommand
    {
        public ExecuteScriptPreSyncCommand(ILifetimeScope lifetimeScope) : base(lifetimeScope) { }
    }
}
