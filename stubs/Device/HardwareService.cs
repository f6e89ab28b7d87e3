// Stand-in for the Android HardwareService: an Android phone whose id is kept in a file, so it stays the same between runs.
using System;
using System.IO;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI.Services;

namespace Velvobex.Stubs.Device
{
    public class HardwareService : HardwareServiceBase
    {
        private static int _statusBarSize = 24;

        public override SyncDeviceType GetDeviceType()
        {
            return SyncDeviceType.AndroidPhone | SyncDeviceType.Phone;
        }

        protected override string GetDeviceId()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "velvobex-device-id");
            if (!File.Exists(path))
            {
                File.WriteAllText(path, Guid.NewGuid().ToString("N"));
            }

            return File.ReadAllText(path);
        }

        public override double? RamSizeGb()
        {
            return null;
        }

        public override int StatusBarSize
        {
            get => _statusBarSize;
            set => _statusBarSize = value;
        }

        protected override string DeviceName() => Environment.MachineName;

        protected override string OsVersion() => Environment.OSVersion.VersionString;

        protected override string AppVersion() => typeof(Velvobex.Portable.UI.App).Assembly.GetName().Version.ToString();

        protected override string DeviceMake() => "Host";

        protected override double BatteryLevel() => 1;

        protected override bool LowPowerMode() => false;

        protected override double DisplayWidth() => Xamarin.Forms.Device.Info.PixelScreenSize.Width;
    }
}
