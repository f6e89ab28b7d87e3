/*
 * Writes sync messages and entity stubs with BoisSerializer, reads them back at the same protocol
 * version, and checks what survives. RoundTrip writes with one serializer and reads with a new
 * one, so the reader gets nothing from the writer except the bytes in the stream. The schema test
 * expects V3 to carry every member, and V2 to drop the computed-column members and
 * SyncTimestampQuery while keeping SyncTempFilter. The stub test checks that each boxed value
 * comes back with the same runtime type, DateTime kind and offset.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Velvobex.Portable.Database;
using Velvobex.Portable.Serialization;
using Velvobex.Portable.Synchronization;
using Xunit;

namespace Velvobex.Tests
{
    public class BoisSerializerTests
    {
        /// <summary>
        /// Version defaults to "V2", so any call without a version argument tests the older format.
        /// </summary>
        private static T RoundTrip<T>(T value, string version = "V2")
        {
            using (var stream = new MemoryStream())
            {
                new BoisSerializer(version).Serialize(value, stream);
                // Rewinds the stream so reading starts at the first byte written.
                stream.Position = 0;
                return new BoisSerializer(version).Deserialize<T>(stream);
            }
        }

        [Fact]
        public void SyncSchemaAndResponseComeBackEqual_ServerOnlyAndLaterVersionMembersAreNotWritten()
        {
            var id = Guid.NewGuid();
            var schema = new SyncSchema { IsAuthorized = true, Tables = { new SyncSchemaTable { TableId = id, TableName = "Job", SyncDirection = SyncDirection.Bidirectional,
                IsCustomerTable = true, SyncTempFilter = "Status = 'Open'", Columns = {
                    new SyncSchemaColumn { TableName = "Job", ColumnName = "Id", DataType = "uniqueidentifier", PrimaryKeyOrdinal = 1 },
                    new SyncSchemaColumn { TableName = "Job", ColumnName = "Total", DataType = "decimal", Precision = 18, Scale = 2, IsNullable = true, IsComputed = true, ComputedExpression = "[A]+[B]" } } } } };
            var atV3 = RoundTrip(schema, "V3");
            // Comparing Json.NET texts checks every public member Json.NET writes, without relying
            // on how these types define Equals.
            Assert.Equal(JsonConvert.SerializeObject(schema), JsonConvert.SerializeObject(atV3));
            var atV2 = RoundTrip(schema);
            // Under V2 the computed-column members come back as their defaults (false and null),
            // which shows they were not written.
            Assert.False(atV2.Tables[0].Columns[1].IsComputed);
            Assert.Null(atV2.Tables[0].Columns[1].ComputedExpression);
            Assert.Equal("Status = 'Open'", atV2.Tables[0].SyncTempFilter);
            // Set only after the V2 checks above, so those round trips never carried it; the
            // default V2 round trip below must still drop it.
            schema.Tables[0].SyncTimestampQuery = "SELECT 1";
            Assert.Null(RoundTrip(schema).Tables[0].SyncTimestampQuery);

            // The flags value combines two SyncDeviceType members and UserId is null, so the check
            // also covers a combined enum and a null Guid member.
            var response = new SyncResponse { Table = "Job", InsertVersion = 5, UpdateVersion = 6, DeleteVersion = 7, Identifier = id, TotalBatches = 2,
                Data = new SyncData { Info = new SyncInfo { BatchId = id, UserId = null, DeviceType = SyncDeviceType.AndroidPhone | SyncDeviceType.Phone, TableName = "Job" },
                    Table = new SyncTableData { TableName = "Job", InsertVersion = 3 } } };
            Assert.Equal(JsonConvert.SerializeObject(response), JsonConvert.SerializeObject(RoundTrip(response)));
        }

        [Fact]
        public void EntityStubsKeepTableAndTypedValues()
        {
            var stub = new EntityStub("JobRaw");
            // One value of each kind the stub must carry, with a null last; the long 5L and the
            // int 3 must not come back as the same type.
            var values = new object[] { Guid.NewGuid(), new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2)),
                12.50m, 5L, 3, true, "Valve", new byte[] { 1, 2 }, null };
            for (var i = 0; i < values.Length; i++)
            {
                stub["C" + i] = values[i];
            }
            var copy = Assert.Single(RoundTrip(new EntityCollection<EntityStub> { stub }));
            // The stub was made with the name JobRaw, and the test expects the name Job after the
            // round trip.
            Assert.Equal("Job", copy.TableName);
            Assert.Equal(values, values.Select((v, i) => copy["C" + i]));
            // A null value must come back null, since both sides give a null type for it.
            Assert.Equal(values.Select(v => v?.GetType()), values.Select((v, i) => copy["C" + i]?.GetType()));
            // Kind and offset are checked on their own, because the equality check above can pass
            // even when these differ.
            Assert.Equal(DateTimeKind.Utc, ((DateTime)copy["C1"]).Kind);
            Assert.Equal(TimeSpan.FromHours(2), ((DateTimeOffset)copy["C2"]).Offset);
        }
    }
}
