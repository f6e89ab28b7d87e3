/*
 * Hosts the Xamarin.Forms app on Android and links Android lifecycle events to the app's services.
 * OnCreate installs crash handlers, starts Forms and loads App with settings read from an embedded
 * JSON file, then prepares orientation, notifications, NFC and a DataWedge receiver, and finally
 * publishes itself as Instance. OnStart builds the Bootstrapper container if none exists. OnResume
 * and OnPause turn NFC foreground dispatch and the receiver on and off. Scanned NFC tags come back
 * through OnNewIntent into NfcForms, whose NewTag event is passed on to whichever callback was
 * last given to StartNfc.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Android;
using Android.App;
using Android.Content;
using Android.Nfc;
using Android.OS;
using Android.Runtime;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.NdefLibrary;
using Velvobex.Portable.Models;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI.Droid.Hardware.DataWedge;
using Velvobex.Portable.UI.Droid.Hardware.Nfc;
using Velvobex.Portable.UI.Hardware.Nfc;
using Velvobex.Portable.UI.Views;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using Rg.Plugins.Popup;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Droid
{
    /// <summary>
    /// The listed configuration changes are handled without restarting the activity. SingleTop
    /// means intents aimed at a running instance, including the NFC pending intent, arrive in
    /// OnNewIntent instead of creating a new activity.
    /// </summary>
    [Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.UiMode | Android.Content.PM.ConfigChanges.ScreenLayout | Android.Content.PM.ConfigChanges.FontScale, WindowSoftInputMode = Android.Views.SoftInput.AdjustPan, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, NoHistory = false)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Stays null when the device has no NFC service; every NFC call here checks for null
        /// first.
        /// </summary>
        private static NfcAdapter _nfcAdapter;
        /// <summary>
        /// Set in OnCreate and used without a null check by WriteNfc and OnNewIntent.
        /// </summary>
        private static NfcForms _nfcForm;
        /// <summary>
        /// Handler for the current screen. StartNfc replaces it, StopNfc clears it, and OnResume
        /// passes it back to StartNfc so that dispatch is turned back on with the same handler
        /// after a pause.
        /// </summary>
        private static Action<NfcFormsTag> _nfcCallback;
        /// <summary>
        /// Created in OnCreate, registered in OnResume and unregistered in OnPause.
        /// </summary>
        private DataWedgeReceiver _receiver;

        /// <summary>
        /// Always returns null; its only effect is that this class refers to the Mono.Data.Sqlite
        /// command type.
        /// </summary>
        public Mono.Data.Sqlite.SqliteCommand FoolTheLinker { get { return null; } }

        /// <summary>
        /// Set as the last step of OnCreate. GetPendingIntent, StartNfc and StopNfc depend on it,
        /// so they must run after that point.
        /// </summary>
        public static MainActivity Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Time of the most recent OnLowMemory call, and null until the first one.
        /// </summary>
        public static DateTimeOffset? ReceivedMemoryWarning
        {
            get;
            private set;
        }

        /// <summary>
        /// Resolved again from the Bootstrapper on each access, so it only works after the
        /// container has been built.
        /// </summary>
        public ITelemetryService TelemetryService => Bootstrapper.Resolve<ITelemetryService>();

        /// <summary>
        /// Request code 0 and SingleTop make the intent return to the running activity. NFC calls
        /// ask for a mutable intent so the system can add the tag data to it.
        /// </summary>
        public static PendingIntent GetPendingIntent(bool mutable = false)
        {
            Intent intent = new Intent(MainActivity.Instance, MainActivity.Instance.GetType()).AddFlags(ActivityFlags.SingleTop);
            return PendingIntent.GetActivity(MainActivity.Instance, 0, intent, mutable ? PendingIntentFlags.Mutable : PendingIntentFlags.Immutable);
        }

        /// <summary>
        /// True from OnPause until the next OnResume.
        /// </summary>
        public static bool IsInBackground
        {
            get;
            private set;
        }

        public override void OnBackPressed()
        {
            // base.OnBackPressed is passed in rather than called, so the popup library decides
            // whether normal back handling runs. A true result leads to the top popup being popped
            // with animation.
            if (Popup.SendBackPressed(base.OnBackPressed))
            {
                PopupNavigation.Instance.PopAsync(true);
            }
        }

        public override void OnLowMemory()
        {
            // Logging failures are ignored so that base.OnLowMemory still runs, for example when
            // the container does not exist yet.
            try
            {
                ReceivedMemoryWarning = DateTimeOffset.Now;
                Bootstrapper.Container.Resolve<ILoggingService>().Error(GetType().Name, null, "Low memory warning");
            }
            catch
            {
            }

            base.OnLowMemory();
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Both permission libraries get the result, since each one completes its own pending
            // requests.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnStop()
        {
            TelemetryService.RecordTelemetry("Activity", "Main activity stopped");
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            TelemetryService.RecordTelemetry("Activity", "Application being closed");
            base.OnDestroy();
        }

        protected override void OnPause()
        {
            IsInBackground = true;
            base.OnPause();

            // Foreground dispatch is only allowed while the activity is resumed, so it is dropped
            // here and turned back on in OnResume.
            _nfcAdapter?.DisableForegroundDispatch(this);

            UnregisterReceiver(_receiver);
        }

        protected override void OnRestart()
        {
            TelemetryService.RecordTelemetry("Activity", "Main activity restarted");
            base.OnRestart();
        }

        protected override void OnResume()
        {
            TelemetryService.RecordTelemetry("Activity", "Main activity resumed");

            IsInBackground = false;
            base.OnResume();

            // Register NFC
            StartNfc(_nfcCallback);

#pragma warning disable CS0618
            if (Resources != null)
            {
                try
                {
                    if ((int)Build.VERSION.SdkInt >= 34)
                    {
                        RegisterReceiver(_receiver, new IntentFilter(Resources.GetString(Resource.String.dataWedgeAction)), ActivityFlags.GrantWriteUriPermission);
                    }
                    else
                    {
                        RegisterReceiver(_receiver, new IntentFilter(Resources.GetString(Resource.String.dataWedgeAction)));
                    }
                }
                catch (Exception ex)
                {
                    // A logging failure is swallowed as well, so a registration error never stops
                    // the resume.
                    try
                    {
                        Bootstrapper.Container.Resolve<ILoggingService>().Error(GetType().Name, ex, $"Error registering receiver. {ex.Message}");
                    }
                    catch
                    {
                    }
                }
            }
#pragma warning restore CS0618

            // The result is ignored; this call only writes the availability code to the console.
            IsPlayServicesAvailable();
        }

        // Database connections and localization need to be done in onStart due to
        // potential for timeout issues on slower devices
        protected override void OnStart()
        {
            // Bootstrapper.Run is called only when no container exists, so a restart within the
            // same process reuses the existing container. It scans the assemblies that hold these
            // four types.
            if (Bootstrapper.Container == null)
            {
                Bootstrapper.Run(typeof(Model.ViewModel.InitialSyncViewModel).GetTypeInfo().Assembly,
                    typeof(SQLite.SQLiteEntityConnection).GetTypeInfo().Assembly,
                    typeof(ViewPage).Assembly,
                    GetType().Assembly);
            }

            base.OnStart();
        }

        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);

            InitFontScale();
            Popup.Init(this.BaseContext);
            Xamarin.Essentials.Platform.Init(this, bundle);
            // The crash handlers are installed before Forms starts and the app loads, so failures
            // during startup are logged too.
            AppDomain.CurrentDomain.UnhandledException += DotNetUnhandledException;
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += AndroidUnhandledException;
            Java.Lang.Thread.DefaultUncaughtExceptionHandler = new JavaExceptionHandler();

            Xamarin.Forms.Forms.Init(this, bundle);
            Xamarin.FormsMaps.Init(this, bundle);

            Func<int> threadProvider = () => { return Thread.CurrentThread.ManagedThreadId; };
            // The thread provider reports the managed id of whichever thread calls it.
            LoadApplication(new App(GetConfig(), threadProvider));
            CrossCurrentActivity.Current.Init(this, bundle);

            // Check for tablet and lock rotation to landscape
            if (Android.App.Application.Context.Resources?.Configuration != null)
            {
                Android.Content.Res.ScreenLayout screenLayoutSize = Android.App.Application.Context.Resources.Configuration.ScreenLayout;
                // Configuration.ScreenLayout also carries flags besides size. The mask keeps only
                // the size bits, so a large screen with extra flags still matches SizeLarge.
                screenLayoutSize &= Android.Content.Res.ScreenLayout.SizeMask;

                if (screenLayoutSize == Android.Content.Res.ScreenLayout.SizeXlarge || screenLayoutSize == Android.Content.Res.ScreenLayout.SizeLarge)
                {
                    // Large and extra-large screens may turn to any orientation the sensor
                    // reports; all other screens are fixed to portrait.
                    RequestedOrientation = Android.Content.PM.ScreenOrientation.FullSensor;
                }
                else
                {
                    RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
                }
            }

            // Set up notification support
            if (IsPlayServicesAvailable())
            {
                CreateNotificationChannel();
            }

            // Set up NFC this device supports it
            NfcManager nfcManager = (NfcManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NfcService);
            // Without an NFC service, _nfcAdapter stays null and StartNfc and StopNfc do nothing.
            if (nfcManager != null)
            {
                _nfcAdapter = nfcManager.DefaultAdapter;
            }

            // NfcForms is registered and then fetched, so _nfcForm is the same instance that Forms
            // code receives through INfcForms.
            DependencyService.Register<INfcForms, NfcForms>();

            _nfcForm = DependencyService.Get<INfcForms>() as NfcForms;
            if (_nfcForm != null)
            {
                _nfcForm.NewTag += NfcNewTag;
            }

            _receiver = new DataWedgeReceiver();

            PreventLinkerFromStrippingCommonLocalizationReferences();
            StoreStatusBarSize();

            Instance = this;
        }

        private void StoreStatusBarSize()
        {
            try
            {
                if (Resources?.DisplayMetrics == null)
                {
                    return;
                }

                int id = Resources.GetIdentifier("status_bar_height", "dimen", "android");
                if (id <= 0)
                {
                    return;
                }

                // Turns the status bar height from pixels into density-independent units, cutting
                // off any fraction. For example, 75 px at density 3.0 gives 25.
                int result = (int)(Resources.GetDimensionPixelSize(id) / Resources.DisplayMetrics.Density);
                Bootstrapper.Resolve<IHardwareService>().StatusBarSize = result;
            }
            catch (Exception ex)
            {
                Bootstrapper.Container.Resolve<ILoggingService>().Error(GetType().Name, ex, $"Error getting fringe size. {ex.Message}");
            }
        }

        private AppSettings GetConfig()
        {
            try
            {
                // A missing resource, an unreadable stream or malformed JSON all end in the catch
                // below.
                using (var stream = typeof(MainActivity).GetTypeInfo().Assembly.GetManifestResourceStream("Velvobex.Portable.UI.Droid.appsettings.json"))
                using (var reader = new StreamReader(stream))
                {
                    return JsonConvert.DeserializeObject<AppSettings>(reader.ReadToEnd());
                }
            }
            catch
            {
                // Fallback settings with empty CustomerId and ProvisionReference, so the app can
                // still start without the embedded file.
                return new AppSettings
                {
                    PrimaryColour = "#00A0E3",
                    SecondaryColour = "#006189",
                    CustomerId = "",
                    ProvisionReference = ""
                };
            }
        }

        private void NfcNewTag(object sender, NfcFormsTag e)
        {
            // Tags that arrive after StopNfc has cleared the callback are dropped.
            _nfcCallback?.Invoke(e);
        }

        public static void StartNfc(Action<NfcFormsTag> callback)
        {
            _nfcCallback = callback;

            if (_nfcAdapter != null)
            {
                // The intent filter matches tech-discovered intents. Each inner array lists techs
                // that must all be present, and the arrays are alternatives, so a tag matches if
                // it supports either Ndef or MifareClassic.
                _nfcAdapter.EnableForegroundDispatch(MainActivity.Instance, GetPendingIntent(mutable: true),
                    new[] { new IntentFilter(NfcAdapter.ActionTechDiscovered) },
                    new[] { new string[] { "android.nfc.tech.Ndef" }, new[] { "android.nfc.tech.MifareClassic" } });
            }
        }

        public static void StopNfc()
        {
            _nfcCallback = null;
            // Dispatch is disabled only when the adapter is on. If the activity is in the wrong
            // state to do this, the IllegalStateException is logged as a warning instead of
            // thrown.
            if (_nfcAdapter != null && _nfcAdapter.IsEnabled)
            {
                try
                {
                    _nfcAdapter.DisableForegroundDispatch(Instance);
                }
                catch (Java.Lang.IllegalStateException ex)
                {
                    Bootstrapper.Container.Resolve<ILoggingService>().Warn("MainActivity", ex, $"Error stopping NFC. {ex.Message}");
                }
            }
        }

        public static void WriteNfc(NdefMessage message)
        {
            _nfcForm.WriteTag(message);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // NfcForms reads the tag from the intent and raises NewTag, which reaches the current
            // callback through NfcNewTag.
            _nfcForm.OnNewIntent(this, intent);
        }

        private void AndroidUnhandledException(object sender, RaiseThrowableEventArgs e)
        {
            UnhandledException(sender, e.Exception);
            // Marking the exception handled tells the Android runtime that it has been dealt with
            // here.
            e.Handled = true;
            TelemetryService.RecordTelemetry("Activity", "Application crashed in Android");
        }

        private void DotNetUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is cast with as, so any object that is not an Exception is passed on
            // as null.
            UnhandledException(sender, e.ExceptionObject as Exception);
            TelemetryService.RecordTelemetry("Activity", "Application crashed in .NET");
        }

        /// <summary>
        /// Shared by the .NET, Android and Java crash handlers. Each one logs a fatal entry that
        /// includes the exception message.
        /// </summary>
        internal static void UnhandledException(object sender, Exception exception)
        {
            Debugger.Break();
            Bootstrapper.Container.Resolve<ILoggingService>().Fatal("MainActivity", exception, "Unhandled exception. {0}", exception.Message);
        }

        public bool IsPlayServicesAvailable()
        {
            int resultCode = Android.Gms.Common.GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            Console.WriteLine("IsGooglePlayServicesAvailable: " + resultCode.ToString());
            // Any code other than Success, such as a missing or outdated Play Services install,
            // gives false.
            return resultCode == Android.Gms.Common.ConnectionResult.Success;
        }

        private void CreateNotificationChannel()
        {
            // Notification channels exist only from API 26, so older devices skip this step.
            if ((int)Build.VERSION.SdkInt < 26)
            {
                Console.WriteLine("Skipping notification channel: Build.VERSION.SdkInt = " + Build.VERSION.SdkInt.ToString());
                return;
            }

            var channel = new Android.App.NotificationChannel(Portable.UI.Droid.Services.NotificationService.ChannelId,
                "FCM Notifications",
                Android.App.NotificationImportance.Default)
            {
                Description = "Firebase Cloud Messages appear in this channel"
            };

            var notificationManager = (Android.App.NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
            notificationManager?.CreateNotificationChannel(channel);
        }

        private void InitFontScale()
        {
            if (WindowManager?.DefaultDisplay == null)
            {
                return;
            }

            Android.Util.DisplayMetrics metrics = new Android.Util.DisplayMetrics();
            this.WindowManager.DefaultDisplay.GetRealMetrics(metrics);
            // Making the scaled density equal the plain density makes text ignore the user's font
            // size setting; FontScale is listed among the handled configuration changes.
            metrics.ScaledDensity = metrics.Density;

            // The real metrics are copied into the activity's resources, so later layout uses
            // them.
            this.Resources?.DisplayMetrics?.SetTo(metrics);
        }

        private void PreventLinkerFromStrippingCommonLocalizationReferences()
        {
            // Each calendar is created and thrown away at once; only the reference to each type
            // has any effect.
            new ChineseLunisolarCalendar();
            new GregorianCalendar();
            new HebrewCalendar();
            new HijriCalendar();
            new JapaneseCalendar();
            new JapaneseLunisolarCalendar();
            new JulianCalendar();
            new KoreanCalendar();
            new KoreanLunisolarCalendar();
            new PersianCalendar();
            new TaiwanCalendar();
            new TaiwanLunisolarCalendar();
            new ThaiBuddhistCalendar();
            new UmAlQuraCalendar();
        }

        /// <summary>
        /// Set in OnCreate as the default handler for uncaught Java exceptions, which it passes on
        /// to MainActivity.UnhandledException.
        /// </summary>
        private class JavaExceptionHandler : Java.Lang.Object, Java.Lang.Thread.IUncaughtExceptionHandler
        {
            /// <summary>
            /// Constructor used by the Java interop layer when it wraps an existing Java object.
            /// </summary>
            public JavaExceptionHandler(System.IntPtr handle, JniHandleOwnership transfer)
               : base(handle, transfer) { }

            public JavaExceptionHandler()
            {
            }

            public void UncaughtException(Java.Lang.Thread thread, Java.Lang.Throwable ex)
            {
                MainActivity.UnhandledException(null, ex);
            }
        }
    }
}
