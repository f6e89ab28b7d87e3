// Stand-in for the Android NotificationService: lock-screen notifications are shown on the screen; the app is never in the background.
using System;
using Velvobex.Portable.Database;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI.UI;

namespace Velvobex.Stubs.Device
{
    public class NotificationService : NotificationServiceBase
    {
        public NotificationService(IDeviceService deviceService, ISoundService soundService, ISettingRepository settingRepository,
            ISyncCommunicator syncCommunicator, IDatabaseFactory databaseFactory, IProvisioningService provisioningService)
            : base(deviceService, soundService, settingRepository, syncCommunicator, databaseFactory, provisioningService)
        {
        }

        public override bool IsInBackground => false;

        public override void ShowLockNotification(string message, string soundName, bool vibrate, int badgeNumber, string tag)
        {
            Console.WriteLine($"** notification: {message}");
        }
    }
}
