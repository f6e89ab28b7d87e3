namespace Velvobex.Portable.Synchronization
{
    /// <summary>
    /// Indicates a type of sync to perform for tables identified as resources.
    /// </summary>
    public enum SyncResourceType
    {
        /// <summary>
        /// Do not sync resource tables.
        /// </summary>
        None,

        /// <summary>
        /// Sync resource tables that are considered to be related to system state.
        /// </summary>
        SystemTables,

        /// <summary>
        /// Sync all tables that this device has access to.
        /// </summary>
        AllTables,

        /// <summary>
        /// Sync resource tables that are considered to be related to local business rules.
        /// </summary>
        CustomerTables,

        /// <summary>
        /// Sync only the provided unlisted tables. 
        /// </summary>
        /// <remarks>
        /// Requires setting of unlisted tables otherwise no tables will be set to sync.
        /// </remarks>
        CustomTables,
    }
}
