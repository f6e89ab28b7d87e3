/*
 * Serves as the shared base for the app's page view models. The constructor resolves services from
 * the Autofac lifetime scope, and the class exposes them alongside a string-keyed property bucket,
 * menu handling and a sync progress bar. OnLoad and OnRefresh subscribe to sync engine events that
 * move a static lastSyncFinish time. A static 500 ms timer walks weak references to loaded view
 * models and calls SetSyncProgress on the current ones, turning the bar Off five seconds after a
 * sync ends. When the sync engine clears server flags, the code can wipe or clear the local
 * database and re-provision the device. The expected call order is Initialize, OnLoad or
 * OnRefresh, DataBound then ConfigureMenu, OnUnload, and Cleanup last.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Autofac;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Database;
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Models;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.Model.ViewModel.Controls;
using Velvobex.Portable.Net;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Script;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI;
using Velvobex.Portable.ViewModel.Controls;
using Velvobex.Portable.Views;

namespace Velvobex.Portable.Model.ViewModel
{
    /// <summary>
    /// Derived view models reach every service through the fields and properties filled here, and
    /// add page behaviour through the virtual On... hooks, while sync bar, menu and property bucket
    /// logic stays shared.
    /// </summary>
    public abstract class BaseViewModel : ViewModelBase, IDynamicProperty, IViewModelBase
    {

        #region Fields

        /// <summary>
        /// Bit flags from the hardware service; the code tests single platforms with == and
        /// combined ones with a mask, e.g. (_deviceType &amp; WinMobile) == WinMobile.
        /// </summary>
        protected SyncDeviceType _deviceType;
        protected const string LastLoggedInUser = "Login.LastLoggedInUser";
        protected const string LastLoggedInUserId = "LastLoggedInUserId";

        private bool isCurrentView;
        private string applicationTitle;
        private string pageName;
        private string pageTitle;
        private string pageSecondaryTitle;
        private IList<MenuItem> menus;
        private IList<MenuItem> buttons;
        protected MenuItemCollection menuItems;
        protected bool _reloadOnMainThread = false;
        /// <summary>
        /// Null until CanGoBack is assigned; while null the getter computes its answer from
        /// PageName and the auto-login state.
        /// </summary>
        bool? _canGoBack;
        private bool isBottomAppBarSticky;
        private bool isBottomAppBarOpen;
        private bool isTopAppBarOpen;
        private bool showTopAppBar;

        private ITelemetryService _telemetryService;

        private ISyncEngine syncEngine;
        private ISyncCommunicator syncCommunicator;
        private ISchemaService schemaService;
        protected ILoggingService loggingService;
        private ISecurityService securityService;
        private INavigationService navigationService;
        private IProvisioningService provisioningService;
        private ISnippetRepository snippetRepository;
        private ITranslationRepository translationRepository;
        private IDeviceService deviceService;
        private IResourceRepository resourceRepository;
        private IUserRepository userRepository;
        protected ISettingRepository settingRepository;
        private IPageService pageService;
        private IProximityService proximityService;
        private IDatabaseFactory databaseFactory;
        private IFileService fileService;
        private IPopupService popupService;
        private ITileService tileService;
        private IHttpService httpService;
        private IClientCustomerRepository customerRepository;
        private TranslationModel translationModel;
        private IInterruptTransport interruptTransport;
        protected IConfigurationRepository configurationRepository;
        private DeviceInfo deviceInfo;
        protected ILifetimeScope lifetime;

        /// <summary>
        /// Shared by every instance: Progress events push it an hour ahead so the bar stays On, and
        /// Complete or Failure set it to now so the bar turns Off about five seconds later.
        /// </summary>
        private static DateTime lastSyncFinish;
        private string syncMessage = "";
        private string syncState = "Off";
        /// <summary>
        /// Both timers are static, so the process has exactly one of each, firing on thread-pool
        /// threads however many view models exist.
        /// </summary>
        private static readonly Timer hideSyncBarTimer;
        private static readonly Timer garbageCollectorTimer;
        /// <summary>
        /// Weak handles to loaded view models, letting the timer reach them without keeping them
        /// alive; entries are only ever added, and dead ones are skipped on each pass.
        /// </summary>
        private static readonly ConcurrentBag<WeakReference> models;

        protected static readonly Logger logger;

        /// <summary>
        /// Overwritten with the instance resolved by each new view model; it stays null, and the
        /// collector callback does nothing, until the first one is constructed.
        /// </summary>
        private static IGarbageCollector garbageCollector;

        static BaseViewModel()
        {
            // One minute back is past the five-second window in SetSyncProgress, so the first
            // evaluation finds the bar Off.
            lastSyncFinish = DateTime.Now.AddMinutes(-1);
            // Due time zero starts both timers at once; the sync bar poll repeats every 500 ms and
            // the collector every 10 seconds.
            hideSyncBarTimer = new Timer(HideSyncBar, null, TimeSpan.FromSeconds(0), TimeSpan.FromMilliseconds(500));
            garbageCollectorTimer = new Timer(GarbageCollector, null, TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(10));
            models = new ConcurrentBag<WeakReference>();
            logger = Logger.GetLogger(typeof(BaseViewModel));
        }

        /// <summary>
        /// Backing store for the string indexer; it holds only names that have been set, and reads
        /// of other names fall back to ReturnMissingProperty.
        /// </summary>
        private Dictionary<string, object> propertyBucket = new Dictionary<string, object>();
        protected BaseViewModel(IDispatcherService dispatcherService, ILifetimeScope lifetime)
            : base(dispatcherService)
        {
            this.lifetime = lifetime;

            // Resolved first because the platform test and _deviceType just below depend on it.
            _hardwareService = lifetime.Resolve<IHardwareService>();
            // True on Android 4 or older, or when the device type carries the WinPhone81 bit.
            this._reloadOnMainThread = _hardwareService.IsAndroid4OrLess() ||
                (_hardwareService.GetDeviceType() & SyncDeviceType.WinPhone81) == SyncDeviceType.WinPhone81;

            _telemetryService = lifetime.Resolve<ITelemetryService>();

            _deviceType = _hardwareService.GetDeviceType();
            syncEngine = lifetime.Resolve<ISyncEngine>();
            syncCommunicator = lifetime.Resolve<ISyncCommunicator>();
            schemaService = lifetime.Resolve<ISchemaService>();
            navigationService = lifetime.Resolve<INavigationService>();
            snippetRepository = lifetime.Resolve<ISnippetRepository>();
            translationRepository = lifetime.Resolve<ITranslationRepository>();
            // Built once per view model and exposed as T; menu and message texts are looked up
            // through it.
            translationModel = new TranslationModel(translationRepository, null);
            deviceService = lifetime.Resolve<IDeviceService>();
            provisioningService = lifetime.Resolve<IProvisioningService>();
            resourceRepository = lifetime.Resolve<IResourceRepository>();
            settingRepository = lifetime.Resolve<ISettingRepository>();
            userRepository = lifetime.Resolve<IUserRepository>();
            securityService = lifetime.Resolve<ISecurityService>();
            pageService = lifetime.Resolve<IPageService>();
            databaseFactory = lifetime.Resolve<IDatabaseFactory>();
            popupService = lifetime.Resolve<IPopupService>();
            fileService = lifetime.Resolve<IFileService>();
            loggingService = lifetime.Resolve<ILoggingService>();

            garbageCollector = lifetime.Resolve<IGarbageCollector>();
            // Enabled only on WinWindowsPhone; because the collector field is static, each new
            // view model re-applies this flag to the shared instance.
            garbageCollector.Enabled = _deviceType == SyncDeviceType.WinWindowsPhone;

            configurationRepository = lifetime.Resolve<IConfigurationRepository>();

            customerRepository = lifetime.Resolve<IClientCustomerRepository>();

            // The next four services are optional: when not registered their fields stay null, so
            // TileService, ProximityService, HttpService and the interrupt-transport code must
            // allow for null.
            if (lifetime.IsRegistered<ITileService>())
                tileService = lifetime.Resolve<ITileService>();

            if (lifetime.IsRegistered<IProximityService>())
                this.proximityService = lifetime.Resolve<IProximityService>();

            if (lifetime.IsRegistered<IHttpService>())
                httpService = lifetime.Resolve<IHttpService>();

            if (lifetime.IsRegistered<IInterruptTransport>())
                interruptTransport = lifetime.Resolve<IInterruptTransport>();

            // Menu item changes raise HasButtonsOrMenus through MenuItemsOnCollectionChanged;
            // OnUnload and Cleanup remove this handler and OnRefresh adds it back.
            menuItems = new MenuItemCollection(this.DispatcherService, this);
            menuItems.CollectionChanged += MenuItemsOnCollectionChanged;

            ApplicationTitle = "Velvobex";
            // Defaults to the runtime type name; CanGoBack and ConfigureMenu compare against such
            // names, so renaming a class or assigning PageName changes their behaviour.
            PageName = this.GetType().Name;

            // Runs after syncEngine is resolved, which it reads, so a sync already under way shows
            // in the bar as soon as the page exists.
            this.SetSyncProgress();

        }

        /// <summary>
        /// Copies the engine's state into the bindable sync properties, assigning each only when it
        /// differs so the 500 ms timer does not flood bindings. The engine reports percentages,
        /// scaled here to fractions: a SyncProgress of 37 becomes 0.37.
        /// </summary>
        private void SetSyncProgress()
        {

            const int TimeoutSeconds = 5;

            decimal progress = Convert.ToDecimal(this.syncEngine.SyncProgress / 100.0);
            decimal subprogress = Convert.ToDecimal(this.syncEngine.SyncSubProgress / 100.0);

            // If our last full sync finished over X seconds ago, the 
            // client has been closed/crashed/navigated away, and a full
            // sync will not be performed this time
            var disable = DateTime.Now.Subtract(BaseViewModel.lastSyncFinish).TotalSeconds > TimeoutSeconds;

            // While a sync runs lastSyncFinish lies an hour ahead, the elapsed time is negative
            // and the bar is On; when disabled the message is emptied as well.
            var newState = disable ? "Off" : "On";
            var message = disable ? string.Empty : this.syncEngine.SyncMessage;

            // InitialSyncBarOpacity is computed from SyncState and has no setter, so its change is
            // raised here by name.
            if (newState != this.SyncState)
            {
                this.SyncState = newState;
                RaisePropertyChanged("InitialSyncBarOpacity");
            }

            if (progress != this.SyncProgress)
            {
                this.SyncProgress = progress;
            }

            // Subprogress is appended only when the text already shown starts with the engine's
            // message, i.e. from the second poll of a step on; with message Downloading and
            // subprogress 0.42 the text becomes Downloading 42%, as the #% format multiplies by
            // 100.
            if (!string.IsNullOrWhiteSpace(message))
            {
                if ((this.SyncMessage ?? string.Empty).StartsWith(message, StringComparison.OrdinalIgnoreCase) && subprogress > 0.0M)
                {
                    message = message + " " + subprogress.ToString("#%");
                }
            }

            if (subprogress != this.SyncSubProgress)
            {
                this.SyncSubProgress = subprogress;
            }

            if (this.SyncMessage != message)
            {
                this.SyncMessage = message;
            }

        }

        /// <summary>
        /// Static switch read by both timer callbacks: while true, no view model's sync bar is
        /// refreshed and no collection runs.
        /// </summary>
        public static bool SuspendModelUpdates { get; set; }

        /// <summary>
        /// Timer callback, run on a thread-pool thread every 10 seconds.
        /// </summary>
        private static void GarbageCollector(object state)
        {

            if (garbageCollector != null && !BaseViewModel.SuspendModelUpdates)
            {
                garbageCollector.Collect();
            }
        }
        // Updates the sync bar
        private static void HideSyncBar(object state)
        {

            if (BaseViewModel.SuspendModelUpdates) return;

            // Only view models flagged as the current view are refreshed; handles whose target has
            // been collected are skipped.
            foreach (var handle in models)
            {
                if (handle == null || !handle.IsAlive) continue;

                var vm = handle.Target as BaseViewModel;
                if (vm != null && vm.isCurrentView)
                {
                    vm.SetSyncProgress();
                    // NOTE: dialog view model changes made in background threads
                    //      will not be seen on page unless a property is changed
                    var dlg = vm as DialogViewModel;
                    if (dlg != null)
                    {
                        dlg.ShowAlert();
                    }
                }
            }
        }

        private void MenuItemsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            this.RaisePropertyChanged(() => HasButtonsOrMenus);
        }

        /// <summary>
        /// Per-instance switch: while true the indexer still stores values but raises no
        /// notification and does not call OnPropertyBucketChanged.
        /// </summary>
        public bool SuspendEvents { get; set; }
        /// <summary>
        /// Dynamic property store behind SetDynamicValue and GetDynamicValue; unknown names are
        /// answered by ReturnMissingProperty.
        /// </summary>
        public virtual object this[string propertyName]
        {
            get
            {
                if (!this.propertyBucket.ContainsKey(propertyName))
                {
                    return ReturnMissingProperty(propertyName);
                }
                return this.propertyBucket[propertyName];
            }
            set
            {
                // For a new name the value is added first, so the oldValue read below equals the
                // new value and the notification reports the same object as old and new.
                if (!this.propertyBucket.ContainsKey(propertyName))
                {
                    this.propertyBucket.Add(propertyName, value);
                }
                else
                {
                    // == on object compares references, so an equal value held in a different
                    // boxed object or string instance still counts as a change.
                    if (this.propertyBucket[propertyName] == value) return;
                }
                var oldValue = this.propertyBucket[propertyName];
                this.propertyBucket[propertyName] = value;
                if (!SuspendEvents)
                    RaisePropertyBucketChanged(propertyName, oldValue, value);
            }
        }

        /// <summary>
        /// Overriding classes supply values for names never set through the indexer; the base
        /// answers null.
        /// </summary>
        protected virtual object ReturnMissingProperty(string propertyName)
        {
            // Evaluates the original property value when it has not been changed in the value bucket
            return null;
        }
        public TranslationModel T { get { return this.translationModel; } }

        /// <summary>
        /// Posts through the dispatcher, so the notification and OnPropertyBucketChanged run after
        /// the setter has returned, with the values captured at set time.
        /// </summary>
        public void RaisePropertyBucketChanged(string propertyName, object oldValue, object newValue)
        {
            this.DispatcherService.BeginInvoke(() =>
                {
                    this.RaisePropertyChanged(propertyName);
                    this.OnPropertyBucketChanged(propertyName, oldValue, newValue);
                });
        }

        /// <summary>
        /// Subclass hook, called on the dispatcher right after the change notification for the same
        /// name.
        /// </summary>
        protected virtual void OnPropertyBucketChanged(string propertyName, object oldValue, object newValue)
        {
        }

        #endregion // Fields

        #region Event Handlers

        /// <summary>
        /// Records telemetry, then marks the view current and registers it in the static models bag
        /// so the 500 ms timer starts refreshing its sync bar.
        /// </summary>
        public override void OnLoad(NavigationDirection direction)
        {
            TelemetryService.RecordTelemetry(PageName, string.Format("Page load: {0} {1}.", PageName, PageTitle));

            base.OnLoad(direction);

            this.isCurrentView = true;

            // All compares targets by reference, so the same instance is added only once however
            // often it is loaded.
            if (models.All(w => w.Target != this))
                models.Add(new WeakReference(this));

            // Handlers are added with +=, which allows duplicates; each OnLoad or OnRefresh needs
            // a matching OnUnload or Cleanup, or one sync event would run the handlers more than
            // once.
            syncEngine.Progress += syncEngine_Progress;
            syncEngine.Complete += syncEngine_Complete;
            syncEngine.Failure += syncEngine_Failure;
            syncEngine.FlagsCleared += syncEngine_FlagsCleared;

            if (interruptTransport != null)
            {
                interruptTransport.StateChanged += InterruptTransport_StateChanged;
            }

            // Refreshes at once rather than waiting up to 500 ms for the timer.
            this.SetSyncProgress();

        }

        private void InterruptTransport_StateChanged(object sender, ConnectionStateChanged e)
        {
        }

        /// <summary>
        /// Same subscriptions as OnLoad plus the menu handler that OnUnload removed, but it records
        /// no telemetry and does not touch models.
        /// </summary>
        public override void OnRefresh(NavigationDirection direction, string previousPage)
        {
            base.OnRefresh(direction, previousPage);

            this.isCurrentView = true;

            menuItems.CollectionChanged += MenuItemsOnCollectionChanged;

            syncEngine.Progress += syncEngine_Progress;
            syncEngine.Complete += syncEngine_Complete;
            syncEngine.Failure += syncEngine_Failure;
            syncEngine.FlagsCleared += syncEngine_FlagsCleared;

            if (interruptTransport != null)
            {
                interruptTransport.StateChanged += InterruptTransport_StateChanged;
            }

            this.SetSyncProgress();

        }


        /// <summary>
        /// Clearing isCurrentView first stops the static timer from refreshing this instance, while
        /// its weak handle stays in models.
        /// </summary>
        public override void OnUnload()
        {
            this.isCurrentView = false;
            base.OnUnload();
            menuItems.CollectionChanged -= MenuItemsOnCollectionChanged;
            syncEngine.Progress -= syncEngine_Progress;
            syncEngine.Complete -= syncEngine_Complete;
            syncEngine.Failure -= syncEngine_Failure;
            syncEngine.FlagsCleared -= syncEngine_FlagsCleared;

            if (interruptTransport != null)
            {
                interruptTransport.StateChanged -= InterruptTransport_StateChanged;
            }

        }

        /// <summary>
        /// Subclasses override to restrict orientation; the base allows both.
        /// </summary>
        public virtual Orientation GetOrientation()
        {
            return Orientation.Both;
        }

        /// <summary>
        /// Only the start (0) and end (100) of a run update the bar immediately; values between are
        /// picked up by the 500 ms timer.
        /// </summary>
        private void syncEngine_Progress(object sender, SyncEventArgs e)
        {
            var p = e.Progress;

            if (p == 0 || p == 100)
                this.SetSyncProgress();

            // An hour ahead makes the elapsed time in SetSyncProgress negative, keeping the bar On
            // for as long as progress events arrive.
            lastSyncFinish = DateTime.Now.AddHours(1);

        }

        /// <summary>
        /// OnSyncComplete runs before lastSyncFinish is updated, so a subclass hook still sees the
        /// earlier time; the bar then stays On five more seconds.
        /// </summary>
        private void syncEngine_Complete(object sender, SyncResultEventArgs e)
        {
            OnSyncComplete(e);
            lastSyncFinish = DateTime.Now;

            this.SetSyncProgress();

            // INotificationService is resolved on each completion rather than kept in a field.
            lifetime.Resolve<INotificationService>().RegisterBackgroundNotifications();

            // changes is null when the table is absent from the results; any inserted, deleted or
            // updated row, e.g. 0 + 0 + 2 = 2, resets the translation repository.
            var changes = e.Changes.GetChangesForTable("velvobex_Translation");
            if (changes != null && changes.Inserted + changes.Deleted + changes.Updated > 0)
            {
                this.TranslationRepository.Reset();
            }

        }

        protected virtual void OnSyncComplete(SyncResultEventArgs e)
        {

        }

        protected virtual void OnSyncFailure(SyncEngineFailureEventArgs e)
        {

        }

        /// <summary>
        /// Same bar timing as Complete, but the subclass hook runs after the bar has been updated.
        /// </summary>
        private void syncEngine_Failure(object sender, SyncEngineFailureEventArgs e)
        {
            lastSyncFinish = DateTime.Now;
            this.SetSyncProgress();
            this.OnSyncFailure(e);
        }

        /// <summary>
        /// ResetDeviceSetting or ClearLocalTables deletes the database and asks for a restart;
        /// ClearDataFromLocalTables with KeepDeviceSetting clears data, re-provisions and returns
        /// to Main; ClearDataFromLocalTables alone only resets instances and asks for a restart.
        /// Being async void, its exceptions do not reach the event raiser.
        /// </summary>
        private async void syncEngine_FlagsCleared(object sender, SyncEngineFlagsEventArgs e)
        {
            if (e.Flags.HasFlag(SyncFlags.ResetDeviceSetting) || e.Flags.HasFlag(SyncFlags.ClearLocalTables) || e.Flags.HasFlag(SyncFlags.ClearDataFromLocalTables))
            {
                // Sync is stopped and every IResettable reset before the database is deleted or
                // cleared.
                SyncEngine.Stop();

                ResetInstances();

                if (e.Flags.HasFlag(SyncFlags.ResetDeviceSetting) || e.Flags.HasFlag(SyncFlags.ClearLocalTables))
                {
                    using (var db = this.databaseFactory.GetConnection())
                    {
                        await db.DeleteDatabase();
                    }
                }
                else if (e.Flags.HasFlag(SyncFlags.ClearDataFromLocalTables) && e.Flags.HasFlag(SyncFlags.KeepDeviceSetting))
                {

                    // Settings are copied into a new dictionary before the database is cleared;
                    // Dictionary.Add requires that they hold no Url key yet.
                    var deviceSettings = new Dictionary<string, string>(settingRepository.GetAllSettings());
                    var existing = provisioningService.GetProvisioningInfo();
                    // Read before clearing, which fills the per-instance DeviceInfo cache, so the
                    // value written back afterwards is the one from before the clear.
                    var currentDeviceInfo = this.DeviceInfo;
                    deviceSettings.Add("Url", existing.Url);

                    // The activated customer reference is dropped so re-provisioning starts
                    // without it.
                    if (deviceSettings.ContainsKey("ActivatedCustomerReference"))
                    {
                        deviceSettings.Remove("ActivatedCustomerReference");
                    }
                    using (var db = this.databaseFactory.GetConnection())
                    {
                        await db.ClearDatabase();
                    }

                    // Up to 15 attempts, waiting i × 500 ms after failure i: 0, 500 … 6500 ms,
                    // 45.5 seconds in total; the 15th failure throws with the last error as inner
                    // exception.
                    for (int i = 0; i < 15; i++)
                    {
                        try
                        {
                            deviceService.SetDeviceInfo(currentDeviceInfo);
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (i == 14) throw new Exception("Error resetting local data. Please re-provision your device.", ex);
                            await Task.Delay(i * 500);
                        }
                    }

                    // Both are reset before ProvisionDevice so neither keeps values read before
                    // the clear.
                    this.settingRepository.Reset();
                    this.provisioningService.Reset();

                    provisioningService.ProvisionDevice(deviceSettings);

                    await this.syncCommunicator.ClearDeviceFlags(DeviceInfo.Identifier, e.Flags);

                   DispatcherService.BeginInvoke(() =>
                   {
                       this.navigationService.Navigate("Main");
                   });

                    // Returning skips the restart message and the trailing ClearDeviceFlags,
                    // already sent just above.
                    return;
                }

                // Reached after a database delete, or when ClearDataFromLocalTables arrives
                // without KeepDeviceSetting; once the user dismisses the message the application
                // terminates.
                DispatcherService.BeginInvoke(() =>
                {
                    this.pageService.ShowMessage(this.T["Home_RestartRequiredMessage|Your profile has been updated and the application needs to be restarted."], () =>
                    {
                        this.pageService.Terminate();
                    });
                });
            }

            // Reached on every path except the keep-settings branch, so flags carrying none of the
            // three reset bits are simply acknowledged.
            await this.syncCommunicator.ClearDeviceFlags(DeviceInfo.Identifier, e.Flags);
        }

        #endregion // Event Handlers

        #region Properties

        #region Services
        /// <summary>
        /// Service properties return the fields filled in the constructor; the optional ones return
        /// null when their service is not registered.
        /// </summary>
        public ILifetimeScope LifetimeScope
        {
            get { return this.lifetime; }
        }
        public ISchemaService SchemaService
        {
            get { return this.schemaService; }
        }

        public ITileService TileService
        {
            get { return this.tileService; }
        }

        public ILoggingService LoggingService
        {
            get { return this.loggingService; }
        }

        public IDatabaseFactory DatabaseFactory
        {
            get { return this.databaseFactory; }
        }

        public ISecurityService SecurityService
        {
            get { return this.securityService; }
        }

        public IProvisioningService ProvisioningService
        {
            get { return this.provisioningService; }
        }

        public ISnippetRepository SnippetRepository
        {
            get { return this.snippetRepository; }
        }

        public ITranslationRepository TranslationRepository
        {
            get { return this.translationRepository; }
        }

        public ISyncEngine SyncEngine
        {
            get { return this.syncEngine; }
        }

        public INavigationService NavigationService
        {
            get { return this.navigationService; }
        }

        public IDeviceService DeviceService
        {
            get { return this.deviceService; }
        }

        public IResourceRepository ResourceRepository
        {
            get { return this.resourceRepository; }
        }

        public IUserRepository UserRepository
        {
            get { return this.userRepository; }
        }

        public ISettingRepository SettingRepository
        {
            get { return this.settingRepository; }
        }

        public IPageService PageService
        {
            get { return this.pageService; }
        }

        public IPopupService PopupService
        {
            get { return this.popupService; }
        }

        public IProximityService ProximityService
        {
            get { return this.proximityService; }
        }

        public IFileService FileService
        {
            get { return this.fileService; }
        }

        public IHttpService HttpService
        {
            get { return this.httpService; }
        }

        public ITelemetryService TelemetryService
        {
            get { return _telemetryService; }
        }

        public IHardwareService HardwareService
        {
            get { return _hardwareService; }
        }

        /// <summary>
        /// Resolved from the lifetime scope on every read, unlike the other services.
        /// </summary>
        public ITaskService TaskService
        {
            get { return this.lifetime.Resolve<ITaskService>(); }
        }

        /// <summary>
        /// Created on first read and kept for the life of this view model; BillingApi and AssetApi
        /// follow the same pattern.
        /// </summary>
        public ServerSecurityApi ServerSecurityApi
        {
            get
            {
                if (_serverSecurityApi == null)
                {
                    _serverSecurityApi = new ServerSecurityApi();
                }
                return _serverSecurityApi;
            }
        }

        public BillingApi BillingApi
        {
            get
            {
                if (_billingApi == null)
                {
                    _billingApi = new BillingApi();
                }
                return _billingApi;
            }
        }

        public AssetApi AssetApi
        {
            get
            {
                if (_assetApi == null)
                {
                    _assetApi = new AssetApi();
                }

                return _assetApi;
            }
        }
        #endregion

        /// <summary>
        /// Returns the single static logger shared by all subclasses unless overridden.
        /// </summary>
        public virtual Logger Log
        {
            get { return logger; }
        }

        /// <summary>
        /// An assigned value wins for the rest of the instance's life, as the setter cannot store
        /// null; otherwise back is allowed except on Home after automatic login, e.g. PageName Home
        /// with AutoLoggedIn true gives false.
        /// </summary>
        public virtual Boolean CanGoBack
        {
            get
            {
                if (_canGoBack != null) return _canGoBack.Value;

                return this.PageName != "Home" || !this.SecurityService.AutoLoggedIn;
            }
            set
            {
                _canGoBack = value;
                this.RaisePropertyChanged(() => this.CanGoBack);
            }
        }

        /// <summary>
        /// Fetched from the device service on first read and cached per instance; a null result is
        /// fetched again on the next read.
        /// </summary>
        public DeviceInfo DeviceInfo
        {
            get
            {
                if (deviceInfo == null)
                {
                    deviceInfo = this.DeviceService.GetDeviceInfo();
                }
                return deviceInfo;
            }
        }

        /// <summary>
        /// Fixed at false and not virtual, so subclasses cannot change it.
        /// </summary>
        public Boolean IsDebugging
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// workingCount changes only when the requested state differs from the current one, so it
        /// stays 0 or 1: setting true twice leaves 1, and one false brings it back to 0.
        /// </summary>
        int workingCount = 0;
        public virtual Boolean IsWorking
        {
            get
            {
                return workingCount > 0;
            }
            set
            {
                if ((workingCount > 0) != value)
                {
                    workingCount += (value) ? 1 : -1;
                    if (workingCount < 0) workingCount = 0;
                    this.RaisePropertyChanged(() => this.IsWorking);
                }
            }
        }

        /// <summary>
        /// Title properties raise a change only when the value really differs; the app bar flags
        /// below raise on every assignment.
        /// </summary>
        public String ApplicationTitle
        {
            get { return applicationTitle; }
            set
            {
                if (applicationTitle != value)
                {
                    applicationTitle = value;
                    this.RaisePropertyChanged(() => this.ApplicationTitle);
                }
            }
        }

        public bool IsBottomAppBarSticky
        {
            get { return isBottomAppBarSticky; }
            set
            {
                isBottomAppBarSticky = value;
                this.RaisePropertyChanged(() => this.IsBottomAppBarSticky);
            }
        }

        public bool IsAppBarOpen
        {
            get { return isBottomAppBarOpen; }
            set
            {
                isBottomAppBarOpen = value;
                this.RaisePropertyChanged(() => this.IsAppBarOpen);
            }
        }

        public bool IsTopAppBarOpen
        {
            get { return isTopAppBarOpen; }
            set
            {
                isTopAppBarOpen = value;
                this.RaisePropertyChanged(() => this.IsTopAppBarOpen);
            }
        }

        public bool ShowTopAppBar
        {
            get { return showTopAppBar; }
            set
            {
                showTopAppBar = value;
                this.RaisePropertyChanged(() => this.ShowTopAppBar);
            }
        }

        public String PageName
        {
            get { return pageName; }
            set
            {
                if (pageName != value)
                {
                    pageName = value;
                    this.RaisePropertyChanged(() => this.PageName);
                }
            }
        }

        public String PageTitle
        {
            get { return pageTitle; }
            set
            {
                if (pageTitle != value)
                {
                    pageTitle = value;
                    this.RaisePropertyChanged(() => this.PageTitle);
                }
            }
        }

        public String PageSecondaryTitle
        {
            get { return pageSecondaryTitle; }
            set
            {
                if (pageSecondaryTitle != value)
                {
                    pageSecondaryTitle = value;
                    this.RaisePropertyChanged(() => this.PageSecondaryTitle);
                }
            }
        }

        /// <summary>
        /// Raised on every assignment; SetSyncProgress assigns only when the state differs and then
        /// raises InitialSyncBarOpacity itself.
        /// </summary>
        public string SyncState
        {
            get { return this.syncState; }
            set
            {
                this.syncState = value;
                this.RaisePropertyChanged(() => this.SyncState);
            }
        }

        /// <summary>
        /// 1 for On and 0 for any other state, so the bar is either fully shown or hidden.
        /// </summary>
        public Double InitialSyncBarOpacity
        {
            get
            {
                return (this.syncState == "On") ? 1 : 0;
            }
        }

        decimal syncProgress = 0.0M;
        /// <summary>
        /// Assigning the fraction also raises SyncProgressPercentage, which is derived from it:
        /// 0.37 gives 37.
        /// </summary>
        public decimal SyncProgress
        {
            get { return syncProgress; }
            set
            {
                syncProgress = value;
                this.RaisePropertyChanged(() => this.SyncProgress);
                this.RaisePropertyChanged(() => this.SyncProgressPercentage);
            }
        }
        public int SyncProgressPercentage
        {
            get
            {
                // Convert.ToInt32 on a decimal rounds halves to even: 0.365 gives 36.5, then 36,
                // while 0.375 gives 38.
                return Convert.ToInt32(this.SyncProgress * 100.0M);
            }
        }

        public string SyncMessage
        {
            get { return this.syncMessage; }
            set
            {
                this.syncMessage = value;
                this.RaisePropertyChanged(() => this.SyncMessage);
            }
        }

        decimal syncSubProgress = 0.0M;
        /// <summary>
        /// Same pair of notifications as SyncProgress, here for progress within a single step.
        /// </summary>
        public decimal SyncSubProgress
        {
            get { return syncSubProgress; }
            set
            {
                syncSubProgress = value;
                this.RaisePropertyChanged(() => this.SyncSubProgress);
                this.RaisePropertyChanged(() => this.SyncSubProgressPercentage);
            }
        }
        public int SyncSubProgressPercentage
        {
            get
            {
                return Convert.ToInt32(this.SyncSubProgress * 100.0M);
            }
        }

        #endregion // Properties

        #region Commands

        /// <summary>
        /// A new RelayCommand is built on each read; its body runs on the dispatcher, checks that
        /// the page service can go back, and lets OnBackKeyPress cancel through CancelEventArgs
        /// before navigating.
        /// </summary>
        public ICommand GoBackCommand
        {
            get
            {
                return new RelayCommand(() =>
                    {
                        this.DispatcherService.BeginInvoke(() =>
                            {
                                if (!pageService.CanNavigateBack()) return;

                                var args = new CancelEventArgs(false);
                                OnBackKeyPress(args);
                                if (!args.Cancel)
                                {
                                    this.navigationService.GoBack();
                                }
                            });
                    });
            }
        }

        /// <summary>
        /// Set by Initialize before OnInitialize runs, so the hook can read them.
        /// </summary>
        public string[] Parameters { get; protected set; }

        #endregion // Commands

        #region Methods

        public void Initialize(String[] parameters)
        {
            Parameters = parameters;
            OnInitialize();
        }

        public void DataBound()
        {
            OnDataBound();
        }

        /// <summary>
        /// Expected after DataBound, whose default clears menuItems; without that clear a second
        /// call adds the platform items again. Subclass items come first, then the support and RAM
        /// items on Windows Phone or Windows Mobile, and BindMenus last so Menus and Buttons
        /// include everything added.
        /// </summary>
        public void ConfigureMenu()
        {

            // Implemented by the derived class to configure menu items
            OnConfigureMenu();

            if (((_deviceType == SyncDeviceType.WinWindowsPhone) || ((_deviceType & SyncDeviceType.WinMobile) == SyncDeviceType.WinMobile)))
            {

                // PageName defaults to the class name, so this matches a PreferencesView page name
                // or a class named LoginViewModel.
                if (PageName == "PreferencesView" || PageName == "LoginViewModel")
                {
                    // Adding support menu items
                    menuItems.AddItem(translationModel["SupportMenu|Support"], 0xF0F0, "Icons.Gadgets.Headphone with Mic.128", new RelayCommand(Support), null);
                }


                // Only one RAM item is offered: Report while memory use is being recorded, Record
                // otherwise; the choice is fixed when the menu is built and is not refreshed when
                // recording starts.
                if (PageName == "PreferencesView" && TelemetryService.IsEnabled("RAM"))
                {
                    if (TelemetryService.MemoryUsageRecording())
                    {
                        menuItems.AddItem("Report RAM Usage", 0xE9CE, "Icons.Gadgets.Headphone with Mic.128", new RelayCommand(LogStats), null);
                    }
                    else
                    {
                        menuItems.AddItem("Record RAM Usage", 0xE9CE, "Icons.Gadgets.Headphone with Mic.128", new RelayCommand(StartRecordingRamUsage), null);
                    }
                }
            }

            // Bind the menu items
            this.BindMenus();

        }

        private void StartRecordingRamUsage()
        {
            TelemetryService.StartMemoryUsageRecording();
        }

        /// <summary>
        /// After the report, only the velvobex_Log table is synced, so the report is uploaded.
        /// </summary>
        private void LogStats()
        {
            TelemetryService.ReportMemoryUsage();
            this.SyncEngine.Synchronize("velvobex_Log");
        }

        private void Support()
        {
            this.NavigationService.Navigate("SupportDialog");
        }

        protected virtual void OnInitialize()
        {
        }

        /// <summary>
        /// Clears the items so ConfigureMenu can rebuild them; an override that skips base keeps
        /// the old items.
        /// </summary>
        protected virtual void OnDataBound()
        {
            this.menuItems.Clear();
        }

        protected virtual void OnConfigureMenu()
        {
        }

        /// <summary>
        /// Menus and Buttons are new lists split on IsButton; they are snapshots, so items added
        /// later appear only after BindMenus runs again.
        /// </summary>
        public void BindMenus()
        {
            this.Menus = this.menuItems.Where(m => !m.IsButton).ToList();
            this.Buttons = this.menuItems.Where(m => m.IsButton).ToList();
            this.RaisePropertyChanged(() => this.HasButtonsOrMenus);
        }

        /// <summary>
        /// The base answer is a completed task holding null.
        /// </summary>
        public virtual Task<PageRedirect> GetNextPage(NavigationDirection mode, string[] parameters)
        {
            return Task.FromResult<PageRedirect>(null);
        }

        public virtual void OnProximityScan(ProximityData[] proximityData)
        {

        }

        #endregion

        #region Properties
        public IList<MenuItem> Menus
        {
            get
            {
                return this.menus;
            }
            set
            {
                this.menus = value;
                this.RaisePropertyChanged(() => this.Menus);
            }
        }

        public IList<MenuItem> Buttons
        {
            get
            {
                return this.buttons;
            }
            set
            {
                this.buttons = value;
                this.RaisePropertyChanged(() => this.Buttons);
            }
        }

        /// <summary>
        /// Read from menuItems itself rather than the bound lists, so it counts items not yet
        /// bound; false once Cleanup has set menuItems to null.
        /// </summary>
        public Boolean HasButtonsOrMenus
        {
            get
            {
                return this.menuItems != null && this.menuItems.Any();
            }
        }

        /// <summary>
        /// First character of the first font-icon item's Icon, or a space when the collection is
        /// null, empty or has no font-icon item.
        /// </summary>
        public char FirstMenuItemIcon
        {
            get
            {
                if (this.menuItems == null || this.menuItems.Count == 0)
                {
                    return ' ';
                }

                var item = this.menuItems.FirstOrDefault(m => m.IsFontIcon);

                if (item != null)
                {
                    return item.Icon[0];
                }

                return ' ';
            }
        }

        /// <summary>
        /// Same selection as FirstMenuItemIcon; null when no font-icon item exists.
        /// </summary>
        public ICommand FirstMenuItemCommand
        {
            get
            {
                if (this.menuItems == null || this.menuItems.Count == 0)
                {
                    return null;
                }

                var item = this.menuItems.FirstOrDefault(m => m.IsFontIcon);

                if (item != null)
                {
                    return item.Command;
                }

                return null;
            }
        }

        public MenuItemCollection MenuItems
        {
            get { return this.menuItems; }
        }
        #endregion

        #region Method

        /// <summary>
        /// Re-raises the four menu property names without rebuilding the lists; call BindMenus when
        /// their contents change.
        /// </summary>
        public void RaiseMenuChanged()
        {
            this.RaisePropertyChanged("Menus");
            this.RaisePropertyChanged("Buttons");
            this.RaisePropertyChanged("HasButtonsOrMenus");
            this.RaisePropertyChanged("MenuItems");
        }

        #endregion

        /// <summary>
        /// Both go through the virtual indexer, so overrides of it and of ReturnMissingProperty
        /// apply, and SuspendEvents controls the notification.
        /// </summary>
        public void SetDynamicValue(string name, object value)
        {
            this[name] = value;
        }

        public object GetDynamicValue(string name)
        {
            return this[name];
        }

        /// <summary>
        /// Runs the action on the thread pool with IsWorking set for its duration; finally clears
        /// it even when the action throws, and the exception then reaches the caller's await.
        /// </summary>
        public async Task PerformWork(System.Func<Task> action)
        {
            await Task.Run(async () =>
            {
                try
                {
                    this.IsWorking = true;
                    await action();
                }
                finally
                {
                    this.IsWorking = false;
                }
            });
        }

        /// <summary>
        /// Reads the CustomerId setting on every access; a present value must parse as a GUID or
        /// Guid.Parse throws. Returns the repository's logo, or the bundled image path string when
        /// there is no setting or no logo.
        /// </summary>
        public object CustomerLogo
        {
            get
            {
                object logo = null;

                var customerReference = settingRepository.GetSetting("CustomerId");

                if (customerReference != null)
                {
                    var customerId = Guid.Parse(customerReference);

                    logo = this.customerRepository.GetCustomerLogo(customerId);
                }

                return logo ?? @"Images\VelvobexLogo.png";
            }
        }

        /// <summary>
        /// Resolves every IResettable from the application-wide Bootstrapper container rather than
        /// this scope, resets each, then forces a full collection and blocks until pending
        /// finalizers have run.
        /// </summary>
        protected void ResetInstances()
        {
            var resettables = Bootstrapper.Container.Resolve<IEnumerable<IResettable>>();

            foreach (var resettable in resettables)
            {
                resettable.Reset();
            }

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private IHardwareService _hardwareService = null;
        private ServerSecurityApi _serverSecurityApi;
        private BillingApi _billingApi = null;
        private AssetApi _assetApi = null;
        /// <summary>
        /// Meant as the final call: it removes the handlers OnUnload removes, disposes what the
        /// property bucket holds, and nulls menuItems and buttons, after which ConfigureMenu,
        /// OnDataBound and OnRefresh would fail on the null collection.
        /// </summary>
        public virtual void Cleanup()
        {
            menuItems.CollectionChanged -= MenuItemsOnCollectionChanged;
            syncEngine.Progress -= syncEngine_Progress;
            syncEngine.Complete -= syncEngine_Complete;
            syncEngine.Failure -= syncEngine_Failure;
            syncEngine.FlagsCleared -= syncEngine_FlagsCleared;

            if (interruptTransport != null)
            {
                interruptTransport.StateChanged -= InterruptTransport_StateChanged;
            }
            var disposables = new List<IDisposable>();
            foreach (var kv in propertyBucket)
            {
                if (kv.Value != null)
                {
                    // A value that is IDisposable is disposed whole and its items are not
                    // examined, even when it is also a list; its disposal waits until the bucket
                    // is cleared.
                    var disposable = kv.Value as IDisposable;
                    if (disposable != null)
                    {
                        disposables.Add(disposable);
                        continue;
                    }

                    // For lists the disposable items are gathered, the list is emptied, and only
                    // then are the items disposed; the list object itself is kept.
                    var list = kv.Value as IList;

                    if (list != null)
                    {
                        var listDisposables = new List<IDisposable>();
                        foreach (var item in list)
                        {
                            var itemDisposable = item as IDisposable;

                            if (itemDisposable != null)
                            {
                                listDisposables.Add(itemDisposable);
                            }
                        }
                        list.Clear();

                        foreach (var d in listDisposables)
                        {
                            d.Dispose();
                        }

                    }
                }
            }
            // Cleared before the deferred disposals, so indexer reads from here on fall to
            // ReturnMissingProperty instead of returning a disposed object.
            propertyBucket.Clear();
            foreach (var d in disposables)
            {
                d.Dispose();
            }

            if (menuItems != null)
                menuItems.Clear();
            menuItems = null;

            if (buttons != null)
                buttons.Clear();
            buttons = null;
        }
    }
}
