using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using System;

namespace Velvobex.Portable.Synchronization
{
    /// <summary>
    /// Server specific provider for sync operations.
    /// </summary>
    public interface IServerSyncProvider
    {
        /// <summary>
        /// Gets a value indicating whether the requested sync operation is authorized.
        /// </summary>
        /// <param name="syncInfo">
        /// Sync info containing the customer id, device id, and user id of the device.
        /// </param>
        /// <returns>True if authorized, false otherwise.</returns>
        bool IsAuthorized(SyncInfo syncInfo);

        /// <summary>
        /// Gets a value representing the additional behavior options of this device, such as forcing a system or customer sync.
        /// </summary>
        /// <param name="syncInfo">
        /// Sync info containing the customer id, device id, and user id of the device.
        /// </param>
        /// <returns>The options for the calling device.</returns>
        SyncOptions GetDeviceFlags(SyncDeviceInfo syncInfo);

        /// <summary>
        /// Gets the current version of the sync database schema.
        /// </summary>
        /// <param name="syncInfo">
        /// Sync info containing the customer id, device id, and user id of the device.
        /// </param>
        /// <returns>The sync database schema.</returns>
        SyncSchema GetSchema(SyncInfo syncInfo);

        /// <summary>
        /// Prepares a sync operation based on client state data.
        /// </summary>
        /// <param name="data">Sync state of the client's previously synced tables.</param>
        /// <returns>Results of the data preparation.</returns>
        SyncResponse[] PrepareSync(SyncData[] data);

        /// <summary>
        /// Prepares a sync operation based on client state data.
        /// </summary>
        /// <param name="data">Sync state of the client's previously synced tables.</param>
        /// <returns>Results of the data preparation.</returns>
        SyncResponse PrepareSyncV2(SyncData data);

        /// <summary>
        /// Prepares a sync operation for temporary tables that only flow one direction.
        /// </summary>
        /// <remarks>
        /// This should only be used for client to server updates.  All tables will be considered new, all rows will be uploaded. 
        /// Conflicts with server data is not resolved and server copies lose.  All existing server rows will be removed.
        /// </remarks>
        /// <param name="data">Sync state of the client's previously synced tables.</param>
        /// <returns>Results of the data preparation.</returns>
        SyncResponse[] PrepareTempSync(SyncTempData[] data);

        /// <summary>
        /// Reviews ingested client changes and invokes any localized server processing hooks.
        /// </summary>
        /// <param name="syncInfo">Information about the active client synchronizing against the server.</param>
        void ProcessChangesFromClient(SyncInfo syncInfo);

        /// <summary>
        /// Gets a batch of data to be synced in the current batch operation.
        /// </summary>
        /// <remarks>Will look into prepared batches first.</remarks>
        /// <param name="identifier">Batch identifier.</param>
        /// <param name="tableName">Name of the table containing the batch data.</param>
        /// <param name="batchIndex">Which batch is being requested.</param>
        /// <returns>Batch of data.</returns>
        SyncBatch GetBatch(Guid identifier, string tableName, int batchIndex);

        /// <summary>
        /// Stores a batch of data that is preparing to be synced that will be used in a later batch operation.
        /// </summary>
        /// <param name="batch">Batch containing data to be synced.</param>
        /// <param name="contentLength">The contentLength of the batch in Mbs or null if no incoming data.</param>
        void StoreBatch(SyncBatch batch, long? contentLength);

        /// <summary>
        /// Provisions a device for sync operations.
        /// </summary>
        /// <param name="reference">Provisioning code.</param>
        /// <param name="deviceInfo">Device information.</param>
        /// <returns>Identifier for the device in later sync operations.</returns>
        string Provision(string reference, BaseDeviceInfo deviceInfo);

        /// <summary>
        /// Hook provided for sync start.
        /// </summary>
        /// <param name="syncInfo">Information about the current sync request.</param>
        /// <param name="ipAddress">IP Address from the incoming requiest</param>
        SyncOptions Started(SyncInfo syncInfo, string ipAddress);

        /// <summary>
        /// Hook provided for sync end.
        /// </summary>
        /// <param name="syncInfo">Information about the current sync request.</param>
        void Finished(SyncInfo syncInfo);

        /// <summary>
        /// Gets the last sync state of a list of tables provided by the client.
        /// </summary>
        /// <param name="data">State of schema tables on the client.</param>
        /// <returns>Same tables as incoming parameter with updated sync state details.</returns>
        SyncTableStatus[] GetTableState(SyncData[] data);

        /// <summary>
        /// Gets the sync reset state of a list of tables provided by the client.
        /// </summary>
        /// <param name="data">State of schema tables on the client.</param>
        /// <returns>Same tables as the incoming parameter with updated state details.</returns>
        SyncResetState[] GetResetState(SyncReset data);

        /// <summary>
        /// Clears the forced sync flags for the given device.
        /// </summary>
        /// <remarks>
        /// Should only be called after a force sync has been completed.
        /// </remarks>
        /// <param name="flags">Collection of sync device flags identifying which flags to clear</param>
        void ClearDeviceFlags(SyncDeviceFlags flags);

        /// <summary>
        /// Takes the device identifier directly rather than a SyncInfo; tables lists the tables the
        /// push token is subscribed for.
        /// </summary>
        void SubscribeForPushNotifications(Guid deviceIdentifier, string token, string[] tables);
    }
}
