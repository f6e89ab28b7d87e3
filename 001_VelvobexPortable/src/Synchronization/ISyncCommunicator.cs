/*
 * Declares the asynchronous channel to the server for sync: querying and clearing device flags,
 * fetching the schema, start and finish markers, prepare calls (array, V2 and temp), table and
 * reset state, batch download and upload, and push subscription. It is disposable, so its owner
 * should dispose it when done.
 */
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using System;
using System.Threading.Tasks;

namespace Velvobex.Portable.Synchronization
{
    public interface ISyncCommunicator : IDisposable
    {
        Task ClearDeviceFlags(Guid deviceIdentifier, DeviceFlags flags);

        Task<SyncOptions> GetDeviceFlags(SyncDeviceInfo syncInfo);

        Task<SyncSchema> GetSchema(SyncInfo syncInfo);

        Task StartSync(SyncInfo info);

        Task<SyncResponse[]> PrepareSync(SyncData[] syncData);

        Task<SyncResponse> PrepareSyncV2(SyncData syncData);

        Task<SyncResponse[]> PrepareTempSync(SyncTempData[] sync);

        Task<SyncTableStatus[]> GetTableState(SyncData[] syncData);

        Task<SyncResetState[]> GetResetState(SyncReset syncData);

        Task FinishSync(SyncInfo info);

        /// <summary>
        /// Downloads one numbered batch for a table, using a response from an earlier prepare call.
        /// </summary>
        Task<EntityCollection<EntityStub>> GetSyncBatch(SyncSchemaTable table, SyncResponse batchResponse, int batch);

        Task SendChanges(SyncBatch batch);

        Task SendChangesFinished(SyncInfo info);

        Task SubscribeForPushNotifications(SyncSubscription subscription);
    }
}
