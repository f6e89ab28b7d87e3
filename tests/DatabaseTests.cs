/*
 * Tests the program's local database through the shared App fixture. The tests cover five things:
 * saving and reloading entities with typed values and change tracking, reading a stored picture
 * back through the blob repository, offline sign-in against a BCrypt hash, the upload-only cleanup
 * command on a two-column key, and logging from inside a transaction. Each test opens its own
 * connection through Open and disposes it. All tests in the App collection share one fixture, so
 * they share one container and one database, and rows written by one test stay there for the
 * others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Velvobex.Portable.Database;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Models.Security;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Xunit;

namespace Velvobex.Tests
{
    /// <summary>The program's database through the container's IDatabaseFactory, its tables made by the sync engine from the seed's schema.</summary>
    [Collection("App")]
    public class DatabaseTests
    {
        /// <summary>
        /// Each call asks the container's IDatabaseFactory for a new connection; the caller owns it
        /// and disposes it with using.
        /// </summary>
        private static IEntityConnection Open() => AppFixture.Resolve<IDatabaseFactory>().GetConnection();

        [Fact]
        public void EntitiesAreInsertedUpdatedTrackedAndReadBackTyped()
        {
            // The value is a DateTimeOffset so that the IsType check below can show the column
            // comes back as that type, not as text or a number.
            var due = new DateTimeOffset(2026, 12, 20, 9, 0, 0, TimeSpan.FromHours(2));
            var job = new Entity("Job") { ["Title"] = "Replace valve", ["Status"] = "Open", ["Due"] = due };
            // Save is called here without a connection argument, unlike loaded.Save(c) below;
            // afterwards Id must hold a Guid and IsNew must be false.
            job.Save();
            var id = Assert.IsType<Guid>(job["Id"]);
            Assert.False(job.IsNew);

            using (var c = Open())
            {
                var loaded = c.ExecuteEntity("SELECT * FROM [Job] WHERE [Id] = ?", id);
                loaded["Status"] = "Done";
                loaded.Save(c);

                var read = c.ExecuteEntities<Entity>("SELECT * FROM [Job] WHERE [Id] = ?", id).Single();
                // The values are compared as objects, so each column must come back with its
                // stored type as well as its value; a Guid read back as a string would fail.
                Assert.Equal(new object[] { id, "Replace valve", "Done", due }, new[] { read["Id"], read["Title"], read["Status"], read["Due"] });
                Assert.IsType<DateTimeOffset>(read["Due"]);
                Assert.Equal(new[] { "I", "U" }, c.ExecuteEntities("SELECT [Operation] FROM [Job_CT] WHERE [Id] = ? ORDER BY rowid", id).Select(e => e["Operation"]));
            }
        }

        [Fact]
        public void PictureStoredThroughAnEntityIsReadBackThroughBlobRepository()
        {
            // The bytes run 0 to 255 over and over, because the byte cast wraps (i = 256 gives 0).
            var data = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            var picture = new Entity("SurveyAnswerPicture") { ["PictureDetails"] = "front" };
            picture["Picture"] = data;
            picture.Save();
            var id = picture["Id"];

            var blobs = AppFixture.Resolve<IBlobRepository>();
            // The blob is read three ways, each by table, Id and column: its length, its bytes,
            // and its bytes through an EntityBinaryHolder built from another holder.
            Assert.Equal(3000, blobs.GetEntityBlobLength(null, id, "SurveyAnswerPicture", "Picture"));
            Assert.Equal(data, blobs.GetEntityBlob(null, id, "SurveyAnswerPicture", "Picture"));
            Assert.Equal(data, new EntityBinaryHolder((object)new EntityBinaryHolder(id, "SurveyAnswerPicture", "Picture")).GetBinary());
        }

        [Fact]
        public void UserSignsInOfflineWithTheBCryptPasswordOfTheirRow()
        {
            // The row is written straight into velvobex_UserRaw with only a BCrypt hash, so
            // Authenticate succeeds only if it checks the password against that hash.
            var userId = Guid.NewGuid();
            using (var c = Open())
            {
                c.Execute("INSERT INTO [velvobex_UserRaw] ([UserId], [Name], [FullName], [Password]) VALUES (?, 'ann', 'Ann Field', ?)", userId, BCrypt.Net.BCrypt.HashPassword("s3cret!"));
            }
            var security = AppFixture.Resolve<ISecurityService>();

            var result = security.Authenticate("ann", "s3cret!");
            Assert.Equal(AuthenticateResult.Success, result.Result);
            Assert.Equal(userId, result.User.UserId);
            // A wrong password and an unknown user name must both give Failure.
            Assert.Equal(AuthenticateResult.Failure, security.Authenticate("ann", "wrong").Result);
            Assert.Equal(AuthenticateResult.Failure, security.Authenticate("bob", "s3cret!").Result);
        }

        [Fact]
        public void UploadOnlyCleanup_OnACompositeKey_DeletesOnlyTheRowsWhoseOwnChangesWereSent()
        {
            // Meter and Site form a two-column primary key through PrimaryKeyOrdinal, so the
            // cleanup has to match rows on both columns.
            var table = new SyncSchemaTable { TableName = "Reading", SyncDirection = SyncDirection.UploadOnly };
            table.Columns.Add(new SyncSchemaColumn { TableName = "Reading", ColumnName = "Meter", PrimaryKeyOrdinal = 1 });
            table.Columns.Add(new SyncSchemaColumn { TableName = "Reading", ColumnName = "Site", PrimaryKeyOrdinal = 2 });
            using (var c = Open())
            {
                // Both tables are created by hand for this test, apart from the seed schema.
                c.Execute("CREATE TABLE [ReadingRaw] ([Meter] int, [Site] text)");
                c.Execute("CREATE TABLE [Reading_CT] ([Meter] int, [Site] text, [SyncStarted] int)");
                c.Execute("INSERT INTO [ReadingRaw] VALUES (1, 'A'), (1, 'B'), (2, 'A')");
                // (1, B) and (2, A) were sent up to change 2; (1, A) was added after.
                c.Execute("INSERT INTO [Reading_CT] VALUES (1, 'B', 1), (2, 'A', 1), (1, 'A', 0)");
                // The private method is reached by reflection and called with 2L as the change
                // bound; it only builds a DBCommand, which the test then runs on its own
                // connection.
                var cleanup = typeof(SyncEngine).GetMethod("GetUploadOnlyCleanupCommandV2", BindingFlags.NonPublic | BindingFlags.Instance);
                c.Execute((DBCommand)cleanup.Invoke(AppFixture.Resolve<ISyncEngine>(), new object[] { table, 2L }));
                // Only "1A" may remain. Matching on Meter alone would also delete (1, A), because
                // (1, B) was sent; matching on Site alone would also delete it, because (2, A) was
                // sent.
                Assert.Equal("1A", c.ExecuteScalar<string>("SELECT group_concat([Meter] || [Site]) FROM [ReadingRaw]"));
            }
        }

        [Fact]
        public void ALogLineInsideATransaction_AfterTheCachesAreReset_DoesNotWaitOnThatTransaction()
        {
            // Every IResettable the container resolves is reset first, so the log line below
            // cannot lean on state cached earlier.
            foreach (var resettable in AppFixture.Resolve<IEnumerable<IResettable>>())
                resettable.Reset();
            // The log call runs on another thread while this connection holds a transaction; if
            // Wait gives up after 10 seconds, the test fails instead of hanging.
            using (var c = Open())
                c.ExecuteInTransaction(_ => Assert.True(Task.Run(() => Logger.GetLogger(typeof(DatabaseTests)).Debug("Checking local schema")).Wait(TimeSpan.FromSeconds(10))));
        }
    }
}
