/*
 * Client for the server's sync endpoints. Each call posts a payload to a path under a base URL
 * taken from provisioning info. A BeforeRequest hook puts device identity headers on every request
 * sent through the transport. Most calls first run EnsureInterruptStarted, which connects a
 * separately registered interrupt transport once and later resets it. ClearDeviceFlags and
 * GetDeviceFlags skip that step. Dispose disconnects the interrupt transport and disposes the main
 * transport.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Velvobex.Portable.Database;
using Velvobex.Portable.Net;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Services;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Helpers;
using Autofac;

using EntityCollection = Velvobex.Portable.Database.EntityCollection<Velvobex.Portable.Database.EntityStub>;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Synchronization
{
    public class SyncCommunicator : ISyncCommunicator
    {
        #region Fields

        private static readonly Logger _logger = Logger.GetLogger(typeof(SyncCommunicator));
        private readonly IProvisioningService _provisioningService;
        private readonly IDeviceService _deviceService;
        private readonly ISyncEngine _syncEngine;
        /// <summary>
        /// Not readonly because Dispose sets it to null once the transport has been disposed.
        /// </summary>
        private ITransport _transport;
        /// <summary>
        /// Created lazily on the first EnsureInterruptStarted call that finds both a registration
        /// and a provisioned device, then reused.
        /// </summary>
        private IInterruptTransport _interruptTransport;
        private string _url;

        #endregion

        #region CTOR

        public SyncCommunicator(ISyncEngine syncEngine, ITransport transport, IProvisioningService provisioningService, IDeviceService deviceService)
        {
            _transport = transport;
            // Subscribing here means the headers from GetDefaultHeaders replace the headers of
            // every request this transport sends from now on.
            _transport.BeforeRequest += _transport_BeforeRequest;

            _provisioningService = provisioningService;
            _deviceService = deviceService;
            _syncEngine = syncEngine;
        }

        #endregion

        #region Props

        /// <summary>
        /// The base URL is cached once provisioning returns a non-blank value. While provisioning
        /// info is null, the lookup runs again on each access and the property returns the blank
        /// value it holds.
        /// </summary>
        public string Url
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_url))
                {
                    var info = _provisioningService.GetProvisioningInfo();
                    if (info != null)
                    {
                        _logger.Info("Initializing SyncCommunicator, using url: {0}", info.Url);
                        _url = info.Url;
                    }
                }
                return _url;
            }
        }

        #endregion

        #region Methods

        private void _transport_BeforeRequest(object sender, OnBeforeRequestEventArgs e)
        {
            // Assigns a new dictionary, replacing any headers already on the event args instead of
            // merging with them.
            e.Headers = GetDefaultHeaders();
        }

        /// <summary>
        /// Returns quietly when no IInterruptTransport is registered or the device has no info.
        /// Otherwise the first call resolves and connects the transport, and each later call resets
        /// it with a 15-minute span.
        /// </summary>
        private void EnsureInterruptStarted()
        {
            if (!Bootstrapper.Container.IsRegistered<IInterruptTransport>())
                return; // no interrupttransport registered. Just continue then.

            // is device provisioned for sync?
            var deviceInfo = _deviceService.GetDeviceInfo();
            if (deviceInfo == null)
                return;

            if (_interruptTransport == null)
            {
                _interruptTransport = Bootstrapper.Container.Resolve<IInterruptTransport>();
                _interruptTransport.Connect();
            }
            else
            {
                _interruptTransport.Reset(TimeSpan.FromMinutes(15));
            }
        }

        private Dictionary<string, string> GetDefaultHeaders()
        {
            // The device info is read again on each request, and the header values below require
            // it to be non-null.
            var deviceInfo = _deviceService.GetDeviceInfo();

            var result = new Dictionary<string, string>();

            result.Add("X-Name", deviceInfo.Name.ToString());
            result.Add("X-DeviceId", deviceInfo.DeviceId.ToString());
            result.Add("X-Identifier", deviceInfo.Identifier.ToString());
            result.Add("X-IpAddress", deviceInfo.IpAddress);
            result.Add("X-IsVelvobexDevice", deviceInfo.IsVelvobexDevice.ToString());
            if (_syncEngine != null)
            {
                // X-UserId is added only when a sync engine was supplied and its UserId has a
                // value.
                if (_syncEngine.UserId != null)
                    result.Add("X-UserId", _syncEngine.UserId.Value.ToString());
            }

            // The device identifier is sent twice, as X-Identifier and as deviceIdentifier.
            result.Add("deviceIdentifier", deviceInfo.Identifier.ToString());
            // A new TimeOneTimePassword is computed from the device identifier for each request.
            result.Add("token", new TimeOneTimePassword().GetPassword(deviceInfo.Identifier));

            return result;
        }

        public async Task<SyncSchema> GetSchema(SyncInfo info)
        {
            EnsureInterruptStarted();
            return await _transport.Post<SyncInfo, SyncSchema>(this.Url + "/Sync/Schema", info);
        }

        /// <summary>
        /// Returns the transport's task directly without awaiting it and does not touch the
        /// interrupt transport.
        /// </summary>
        public Task ClearDeviceFlags(Guid deviceIdentifier, DeviceFlags flags)
        {
            var data = new SyncDeviceFlags { DeviceIdentifier = deviceIdentifier, Flags = flags };
            return _transport.Post<SyncDeviceFlags>(Url + "/Sync/ClearDeviceFlags", data);
        }

        public async Task<SyncOptions> GetDeviceFlags(SyncDeviceInfo info)
        {
            return await _transport.Post<SyncDeviceInfo, SyncOptions>(Url + "/Sync/GetDeviceFlags", info);
        }

        public async Task StartSync(SyncInfo info)
        {
            EnsureInterruptStarted();
            // The SyncOptions the server returns is discarded; the caller only learns whether the
            // post succeeded.
            await _transport.Post<SyncInfo, SyncOptions>(Url + "/Sync/Started", info);
        }

        public async Task<SyncResponse[]> PrepareSync(SyncData[] data)
        {
            EnsureInterruptStarted();
            return await _transport.Post<SyncData[], SyncResponse[]>(Url + "/Sync/PrepareSync", data);
        }

        public async Task<SyncResponse> PrepareSyncV2(SyncData data)
        {
            EnsureInterruptStarted();
            return await _transport.Post<SyncData, SyncResponse>(Url + "/Sync/PrepareSyncV2", data);
        }

        public async Task<SyncResponse[]> PrepareTempSync(SyncTempData[] data)
        {
            EnsureInterruptStarted();
            return await _transport.Post<SyncTempData[], SyncResponse[]>(Url + "/Sync/PrepareTempSync", data);
        }

        public async Task<SyncTableStatus[]> GetTableState(SyncData[] data)
        {
            EnsureInterruptStarted();
            return await _transport.Post<SyncData[], SyncTableStatus[]>(Url + "/Sync/GetTableState", data);
        }

        public async Task FinishSync(SyncInfo info)
        {
            EnsureInterruptStarted();
            await _transport.Post<SyncInfo, SyncResult>(Url + "/Sync/Finished", info);

            // For user syncs, or when the device type equals Gateway exactly, the transport is
            // touched a second time. Because the call above already connected it, this call goes
            // down the Reset branch and restarts the 15-minute span after the finish post.
            if (info.UserId != null || info.DeviceType == SyncDeviceType.Gateway)
                EnsureInterruptStarted();
        }

        public async Task SendChanges(SyncBatch batch)
        {
            EnsureInterruptStarted();
            await _transport.Post<SyncBatch, SyncResult>(Url + "/Sync/ProcessChange", batch);
        }

        public async Task SendChangesFinished(SyncInfo info)
        {
            EnsureInterruptStarted();
            await _transport.Post<SyncInfo, SyncResult>(Url + "/Sync/ProcessChangeFinished", info);
        }

        public async Task<EntityCollection> GetSyncBatch(SyncSchemaTable table, SyncResponse batchResponse, int batch)
        {
            EnsureInterruptStarted();
            // Builds the query by string concatenation. For example, batch 3 of table Orders
            // becomes /Sync/GetBatch?identifier=<run guid>&batch=3&tableName=Orders.
            return await _transport.GetEntities(Url + "/Sync/GetBatch?identifier=" + batchResponse.Identifier.ToString() + "&batch=" + batch.ToString() + "&tableName=" + table.TableName);
        }
        #endregion

        public void Dispose()
        {
            // The interrupt transport is disconnected but its reference is kept; only the main
            // transport field is cleared.
            if (_interruptTransport != null) 
                _interruptTransport.Disconnect();

            if (_transport != null) 
                _transport.Dispose();

            _transport = null;
        }

        public async Task SubscribeForPushNotifications(SyncSubscription subscription)
        {
            EnsureInterruptStarted();
            // The bool the server returns is not checked.
            await _transport.Post<SyncSubscription, bool>(Url + "/Sync/SubscribeForPushNotifications", subscription);
        }

        public async Task<SyncResetState[]> GetResetState(SyncReset syncData)
        {
            EnsureInterruptStarted();
            return await _transport.Post<SyncReset, SyncResetState[]>(Url + "/Sync/GetResetState", syncData);
        }
    }
}
