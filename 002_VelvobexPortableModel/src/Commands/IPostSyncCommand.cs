namespace Velvobex.Portable.Model.Commands
{
    /// <summary>
    /// A command run after a synchronisation.
    /// </summary>
    public interface IPostSyncCommand : ISyncCommand
    {
    }
}
