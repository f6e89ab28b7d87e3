/*
 * Shows alerts to the user and keeps push-notification registration in step with stored settings.
 * SetBackgroundTables and SetPushToken save their values through SettingRepository and raise the
 * BgNotificationUpdated flag. RegisterBackgroundNotifications then sends one subscription to the
 * sync service and clears the flag once that call succeeds. ShowToast picks a lock-screen or
 * on-screen notice based on the abstract IsInBackground. GetFirstAlert hands out in-memory alerts
 * first, then the oldest unshown alert row. MarkAlertShown stamps a row, or records its id in a
 * static set when the row has not been synced yet, and GetFirstAlert later drains that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velvobex.Portable.Models;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Helpers;
using Velvobex.Portable.UI.Views;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;
using Velvobex.Portable.Services;
using Xamarin.Forms;
using XLabs.Forms.Controls;

namespace Velvobex.Portable.UI.UI
{
    /// <summary>
    /// Subclasses supply IsInBackground and may override ShowLockNotification,
    /// ShowOnScreenNotification, RegisterBackgroundNotifications and the push-registration members;
    /// the base ShowLockNotification and RegisterForPushNotifications do nothing.
    /// </summary>
    public abstract class NotificationServiceBase : INotificationService
    {
        private string _appTitle;
        /// <summary>
        /// Static, so one flag is shared by every instance; SetPushToken sets it when nothing
        /// changed, and RegisterBackgroundNotifications sets it on every path except when no push
        /// token is stored.
        /// </summary>
        private static bool _subscribedForPush;
        /// <summary>
        /// Static and starts true, so the first SetPushToken call in the process goes on to
        /// registration even when the token is unchanged; it turns false only after a provisioned
        /// registration attempt.
        /// </summary>
        private static bool _firstRun = true;
        private readonly IDeviceService _deviceService;
        private readonly ISoundService _soundService;
        private readonly ISyncCommunicator _syncCommunicator;
        private readonly IDatabaseFactory _databaseFactory;
        /// <summary>
        /// In-memory alerts that carry only a message; GetFirstAlert returns these before any
        /// database alert, and this queue is not locked, unlike _notifiedAlerts.
        /// </summary>
        private readonly Queue<Alert> _transientAlerts = new Queue<Alert>();
        /// <summary>
        /// Ids that MarkAlertShown received before their rows existed locally; static and guarded
        /// by lock, so every instance and thread sees one set.
        /// </summary>
        private static readonly HashSet<Guid> _notifiedAlerts = new HashSet<Guid>();
        private readonly IProvisioningService _provisioningService;

        static NotificationServiceBase()
        {
            Logger = Logger.GetLogger(typeof(NotificationServiceBase));
        }

        protected NotificationServiceBase(IDeviceService deviceService, ISoundService soundService, ISettingRepository settingRepository, ISyncCommunicator syncCommunicator, IDatabaseFactory databaseFactory, IProvisioningService provisioningService)
        {
            _deviceService = deviceService;
            _soundService = soundService;
            SettingRepository = settingRepository;
            _syncCommunicator = syncCommunicator;
            _databaseFactory = databaseFactory;
            _provisioningService = provisioningService;
        }

        protected static Logger Logger { get; }

        protected ISettingRepository SettingRepository { get; }

        public async Task SetBackgroundTables(string[] tables)
        {
            // Stores the list as one comma-joined string, e.g. {"Orders","Tasks"} becomes
            // "Orders,Tasks"; null becomes the empty string.
            var val = tables == null ? string.Empty : string.Join(",", tables);
            // Settings hold booleans as bool.ToString() text, so the flag is compared against
            // "True".
            var updated = SettingRepository.GetSetting("BgNotificationUpdated", false.ToString()) == true.ToString();
            // Skips work only when the list is unchanged and no earlier update is still waiting to
            // be sent.
            if (SettingRepository.GetSetting("BackgroundTables", string.Empty).Equals(val) && !updated) return;

            SettingRepository.SetSetting("BackgroundTables", val);
            // Raising the flag before registering means a failed or skipped registration is
            // retried on a later call, since only a successful subscribe clears it.
            SettingRepository.SetSetting("BgNotificationUpdated", true.ToString());
            await RegisterBackgroundNotifications();
        }

        public async Task SetPushToken(string token)
        {
            var updated = SettingRepository.GetSetting("BgNotificationUpdated", false.ToString()) == true.ToString();
            // All three must hold to return early; on the process's first call _firstRun forces a
            // fresh registration.
            if (SettingRepository.GetSetting("PushToken", string.Empty).Equals(token) && !updated && !_firstRun)
            {
                _subscribedForPush = true;
                return;
            }

            SettingRepository.SetSetting("PushToken", token);
            SettingRepository.SetSetting("BgNotificationUpdated", true.ToString());

            // we need to be provisioned in order to subscribe for push notifications
            if (!_provisioningService.IsProvisioned())
                return;

            // _firstRun is cleared only here, so while the device is unprovisioned the next call
            // with the same token still goes through.
            await RegisterBackgroundNotifications();
            _firstRun = false;
        }

        public virtual async Task RegisterBackgroundNotifications()
        {
            // Nothing pending: the device is treated as already subscribed without calling the
            // server.
            if (SettingRepository.GetSetting("BgNotificationUpdated", false.ToString()) != true.ToString())
            {
                _subscribedForPush = true;
                return;
            }

            var pushToken = SettingRepository.GetSetting("PushToken", null);
            // Without a token there is nothing to subscribe; the flag stays raised and
            // _subscribedForPush keeps its value.
            if (pushToken == null)
                return;

            // Splitting restores the array; an empty setting yields one empty-string element, not
            // an empty array.
            var tables = SettingRepository.GetSetting("BackgroundTables", string.Empty).Split(',');

            try
            {
                await _syncCommunicator.SubscribeForPushNotifications(new SyncSubscription
                {
                    DeviceIdentifier = _deviceService.GetDeviceInfo().Identifier,
                    PushToken = pushToken,
                    Tables = tables
                });
                // Clearing the flag only after the call succeeds is what lets later calls skip
                // when nothing changed.
                SettingRepository.SetSetting("BgNotificationUpdated", false.ToString());
                Logger.Info("Subscribed for push notifications, token: {0}, tables: {1}", pushToken, string.Join(",", tables));
                _subscribedForPush = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to subscribe for push notifications");
                // On failure the flag stays raised, so the next SetBackgroundTables or
                // SetPushToken call, or a direct call here, tries again.
                _subscribedForPush = true;
            }
        }

        public void ShowToast(string message, string soundName, bool vibrate, int badgeNumber, Guid? alertId)
        {
            // The alert id, when given, becomes the lock notification's tag as text; the on-screen
            // path ignores badge and id.
            if (IsInBackground)
                ShowLockNotification(message, soundName, vibrate, badgeNumber, alertId?.ToString());
            else
                ShowOnScreenNotification(message, soundName, vibrate);
        }

        protected virtual void ShowOnScreenNotification(string message, string soundName, bool vibrate)
        {
            // Works only when the current page's content is a PopupLayout with content; otherwise
            // the toast is dropped without notice.
            var page = ViewPage.Current.Content as PopupLayout;

            if (page == null || page.Content == null) return;

            // InputTransparent lets touches pass through the toast to the page underneath.
            var grid = new Grid { InputTransparent = true };
            
            var rb = new RoundedBox() { CornerRadius=20, BackgroundColor = Color.FromHex("#99000000") };
            grid.Children.Add(rb);

            var text = message + "\n";
            var normalTextGrid = new Grid { Padding = 20 };
            var normalTextLabel = new Label { Text = text, TextColor = Color.White, FontSize = 16, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center };
            normalTextGrid.Children.Add(normalTextLabel);
            grid.Children.Add(normalTextGrid);

            // The views are built on the caller's thread; showing, animating and sound are posted
            // to the UI dispatcher.
            DispatcherHelper.BeginInvoke(() =>
            {
                // The toast is 300 wide and centred: for a parent 400 wide, x is (400-300)/2 = 50;
                // y is 80% of the height, e.g. 640 for an 800-high parent.
                page.ShowPopup(grid, Constraint.RelativeToParent((RelativeLayout parent) => {
                    return (parent.Width - 300) / 2;
                }), Constraint.RelativeToParent((RelativeLayout parent) => {
                    return parent.Height * 0.8;
                }), Constraint.Constant(300), null);
                (page.Content as VisualElement).InputTransparent = ((ContentView)page).Content.InputTransparent = false;
                // Fades in over 250 ms at 16 ms steps as d goes from 0 to 0.7; text alpha is
                // d+0.3, so it runs from 0.3 to 1.0.
                grid.Animate("showing", new Animation(d =>
                {
                    rb.BackgroundColor = Color.Black.MultiplyAlpha(d);
                    normalTextLabel.TextColor = Color.White.MultiplyAlpha(d+0.3);
                }, 0, 0.7), 16, 250);
                PlaySound(soundName, vibrate);
                // After 6 seconds the fade runs back from 0.7 to 0, and the popup is dismissed on
                // the step where d reaches 0.
                Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(6));
                    DispatcherHelper.BeginInvoke(() =>
                    {
                        grid.Animate("hiding", new Animation(d => 
                        {
                            rb.BackgroundColor = Color.Black.MultiplyAlpha(d);
                            normalTextLabel.TextColor = Color.White.MultiplyAlpha(d+0.3);
                            if (d <= 0) page.DismissPopup(grid);
                        }, 0.7, 0), 16, 250);
                    });
                });
            });
        }

        protected void PlaySound(string soundName, bool vibrate)
        {
            // A null or empty sound name means no sound and no vibration, even when vibrate is
            // true.
            if (!string.IsNullOrEmpty(soundName))
                _soundService.PlaySound(soundName, vibrate);
        }

        public void ShowTileNotification(string message)
        {
        }

        public virtual void ShowLockNotification(string message, string soundName, bool vibrate, int badgeNumber, string tag)
        {
        }

        protected string AppTitle
        {
            get
            {
                // Fetched once and cached; a null title is not cached, so it is fetched again on
                // each read.
                return _appTitle ?? (_appTitle = _deviceService.GetDeviceInfo().AppTitle);
            }
        }

        public virtual bool RegisteredForPushNotifications
        {
            get { return _subscribedForPush; }
        }

        public virtual void RegisterForPushNotifications()
        {
            //noop
        }

        public Alert GetFirstAlert()
        {
            // Transient alerts are dequeued, so each is returned only once.
            if (_transientAlerts.Any())
                return _transientAlerts.Dequeue();

            using (var connection = _databaseFactory.GetConnection())
            {
                Alert alert;
                while (true)
                {
                    // Picks the oldest row, by Created, whose NotifiedLocal is still null.
                    alert =
                        connection.ExecuteEntity<Alert>(
                            DBQuery.SelectAll("velvobex_Alert").TopN(1).From("velvobex_Alert").Where(DBField.Field("velvobex_Alert", "NotifiedLocal"), Compare.IsNull, DBParam.ParamWithValue(null))
                                .OrderBy(DBField.Field("velvobex_Alert", "Created"), Order.Asc));

                    if (alert == null)
                        return null;

                    // we fetched an alert that has been shown, but it hasn't been marked by the server as shown
                    lock (_notifiedAlerts)
                    {
                        // This row was reported shown before sync delivered it: stamp it now, drop
                        // the id and look again; the loop ends because a stamped row no longer
                        // matches the NotifiedLocal-is-null filter.
                        if (_notifiedAlerts.Contains(alert.AlertId))
                        {
                            connection.Execute(
                                DBQuery.Update("velvobex_Alert").Set("NotifiedLocal", DBParam.ParamWithValue(DateTimeOffset.Now))
                                    .AndSet("DeviceIdentifier", DBParam.ParamWithValue(_deviceService.GetDeviceInfo().Identifier))
                                    .Where(DBField.Field("velvobex_Alert", "AlertId"), Compare.Equals, DBParam.ParamWithValue(alert.AlertId)));
                            _notifiedAlerts.Remove(alert.AlertId);
                            Logger.Info("Alert {0} marked as shown without showing as found in mark queue.", alert.AlertId);
                            continue;
                        }

                        // The row stays unmarked here, so the same alert is returned again until
                        // MarkAlertShown stamps it.
                        return alert;
                    }
                }
            }
        }

        public void EnqueueAlert(string message)
        {
            _transientAlerts.Enqueue(new Alert { Message = message });
        }

        public bool HasAlerts()
        {
            // Checks only transient alerts; unshown database rows are not counted.
            return _transientAlerts.Any();
        }

        public void MarkAlertShown(Guid alertId)
        {
            using (var connection = _databaseFactory.GetConnection())
            {
                // Counting matching rows decides between marking now and deferring.
                if (connection.ExecuteScalarInt(DBQuery.SelectCount("AlertId").From("velvobex_Alert").Where(DBField.Field("velvobex_Alert", "AlertId"), Compare.Equals, DBParam.ParamWithValue(alertId))) > 0)
                {
                    // Stamps the local time and this device's identifier, the same update
                    // GetFirstAlert applies to deferred ids.
                    connection.Execute(
                        DBQuery.Update("velvobex_Alert").Set("NotifiedLocal", DBParam.ParamWithValue(DateTimeOffset.Now))
                            .AndSet("DeviceIdentifier", DBParam.ParamWithValue(_deviceService.GetDeviceInfo().Identifier))
                            .Where(DBField.Field("velvobex_Alert", "AlertId"), Compare.Equals, DBParam.ParamWithValue(alertId)));
                    Logger.Info("Marked alert {0} as shown", alertId);
                }
                else
                {
                    // the alert delivery notification has arrived before the actual alert was downloaded by the sync.
                    // defer this marking until the alert has arrived and act at that point
                    lock (_notifiedAlerts)
                    {
                        // Adding an id already in the set has no effect.
                        _notifiedAlerts.Add(alertId);
                    }
                    Logger.Info("Alert {0} not found, added to queue to mark as shown", alertId);
                }
            }
        }

        /// <summary>
        /// Decides whether ShowToast uses a lock-screen notification or an on-screen toast.
        /// </summary>
        public abstract bool IsInBackground { get; }
    }
}
