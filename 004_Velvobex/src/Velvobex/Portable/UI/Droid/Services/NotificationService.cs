/*
 * Posts Android notifications, toasts and sounds for the shared notification service, and manages
 * the push token and the notification permission. ShowPushNotification builds a notification
 * tagged by the caller, and once more than three of the app's notifications are active it also
 * posts a group summary. ShowLockNotification routes through it with the app title.
 * RegisterBackgroundNotifications stores the current Firebase token in settings before handing
 * over to the base class, and RegisterForPushNotifications asks for the notification permission on
 * newer Android versions.
 */
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Widget;
using Java.Util.Concurrent;
using Velvobex.Portable.Database;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Serializer;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI.Helpers;
using Velvobex.Portable.UI.UI;
using IOPath = System.IO.Path;

namespace Velvobex.Portable.UI.Droid.Services
{
    public class NotificationService : NotificationServiceBase
    {
        /// <summary>
        /// The channel builders use on API 26 and above.
        /// </summary>
        internal static readonly string ChannelId = "GeneralAlerts";
        /// <summary>
        /// Every notification uses this id, so the tag alone tells them apart, and posting again
        /// with the same tag replaces that notification.
        /// </summary>
        private const int NotificationId = 0;
        /// <summary>
        /// Static, so it is shared across service instances and resets only when the process
        /// restarts.
        /// </summary>
        private static bool _pushTokenChecked;

        public NotificationService(IDeviceService deviceService
            , ISoundService soundService
            , ISettingRepository settingRepository
            , ISyncCommunicator syncCommunicator
            , IDatabaseFactory databaseFactory
            , IProvisioningService provisioningService
            ) : base(deviceService, soundService, settingRepository, syncCommunicator, databaseFactory,
                provisioningService)
        {
        }

        public static void ShowPushNotification(string appTitle, string message, string soundName, bool vibrate,
            int badgeNumber, string tag)
        {
            var builder = CreateNotificationBuilder();

            if (!string.IsNullOrWhiteSpace(appTitle))
            {
                builder.SetContentTitle(appTitle);
            }

            //Ensure notification opens the correct activity
            if (MainActivity.Instance != null)
            {
                // While the activity exists, its own pending intent is used; otherwise a one-shot,
                // immutable intent that starts MainActivity is used.
                builder.SetContentIntent(MainActivity.GetPendingIntent(false));
            }
            else
            {
                var intent = new Intent(Application.Context, typeof(MainActivity));
                builder.SetContentIntent(PendingIntent.GetActivity(Application.Context, 0, intent,
                    PendingIntentFlags.OneShot | PendingIntentFlags.Immutable));
            }

            // Auto-cancel removes the notification when it is tapped, and the shared "Default"
            // group lets a summary collect these notifications.
            builder.SetAutoCancel(true)
                .SetContentText(message)
                .SetGroup("Default")
                .SetSmallIcon(Resource.Drawable.notification);

            // Zero or negative counts leave the number unset.
            if (badgeNumber > 0)
            {
                builder.SetNumber(badgeNumber);
            }

            var notification = builder.Build();
            var notificationManager =
                (NotificationManager) Application.Context.GetSystemService(Context.NotificationService);
            notificationManager?.Notify(tag, NotificationId, notification);

            var activeNotifications = notificationManager?.GetActiveNotifications();
            // Counts the app's active notifications after this one is posted, including any
            // earlier summary. For example, a fourth tagged notification makes four, which
            // triggers the summary.
            if (activeNotifications?.Length > 3)
            {
                //Create a group notification summary, this is meaningless when viewed on the Android device
                //but is necessary to get the Android Wear device to allow the individual notifications to be cleared
                //when one is cleared (ref: http://developer.android.com/training/wearables/notifications/pages.html)
                var summaryBuilder = CreateNotificationBuilder();

                //Ensure notification opens the correct activity
                if (MainActivity.Instance != null)
                {
                    summaryBuilder.SetContentIntent(MainActivity.GetPendingIntent(false));
                }
                else
                {
                    var intent = new Intent(Application.Context, typeof(MainActivity));
                    summaryBuilder.SetContentIntent(PendingIntent.GetActivity(Application.Context, 0, intent,
                        PendingIntentFlags.OneShot | PendingIntentFlags.Immutable));
                }

                if (!string.IsNullOrWhiteSpace(appTitle))
                {
                    summaryBuilder.SetContentTitle(appTitle);
                }

                summaryBuilder.SetAutoCancel(true)
                    .SetContentText("Multiple")
                    .SetGroup("Default")
                    .SetGroupSummary(true)
                    .SetSmallIcon(Resource.Drawable.notification);

                notification = summaryBuilder.Build();
                // A null tag with the shared id means each summary replaces the previous one.
                notificationManager.Notify(null, NotificationId, notification);
            }
        }

        public override void ShowLockNotification(string message, string soundName, bool vibrate, int badgeNumber,
            string tag)
        {
            // Passes AppTitle from the base class as the title.
            ShowPushNotification(AppTitle, message, soundName, vibrate, badgeNumber, tag);
        }

        private static Notification.Builder CreateNotificationBuilder()
        {
            Notification.Builder builder;

            // Below API 26 the constructor without a channel is used, since notification channels
            // arrive in 26.
            if ((int) Build.VERSION.SdkInt < 26)
            {
                builder = new Notification.Builder(Application.Context);
            }
            else
            {
                builder = new Notification.Builder(Application.Context, ChannelId);
            }

            return builder;
        }

        /// <summary>
        /// Also counts as background when no MainActivity instance is set.
        /// </summary>
        public override bool IsInBackground => MainActivity.Instance == null || MainActivity.IsInBackground;

        protected override void ShowOnScreenNotification(string message, string soundName, bool vibrate)
        {
            // The toast is queued through DispatcherHelper, while the sound starts at once without
            // waiting for it.
            DispatcherHelper.BeginInvoke(() =>
            {
                using (var toast = Toast.MakeText(Application.Context, message, ToastLength.Long))
                {
                    toast?.Show();
                }
            });

            PlaySound(soundName, vibrate);
        }

        public override Task RegisterBackgroundNotifications()
        {
            try
            {
                //null indicates google play services isn't available on the device
                var instance = Firebase.Iid.FirebaseInstanceId.Instance;
                if (instance != null)
                {
                    // Written when the stored token differs from Firebase's, or on the first check
                    // in this process; BgNotificationUpdated is set to the string "True" to flag
                    // the change.
                    if (SettingRepository.GetSetting("PushToken", null) != instance.Token || !_pushTokenChecked)
                    {
                        SettingRepository.SetSetting("PushToken", instance.Token);
                        SettingRepository.SetSetting("BgNotificationUpdated",
                            true.ToString());
                        _pushTokenChecked = true;
                    }
                }
            }
            catch (Java.Lang.IllegalStateException e)
            {
                Logger.Error(e, $"Firebase initialisation failed. {e.Message}");
                // The base registration is skipped and a completed task is returned; other
                // exception types are not caught here.
                return Task.FromResult(false);
            }

            return base.RegisterBackgroundNotifications();
        }

        public override void RegisterForPushNotifications()
        {
            // The runtime permission exists from Android 13 (Tiramisu); earlier versions return
            // without asking.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Tiramisu)
            {
                return;
            }

            if (MainActivity.Instance.CheckSelfPermission(Manifest.Permission.PostNotifications) == Permission.Granted)
            {
                return;
            }

            // Uses request code 0 and relies on MainActivity.Instance being set.
            MainActivity.Instance.RequestPermissions(new[]
            {
                Manifest.Permission.PostNotifications
            }, 0);
        }
    }
}
