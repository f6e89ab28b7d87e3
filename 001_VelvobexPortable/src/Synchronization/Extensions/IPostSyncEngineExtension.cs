namespace Velvobex.Portable.Synchronization.Extensions
{
    /// <summary>
    /// Provides a hook into the operations of a sync engine after sync operations have completed locally.
    /// </summary>
    /// <remarks>
    /// Instantiation of the extension is managed by the configuration loader.  If you need to run and uising loop you must consider
    /// this constraint.  For instnace loading other extensions or creating an entity loader.
    /// </remarks>
    public interface IPostSyncEngineExtension
    {
        /// <summary>
        /// Provides a hook after the sync engine has completed sync operations locally.
        /// </summary>
        /// <param name="syncEngine">Current sync engine providing hook.</param>
        void PostSync(SyncEngine syncEngine);
    }
}
