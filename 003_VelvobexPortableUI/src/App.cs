/*
 * Builds the app's root: it keeps the host's thread-id callback, adds two assemblies to Jint's
 * cached type resolver, registers the Syncfusion license, hands the settings to the configuration
 * repository, wraps a new MainPage in a NavigationPage and stores two branding colours as
 * application resources. When the app starts, the navigation service is asked to go to "Main".
 */
using System;
using System.Reflection;
using Velvobex.Portable;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.UI.Views;
using Syncfusion.Licensing;
using Xamarin.Forms;

namespace Velvobex.Portable.UI
{
    public partial class App : Application
    {
        public Func<int> GetThreadId;

        public App(AppSettings settings, Func<int> getThreadId)
        {
            GetThreadId = getThreadId;
			
            //Register Views
            Jint.CachedTypeResolver.AddAssembly(typeof(ViewPage).GetTypeInfo().Assembly);
            Jint.CachedTypeResolver.AddAssembly(typeof(Application).GetTypeInfo().Assembly);



            //Registering Syncfusion license key
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");

            Bootstrapper.Container.Resolve<IConfigurationRepository>().SetAppSettings(settings);

            var mainPage = new MainPage();
            MainPage = new NavigationPage(mainPage);

            InitializeComponent();

            // Color.FromHex parses the settings strings here. TerminatePage casts
            // ForegroundBrandingColor out of these resources, so it can only be built after this
            // constructor has run.
            Resources["ForegroundBrandingColor"] = Color.FromHex(settings.PrimaryColour);
            Resources["ForegroundBrandingColorDark"]= Color.FromHex(settings.SecondaryColour);
        }

        protected override void OnStart()
        {
            Bootstrapper.Container.Resolve<INavigationService>().Navigate("Main");
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
        protected virtual void Dummy()
        {
            var x = decimal.Parse("0");
        }
    }
}
