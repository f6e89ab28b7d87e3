// The program's start on this machine: what SplashActivity and MainActivity do on Android.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.Models;
using Velvobex.Portable.UI;
using Velvobex.Portable.UI.Views;
using Velvobex.Stubs.Device;
using Velvobex.Stubs.Forms;
using Velvobex.Stubs.Screen;

namespace Velvobex.Host
{
    public static class Program
    {
        /// <summary>Starts the app with appsettings.json beside the program, or with the settings file named first.</summary>
        public static void Main(string[] args)
        {
            var screen = new TextScreen();
            Start(GetConfig(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            screen.Run(Console.ReadLine).Wait();
        }

        /// <summary>Builds the container, creates the app and starts it, on the UI thread.</summary>
        public static App Start(AppSettings settings)
        {
            // On Linux these folders are empty paths until they exist.
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            FormsPlatform.Init();
            return FormsPlatform.Run(() =>
            {
                if (Bootstrapper.Container == null)
                {
                    Bootstrapper.Run(typeof(InitialSyncViewModel).GetTypeInfo().Assembly,
                        typeof(SQLite.SQLiteEntityConnection).GetTypeInfo().Assembly,
                        typeof(ViewPage).Assembly,
                        typeof(PageService).Assembly);
                }

                var app = new App(settings, () => Thread.CurrentThread.ManagedThreadId);
                FormsPlatform.Show(app);
                app.SendStart();
                return app;
            }).Result;
        }

        /// <summary>Reads the settings as MainActivity.GetConfig reads its embedded file, with the same defaults.</summary>
        public static AppSettings GetConfig(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(path));
            }
            catch
            {
                return new AppSettings
                {
                    PrimaryColour = "#00A0E3",
                    SecondaryColour = "#006189",
                    CustomerId = "",
                    ProvisionReference = ""
                };
            }
        }
    }
}
