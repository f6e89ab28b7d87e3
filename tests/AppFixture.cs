using System;
using System.IO;
using System.Linq;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI.Views;
using Velvobex.Stubs.Device;
using Velvobex.Stubs.Forms;
using Xunit;

namespace Velvobex.Tests
{
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>The program's container as host/Program.cs builds it, on a fresh home folder, with the seed's tables made by the sync engine.</summary>
    public class AppFixture
    {
        public AppFixture()
        {
            var home = Path.Combine(Path.GetTempPath(), "velvobex-unit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            FormsPlatform.Init();
            Bootstrapper.Run(typeof(InitialSyncViewModel).Assembly, typeof(SQLite.SQLiteEntityConnection).Assembly, typeof(ViewPage).Assembly, typeof(PageService).Assembly);
            // The program logs before its first sync: the log's settings are read outside the schema's transaction.
            Logger.GetLogger(typeof(AppFixture)).Info("Tests start");
            var seed = Velvobex.Server.Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            Resolve<ISchemaService>().SetSchema(new SyncSchema { Tables = seed.Tables.Values.Select(t => t.Schema).ToList() });
            Resolve<ISyncEngine>().UpdateDatabaseSchema();
        }

        public static T Resolve<T>() => Bootstrapper.Container.Resolve<T>();
    }
}
