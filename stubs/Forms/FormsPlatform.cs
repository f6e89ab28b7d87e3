// Stand-in for the Xamarin.Forms platform of a device (Forms.Init): one UI thread, timers, sizes, alerts.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Velvobex.Stubs.Forms
{
    public class FormsPlatform : IPlatformServices
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static Thread _uiThread;
        // MessagingCenter holds subscribers weakly: this keeps the alert responder alive.
        private static readonly object AlertSubscriber = new object();

        /// <summary>Receives every alert; whoever answers it calls SetResult (true for accept).</summary>
        public static Action<AlertArguments> OnAlert = a => a.SetResult(true);

        /// <summary>Receives every action sheet; whoever answers it calls SetResult with a button or cancel.</summary>
        public static Action<ActionSheetArguments> OnActionSheet = a => a.SetResult(a.Cancel);

        /// <summary>Called with every exception that escapes work on the UI thread.</summary>
        public static Action<Exception> OnError = e => Console.Error.WriteLine(e);

        public static void Init()
        {
            if (_uiThread != null)
            {
                return;
            }

            _uiThread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            _uiThread.Start();
            Device.PlatformServices = new FormsPlatform();
            Device.Info = new ScreenInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            MessagingCenter.Subscribe<Page, AlertArguments>(AlertSubscriber, Page.AlertSignalName, (p, a) => OnAlert(a));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(AlertSubscriber, Page.ActionSheetSignalName, (p, a) => OnActionSheet(a));
        }

        /// <summary>Marks every page of the app as shown by a platform, as a renderer would, so that alerts go out.</summary>
        public static void Show(Application app)
        {
            app.DescendantAdded += (s, e) => { if (e.Element is Page page) page.IsPlatformEnabled = true; };
            app.ModalPushing += (s, e) => e.Modal.IsPlatformEnabled = true;
            if (app.MainPage != null)
            {
                app.MainPage.IsPlatformEnabled = true;
                foreach (var page in app.MainPage.Navigation.NavigationStack)
                {
                    page.IsPlatformEnabled = true;
                }
            }
        }

        /// <summary>Runs the function on the UI thread and hands back its result.</summary>
        public static Task<T> Run<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Queue.Add(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        public static Task Run(Action action) => Run(() => { action(); return true; });

        private static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { OnError(e); }
            }
        }

        private class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Queue.Add(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == _uiThread) d(state); else Run(() => d(state)).Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        private class ScreenInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);
            public override Size ScaledScreenSize => new Size(360, 640);
            public override double ScalingFactor => 3;
        }

        private class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        private class UiTicker : Ticker
        {
            private Timer _timer;

            protected override void EnableTimer() => _timer = new Timer(_ => Queue.Add(() => SendSignals()), null, 16, 16);

            protected override void DisableTimer() => _timer?.Dispose();
        }

        public bool IsInvokeRequired => Thread.CurrentThread != _uiThread;

        /// <summary>
        /// This is always Light, unlike Xamarin.Forms on Android, which follows the system's night
        /// mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Queue.Add(action);

        public Ticker CreateTicker() => new UiTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 20;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// The cancellation token is ignored here, unlike Xamarin.Forms on Android, which passes it
        /// on to the HTTP request.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new System.Net.Http.HttpClient().GetStreamAsync(uri);

        /// <summary>
        /// This throws, unlike Xamarin.Forms on Android, which gives the application's isolated
        /// storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// The URI is only printed, unlike Xamarin.Forms on Android, which starts an activity to
        /// view it.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine($"** open {uri}");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Queue.Add(() =>
            {
                if (!callback()) timer.Dispose();
            }), null, interval, interval);
        }

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// Every view measures 100 by 40 whatever the constraints, unlike Xamarin.Forms on Android,
        /// which measures the native view of a renderer.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
    }
}
