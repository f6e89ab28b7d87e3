/*
 * Declares notification handling: setup of background tables and the push token, toasts, tile and
 * lock-screen messages, and an alert queue with enqueue, first-alert, presence and mark-shown
 * calls.
 */
using Velvobex.Portable.Models;
using System;
using System.Threading.Tasks;

namespace Velvobex.Portable.UI
{
    public interface INotificationService
    {
        Task SetBackgroundTables(string[] tables);

        Task SetPushToken(string token);

        Task RegisterBackgroundNotifications();

        /// <summary>
        /// Only the message is required; the defaults are no sound, no vibration, badge 0 and no
        /// alert id.
        /// </summary>
        void ShowToast(string message, string soundName = null, bool vibrate = false, int badgeNumber = 0, Guid? alertId = null);

        void ShowTileNotification(string message);

        void ShowLockNotification(string message, string soundName, bool vibrate, int badgeNumber, string tag);

        void RegisterForPushNotifications();

        Alert GetFirstAlert();

        void EnqueueAlert(string message);

        bool HasAlerts();

        bool IsInBackground { get; }

        void MarkAlertShown(Guid alertId);

        bool RegisteredForPushNotifications { get; }
    }
}
