namespace Velvobex.Portable.Synchronization
{
    /// <summary>
    /// Stored values are 0, 10, 20, 30 and 50, so casting a small number such as 1 gives no named
    /// member.
    /// </summary>
    public enum SyncState
    {
        /// <summary>
        /// The current device state is unknown. Usually would mean that there was a mistake attempting to set the value.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Device has not had any issues in sync operations.
        /// </summary>
        Healthy = 10,

        /// <summary>
        /// Device is waiting for the next sync opportunity.
        /// </summary>
        QueuedForSync = 20,

        /// <summary>
        /// Device is currently in the middle of performing a sync operation.
        /// </summary>
        Syncing = 30,

        /// <summary>
        /// Device has reported issues with performing sync operations.
        /// </summary>
        Critical = 50,

        /// <summary>
        /// The table was reset by the server and must be downloaded again.
        /// </summary>
        Reset = 60,
    }
}
