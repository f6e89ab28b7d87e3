/*
 * Plain payload classes for the device-flag calls. SyncDeviceFlags is posted to ClearDeviceFlags.
 * SyncDeviceInfo is posted to GetDeviceFlags and describes per-table state in two forms: change
 * counts with insert, delete and update versions, or last sync start and end times.
 */
using System;
using Newtonsoft.Json;

namespace Velvobex.Portable.Synchronization
{
    public class SyncDeviceFlags
    {
        #region Props

        public Guid DeviceIdentifier { get; set; }

        public DeviceFlags Flags { get; set; }
        #endregion
    }

    public class SyncDeviceInfo
    {
        #region Props

        public Guid DeviceIdentifier { get; set; }

        public SyncDeviceTableInfo[] TableInfo { get; set; }

        public SyncDeviceTableInfoV2[] TableInfoV2 { get; set; }
        #endregion
    }


    public class SyncDeviceTableInfo
    {
        public String TableName { get; set; }

        public int Changes { get; set; }

        public long InsertVersion { get; set; }

        public long DeleteVersion { get; set; }

        public long UpdateVersion { get; set; }

        /// <summary>
        /// For a table Orders with 5 changes this gives "Orders: Changes: 5".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: Changes: {1}", TableName, Changes);
        }
    }

    public class SyncDeviceTableInfoV2
    {
        public String TableName { get; set; }

        /// <summary>
        /// Both times are nullable, so a table can be reported without them.
        /// </summary>
        public DateTimeOffset? LastSyncBegin { get; set; }

        public DateTimeOffset? LastSyncEnd { get; set; }
    }
}
