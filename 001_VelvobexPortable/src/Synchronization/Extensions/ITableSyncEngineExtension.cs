namespace Velvobex.Portable.Synchronization.Extensions
{
    /// <summary>
    /// Event interface to customize an existing synchronization table or to add a custom before- or after-process.
    /// </summary>
    /// <remarks>
    /// WARNING: This extension relies on the sync engine being able to reference the current SqlConnection and all associated filter state.  If you are using responsive filtering,
    /// for instance filtering which responds to a value set by the current customers data it can leave the state in a broken state.  If you need to do this casually then make sure
    /// that when the state goes from dirty to clean you resynch or reload the state to avoid retaining filter state across an attempt to resync.
    /// </remarks>
    public interface ITableSyncEngineExtension
    {
        /// <summary>
        /// Method to run before or after the synchronize attempt.
        /// </summary>
        /// <param name="syncEngine">Current sync engine attempting to inhale the provided ExtentionTable.</param>
        void TableSync(SyncEngine syncEngine);

        /// <summary>
        /// Name of table that should have the extension logic executed against it in lieu of the default logic.
        /// </summary>
        /// <remarks>
        /// It is expected that if a table already exists that it also creates a file Synchronization\Tables\[TableName].xml which matches the sync table xml format.  This way the
        /// extension will process logic helpfully rather than pushing up the SystemData user.  Doing this should maintain the same level of intergity bettween both platforms.
        /// </remarks>
        string TableName { get; }
    }
}
