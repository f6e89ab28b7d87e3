using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Velvobex.Portable.Models;
using Velvobex.Portable.Serialization;
using Velvobex.Portable.Synchronization;
using Xunit;

namespace Velvobex.Tests
{
    public class BoisSerializerTests
    {
        public class Holder : IBoisHoldValue
        {
            public object GetValue() => new MemoryStream(new byte[] { 7, 8, 9 });
        }

        public class Versioned
        {
            [BoisMember(true)]
            protected Dictionary<string, object> _values = new Dictionary<string, object>();

            public Dictionary<string, object> Values => _values;

            public string Name { get; set; }

            [BoisMember("V3")]
            public bool IsComputed { get; set; }
        }

        private static T RoundTrip<T>(T value, string version = "V2")
        {
            using (var stream = new MemoryStream())
            {
                new BoisSerializer(version).Serialize(value, stream);
                stream.Position = 0;
                return new BoisSerializer(version).Deserialize<T>(stream);
            }
        }

        [Fact]
        public void SyncMessagesAndTypedValuesComeBackEqual()
        {
            var id = Guid.NewGuid();
            var begin = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2));
            var reset = RoundTrip(new SyncReset
            {
                Info = new SyncInfo { BatchId = id, UserId = null, DeviceType = SyncDeviceType.AndroidPhone | SyncDeviceType.Phone, DeviceFlags = SyncFlags.KeepDeviceSetting, TableName = "velvobex_User" },
                Tables = new[] { new SyncResetData { TableName = "velvobex_Role" } },
                LastLoggedInUserId = id
            });
            Assert.Equal(id, reset.Info.BatchId);
            Assert.Null(reset.Info.UserId);
            Assert.Equal(SyncDeviceType.AndroidPhone | SyncDeviceType.Phone, reset.Info.DeviceType);
            Assert.True(reset.Info.DeviceFlags.HasFlag(SyncFlags.KeepDeviceSetting));
            Assert.Equal("velvobex_Role", Assert.Single(reset.Tables).TableName);
            Assert.Equal(id, reset.LastLoggedInUserId);

            var device = RoundTrip(new SyncDeviceInfo { DeviceIdentifier = id, TableInfoV2 = new[] { new SyncDeviceTableInfoV2 { TableName = "Asset", LastSyncBegin = begin } } });
            Assert.Equal(begin, device.TableInfoV2[0].LastSyncBegin);
            Assert.Equal(begin.Offset, device.TableInfoV2[0].LastSyncBegin.Value.Offset);
            Assert.Null(device.TableInfoV2[0].LastSyncEnd);
            Assert.Null(device.TableInfo);

            var when = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var rows = RoundTrip<object>(new ObservableCollection<Dictionary<string, object>>
            {
                new Dictionary<string, object> { ["Id"] = id, ["When"] = when, ["Price"] = 12.50m, ["Version"] = 5L, ["Count"] = 3, ["Blob"] = new byte[] { 1, 2 }, ["Picture"] = new Holder(), ["Empty"] = null }
            });
            var row = Assert.Single(Assert.IsType<ObservableCollection<Dictionary<string, object>>>(rows));
            Assert.Equal(id, row["Id"]);
            Assert.Equal(when, row["When"]);
            Assert.Equal(DateTimeKind.Utc, ((DateTime)row["When"]).Kind);
            Assert.Equal(12.50m, row["Price"]);
            Assert.IsType<long>(row["Version"]);
            Assert.IsType<int>(row["Count"]);
            Assert.Equal(new byte[] { 1, 2 }, row["Blob"]);
            Assert.Equal(new byte[] { 7, 8, 9 }, row["Picture"]);
            Assert.True(row.ContainsKey("Empty"));
            Assert.Null(row["Empty"]);
        }

        [Fact]
        public void MemberRulesFollowAttributesAndVersion()
        {
            var device = RoundTrip(new DeviceInfo { Name = "Tablet", IsVelvobexDevice = true, Flags = DeviceFlags.EnableAutoBackup });
            Assert.Equal("Tablet", device.Name);
            Assert.Equal(DeviceFlags.EnableAutoBackup, device.Flags);
            Assert.False(device.IsVelvobexDevice);

            var value = new Versioned { Name = "Col", IsComputed = true };
            value.Values["Id"] = 1;
            var atV2 = RoundTrip(value);
            Assert.Equal("Col", atV2.Name);
            Assert.Equal(1, atV2.Values["Id"]);
            Assert.False(atV2.IsComputed);
            Assert.True(RoundTrip(value, "V3").IsComputed);
        }
    }
}
