/*
 * Serves as the launcher activity and shows the splash theme. On creation it goes fullscreen and
 * locks portrait orientation on screens smaller than large. On resume it starts the Bootstrapper
 * with the app's assemblies, marks an alert as shown when the launch intent carries its id, clears
 * all notifications and starts MainActivity. NoHistory keeps it out of the back stack.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using AndroidX.Core.App;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Model.ViewModel;
using SQLite;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Velvobex.Portable.UI.Droid
{
    [Activity(Theme = "@style/VelvobexTheme.Splash", MainLauncher = true, NoHistory = true, ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation, LaunchMode = Android.Content.PM.LaunchMode.SingleTop)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
            Configuration config = Application.Context.Resources.Configuration;
            // SizeMask isolates the screen-size bits, so small, normal and undefined sizes are all
            // locked to portrait.
            ScreenLayout masked = config.ScreenLayout & Android.Content.Res.ScreenLayout.SizeMask;
            if (masked != Android.Content.Res.ScreenLayout.SizeLarge && masked != Android.Content.Res.ScreenLayout.SizeXlarge)
            {
                this.RequestedOrientation = ScreenOrientation.Portrait;
            }
        }

        public override void OnBackPressed()
        {
            //do nothing to intercept the back button from going back to Main Activity
        }

        protected override void OnResume()
        {
            base.OnResume();
            // This must run before the Resolve call below, and it runs on every resume.
            Bootstrapper.Run(new[] { typeof(InitialSyncViewModel).GetTypeInfo().Assembly
                    , typeof(SQLiteEntityConnection).GetTypeInfo().Assembly
                    , typeof(Velvobex.Portable.UI.Views.ViewPage).Assembly
                    , this.GetType().Assembly });
            // The "alertId" extra is used only if it parses as a GUID. Otherwise it is ignored.
            if (Intent.Extras != null && Intent.Extras.ContainsKey("alertId") && Guid.TryParse(Intent.Extras.GetString("alertId"), out Guid alertId))
            {
                // mark alert shown, the user is entering the app so it's now read
                Bootstrapper.Resolve<INotificationService>().MarkAlertShown(alertId);
            }
            // Clear old notifications
            NotificationManagerCompat.From(Application.Context).CancelAll();

            Intent mainAct = new Intent(this, typeof(MainActivity));
            // NoAnimation makes the switch from the splash screen to the main screen immediate.
            mainAct.AddFlags(ActivityFlags.NoAnimation);
            StartActivity(mainAct);
        }
    }
}
