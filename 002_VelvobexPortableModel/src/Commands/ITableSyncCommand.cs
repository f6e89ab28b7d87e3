namespace Velvobex.Portable.Model.Commands
{
    /// <summary>
    /// A command run while tables synchronise.
    /// </summary>
    public interface ITableSyncCommand : ISyncCommand
    {
    }
}
