/*
 * Declares the device data contract: looking up registered devices by id, identifier, name, role,
 * user or group, reading GPS positions and tracks, changing device flags, and registering web
 * clients and unknown login devices. Most members take a customer id first.
 * GetCustomerIdByIdentifier takes only a device identifier and returns a nullable id, so it can
 * resolve the customer before the customer-scoped calls are made.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Gps;
using Velvobex.Portable.Models;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Portable.Repositories
{
    public interface IDeviceRepository
    {
        Guid? GetCustomerIdByIdentifier(Guid deviceIdentifier);
        DeviceInfo GetServerDevice();
        DeviceInfo GetDeviceById(Guid customerId, Guid id);
        DeviceInfo GetDeviceByIdentifier(Guid customerId, Guid identifier);
        /// <summary>
        /// Role and device id are both nullable, so a call can leave either filter unset; the
        /// result maps each device to one position.
        /// </summary>
        Dictionary<DeviceInfo, Models.GeoPosition> GetGeoPositionsForAllDevices(Guid customerId, Guid? roleId, Guid? deviceId);
        DeviceInfo GetDeviceByName(Guid customerId, string name);
        GpxTrack GetTrackForDevice(Guid customerId, Guid id, DateTime start, DateTime end);
        Models.GeoPositionDateRange GetDatesForDevicePositions(Guid customerId, Guid id);
        IEnumerable<DeviceInfo> GetAllDevices(Guid customerId);
        IEnumerable<DeviceInfo> GetDevicesByRole(Guid customerId, Guid? roleId);
        /// <summary>
        /// SetDeviceFlag and ClearDeviceFlag share one shape: a DeviceFlags value plus a nullable
        /// acting user id, so a change need not name a user.
        /// </summary>
        void SetDeviceFlag(Guid customerId, Guid id, DeviceFlags flags, Guid? currentUserId);
        void ClearDeviceFlag(Guid customerId, Guid id, DeviceFlags flags, Guid? currentUserId);
        Guid[] GetDeviceIdentifiersByUserId(Guid customerId, Guid userId);
        Guid[] GetDeviceIdentifiersAssignedToUser(Guid customerId, Guid userId);
        IList<DeviceInfo> GetDevicesForUser(Guid userId);
        Guid[] GetDeviceIdentifiersByGroupId(Guid customerId, Guid groupId);
        DeviceInfo RegisterWebClient(Guid customerId, Guid identifier, string name, string ipAddress);
        void RegisterUnknownLoginDevice(Guid customerId, Guid identifier, Guid userId);
        void SetWebClientSyncTime(Guid customerId, Guid identifier, string ipAddress, bool start);
        void ClearPushToken(string token);
    }
}
