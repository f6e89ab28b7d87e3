using System;
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.UI;
using Velvobex.Portable.Views;
using Autofac;
using System.Linq;
using System.Threading.Tasks;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;

namespace Velvobex.Portable.Model.ViewModel
{
    public class MainViewModel : BaseViewModel
    {
        public MainViewModel(ILifetimeScope lifetime, IConfigurationRepository configurationRepository) : base(lifetime.Resolve<IDispatcherService>(), lifetime)
        {
            this.configurationRepository = configurationRepository;
        }

        public override bool CanGoBack { get { return false; } }

        /// <summary>
        ///     Based upon the view model state determine which page to navigate to.
        /// </summary>
        /// <returns>The required PageRedirect instance.</returns>
        public override async Task<PageRedirect> GetNextPage(NavigationDirection mode, params string[] parameters)
        {
            // While Sites.cfg exists and the sites page has not yet been shown, no database
            // connection may be created, and Sites must come before everything else.
            if (await FileService.FileExists("Sites.cfg", DatabaseFactory.DatabaseFolder()) && !SitesViewModel.SitesShown)
            {
                DatabaseFactory.PreventConnectionCreation(true);
                return new PageRedirect("Sites");
            }

            ResetInstances();

            // If this app isn't provisioned, go to login.
            if (!ProvisioningService.IsProvisioned())
            {
                // Check for provisioning key from the registration process.
                var activatedCustomer = SettingRepository.GetSetting("ActivatedCustomerReference");
                // A provision key stored by a new-device login means provisioning is completed
                // with that key.
                if (!string.IsNullOrEmpty(activatedCustomer))
                {
                    // We are not provisioned, but are authenticated, so we need to complete the provisioning process.
                    return new PageRedirect("Provision", activatedCustomer);
                }

                // Sign-up apps, which have a customer id, no fixed provision reference and
                // AllowSignUp set, start at Login. Otherwise Provision gets the configured
                // reference, which may be null.
                if (AllowSignUp())
                {
                    // Software has been customised so direct to login for sign up.
                    return new PageRedirect("Login");
                }

                // Not provisioned, go to the provisioning screen.
                // But check for customer reference in static app configuration (as opposed to database setting).;
                // If its there use it to provision.

                activatedCustomer = configurationRepository.GetAppSettings()?.ProvisionReference;

                return new PageRedirect("Provision", activatedCustomer);
            }

            RecordAppStart();

            // Register for push notifications
            Bootstrapper.Container.Resolve<INotificationService>().RegisterForPushNotifications();

            // The order matters: the system sync check comes before login, and the customer sync
            // check only after a user exists.
            SyncEngine.Start();

            // If any system data has been downloaded, check for sync.
            if (SyncEngine.IsSystemSyncRequired())
            {
                return new PageRedirect("InitialSync", "System");
            }

            // Start any required services.

            StartLocationService();

            // Make sure all the version data has been recorded.

            TelemetryService.Start();

            // Logged on?

            if (SecurityService.CurrentUser == null)
            {
                return new PageRedirect("Login");
            }

            ReadCrashLogs();

            if (SyncEngine.IsCustomerSyncRequired())
            {
                return new PageRedirect("InitialSync", "Customer");
            }

            SnippetRepository.EnsureLoaded();

            await SnippetRepository.GetScriptEngine().CallFunctionAsync("GlobalEvents.ApplicationInitialized");

            return new PageRedirect("Home");
        }

        private void StartLocationService()
        {
            try
            {
                DeviceService.Initialize();
                if (DeviceService.GetDeviceInfo().TrackDevice)
                {
                    Bootstrapper.Container.Resolve<IGeoLocationService>().StartGPS();
                }
            }
            catch (Exception ex)
            {
                LoggingService.Error(GetType().Name, ex, "Failed to start location service.");
            }
        }

        /// <summary>
        /// Static, so the Start telemetry is recorded once per process even though GetNextPage runs
        /// many times.
        /// </summary>
        private static bool _startupReported;

        private void RecordAppStart()
        {
            if (!_startupReported)
            {
                TelemetryService.RecordTelemetry("Start", "Application start.");
                _startupReported = true;
            }
        }

        /// <summary>
        /// Async void: started without waiting. Each crash file is deleted only after its entry is
        /// written, so a failure leaves the rest for the next start.
        /// </summary>
        private async void ReadCrashLogs()
        {
            //this reads all found crash log data, persists as log then deletes
            try
            {
                var baseFolder = loggingService.GetLogFolder();

                var filenames = await FileService.GetFiles("crashlog*", baseFolder);

                var logEntryRepo = Bootstrapper.Container.Resolve<ILogRepository>();

                foreach (var filename in filenames)
                {
                    var deviceLogText = await FileService.ReadText(filename, baseFolder);

                    logEntryRepo.WriteLogEntry(new LogEntry
                    {
                        Date = DateTime.Now,
                        Id = Guid.NewGuid(),
                        Level = "Fatal",
                        Logger = "Post mortem reader",
                        Message = filename,
                        Exception = deviceLogText,
                        DeviceIdentifier = DeviceInfo.Identifier,
                        UserId = SecurityService.CurrentUser?.UserId
                    });

                    await FileService.DeleteFile(filename, baseFolder);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to read crash logs. Will retry on next app start. {0}", e.Message);
            }
        }

        private bool AllowSignUp()
        {
            var appSettings = configurationRepository.GetAppSettings();

            if (appSettings == null)
                return false;

            // Sign-up needs a customer id and must not have a fixed provision reference.
            if (string.IsNullOrEmpty(appSettings.CustomerId))
                return false;

            if (!string.IsNullOrEmpty(appSettings.ProvisionReference))
                return false;

            return appSettings.AllowSignUp;
        }
    }
}
