using System;
using System.IO;
using System.Linq;
using SQLite;
using Velvobex.Portable.Database;
using Velvobex.Portable.Synchronization;
using Xunit;

namespace Velvobex.Tests
{
    public class SqliteTests : IDisposable
    {
        public enum Kind { None, Site, Vehicle }

        public class Asset
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public decimal? Price { get; set; }
            public bool Active { get; set; }
            public DateTime Created { get; set; }
            public DateTimeOffset Seen { get; set; }
            public Kind Kind { get; set; }
        }

        private readonly string path = Path.Combine(Path.GetTempPath(), "sqlite-" + Guid.NewGuid() + ".db");
        private readonly SQLiteConnection db;
        private readonly Guid id = Guid.NewGuid();
        private readonly DateTime created = new DateTime(2024, 5, 6, 7, 8, 9);
        private readonly DateTimeOffset seen = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(2));

        public SqliteTests()
        {
            db = SQLiteConnectionPool.Current.GetNewConnection(path);
            db.Execute("CREATE TABLE AssetRaw (Id TEXT, Name TEXT, Price REAL, Active INTEGER, Created INTEGER, Seen TEXT, Kind INTEGER, Photo BLOB)");
            db.Execute("CREATE VIEW Asset AS SELECT * FROM AssetRaw");
            // The last value has no placeholder and is ignored.
            var changed = db.Execute("INSERT INTO AssetRaw VALUES (?,?,?,?,?,?,?,?)", id, "Pump", 12.5m, true, created, seen, Kind.Vehicle, null, "surplus");
            Assert.Equal(1, changed);
        }

        public void Dispose()
        {
            db.Dispose();
            SQLiteConnectionPool.Current.Clear();
            File.Delete(path);
        }

        [Fact]
        public void ScalarsComeBackTyped()
        {
            Assert.StartsWith("3.", SQLiteConnection.Version());
            Assert.Equal(id, db.ExecuteScalar<Guid?>("SELECT Id FROM Asset WHERE Name = ?", "Pump"));
            Assert.Equal(created.Ticks, db.ExecuteScalar<long>("SELECT Created FROM Asset"));
            Assert.Equal(seen, db.ExecuteScalar<DateTimeOffset?>("SELECT Seen FROM Asset"));
            Assert.Equal(12.5, db.ExecuteScalar<object>("SELECT Price FROM Asset"));
            Assert.Equal(2, db.ExecuteScalar<int>("SELECT Kind FROM Asset WHERE Active = ?", true));
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT rowid FROM AssetRaw WHERE Id = ?", Guid.NewGuid()));
            var error = Assert.Throws<SQLiteException>(() => db.Execute("INSERT INTO Missing VALUES (1)"));
            Assert.Equal(SQLite3.Result.Error, error.Result);
        }

        [Fact]
        public void RowsBecomeEntitiesThroughTheSchemaOrObjects()
        {
            var schema = new SyncSchema
            {
                Tables = { new SyncSchemaTable { TableName = "Asset", Columns = {
                    new SyncSchemaColumn { ColumnName = "Id", DataType = "uniqueidentifier" },
                    new SyncSchemaColumn { ColumnName = "Price", DataType = "decimal" },
                    new SyncSchemaColumn { ColumnName = "Created", DataType = "datetime" } } } }
            };
            var result = db.QueryEntities<Entity>("SELECT Id, Price, Created, Name AS Label FROM Asset", schema, new object[0]);
            Assert.Equal("Asset", result.TableName);
            var entity = result.Entities.Single();
            Assert.Equal("Asset", entity.TableName);
            Assert.False(entity.IsNew);
            Assert.Equal(id, entity["Id"]);
            Assert.Equal(12.5m, entity["Price"]);
            Assert.Equal(created, entity["Created"]);
            Assert.Equal("Pump", entity["Label"]);

            var asset = db.QueryEntities<Asset>("SELECT * FROM Asset WHERE Id = ?", null, new object[] { id }).Entities.Single();
            Assert.Equal(new object[] { id, "Pump", 12.5m, true, created, seen, Kind.Vehicle },
                new object[] { asset.Id, asset.Name, asset.Price, asset.Active, asset.Created, asset.Seen, asset.Kind });
        }

        [Fact]
        public void BlobIsWrittenAndReadBackThroughTheStream()
        {
            var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            db.Execute("UPDATE AssetRaw SET Photo = zeroblob(?) WHERE Id = ?", data.Length, id);
            var rowId = db.ExecuteScalar<long>("SELECT rowid FROM AssetRaw WHERE Id = ?", id);
            db.BlobOpen("AssetRaw", "Photo", rowId, false, out var handle);
            db.BlobWrite(handle, data, data.Length, 0);
            db.BlobClose(handle);

            using (var stream = new SqliteBlobStream(path, "AssetRaw", "Photo", "Id", id))
            {
                Assert.Equal(3000, stream.Length);
                var copy = new byte[3010];
                var read = stream.Read(copy, 10, 1000);
                read += stream.Read(db, copy, 10 + read, 1000);
                read += stream.Read(copy, 10 + read, 5000);
                Assert.Equal(3000, read);
                Assert.Equal(0, stream.Read(copy, 0, 10));
                Assert.Equal(data, copy.Skip(10));
                Assert.Equal("AssetRaw", ((IEntityBinaryStream)stream).TableName);
            }
            // Every blob handle is closed, so the connection closes cleanly.
            db.Close();
        }

        [Fact]
        public void ALockedDatabaseIsReportedAsBusy()
        {
            var other = SQLiteConnectionPool.Current.GetNewConnection(path);
            try
            {
                other.BeginTransactionImmediate();
                other.Execute("DELETE FROM AssetRaw");
                var error = Assert.Throws<SQLiteException>(() => db.Execute("DELETE FROM AssetRaw"));
                Assert.Equal(SQLite3.Result.Busy, error.Result);
                other.Rollback();
                Assert.Equal(1, db.Execute("DELETE FROM AssetRaw"));
            }
            finally
            {
                other.Dispose();
            }
        }
    }
}
