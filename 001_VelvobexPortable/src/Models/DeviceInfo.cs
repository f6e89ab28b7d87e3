/*
 * Describes a registered device: the identity fields inherited from BaseDeviceInfo, sync timing,
 * login and authorisation state, configuration, and flags. DeviceTelemetry separately carries
 * runtime readings such as uptime, battery and memory.
 */
using System;
using Velvobex.Portable.Serialization;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Portable.Models
{
    public class DeviceInfo : BaseDeviceInfo
    {
        public Guid DeviceId { get; set; }
        public DateTime? LastSyncBegin { get; set; }
        public DateTime? LastSyncEnd { get; set; }

        public TimeSpan? TimeSinceLastSync
        {
            get
            {
                // Subtracts LastSyncEnd from the current UTC time without converting its
                // DateTimeKind, so the result is right only when LastSyncEnd holds UTC. For
                // example, an end of 10:00 UTC read at 12:30 UTC gives 2:30:00. The property
                // returns null if no sync has ended.
                if (LastSyncEnd != null)
                {
                    var now = DateTime.UtcNow;

                    return now.Subtract(LastSyncEnd.Value);
                }
                return null;
            }
        }
        public Guid? LastLoginUserId { get; set; }
        public Guid? AutoLoginUserId { get; set; }
        public bool IsAuthorised { get; set; }
        public bool ForceSystemSync { get; set; }
        public bool TrackDevice { get; set; }
        public string IpAddress { get; set; }
        public string Configuration { get; set; }
        public string AppTitle { get; set; }
        public DeviceFlags Flags { get; set; }

        public string PushToken { get; set; }

        // Date and time this device was deactivated (removed from account).
        public DateTimeOffset? DeactivatedDate { get; set; }

        [BoisMember(false)]
        public bool IsVelvobexDevice { get; set; }

        public bool HasFlag(DeviceFlags flag)
        {
            // True only when every bit of flag is set in Flags, so a combined flag needs all of
            // its parts set, and a zero flag is always true.
            return (Flags & flag) == flag;
        }
    }

    public class BaseDeviceInfo
    {
        public string Name { get; set; }
        public Guid Identifier { get; set; }
        public SyncDeviceType ClientType { get; set; }
        public string Version { get; set; }
    }

    public class DeviceTelemetry
    {
        public string AppUpTime { get; set; }
        public string DeviceUpTime { get; set; }
        public string OsVersion { get; set; }
        public string AppVersion { get; set; }
        public string DeviceMake { get; set; }
        public string DeviceSpec { get; set; }
        public decimal? BatteryLevel { get; set; }
        public bool? LowPowerMode { get; set; }
        public bool? LocationService { get; set; }
        public string ApplicationCurrentMemoryUsage { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public DateTimeOffset? MemoryWarning { get; set; }
        public string Notes { get; set; }
    }
}
