/*
 * Base for platform hardware services. It builds a DeviceInfo whose identifier is a deterministic
 * hash of the platform device id, a caller-supplied hash and the app title. It assembles a
 * DeviceTelemetry snapshot from virtual readers that default to Xamarin.Essentials, abstract
 * platform hooks such as RamSizeGb, and process counters. The RAM text and the app start time are
 * static fields, so every instance shares them. Feature support is a lookup in a set that
 * subclasses fill.
 */
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Forms;
using Autofac;
using Velvobex.Portable.Model.Helpers;
using Xamarin.Essentials;
using DeviceInfo = Velvobex.Portable.Models.DeviceInfo;

namespace Velvobex.Portable.UI.Services
{
    public abstract class HardwareServiceBase : IHardwareService
    {
        /// <summary>
        /// Formatted RAM text, computed once by RamSize and reused for the rest of the process
        /// lifetime.
        /// </summary>
        private static string _ram;
        /// <summary>
        /// Captured when the type is first initialized; it is the reference point for the reported
        /// app uptime.
        /// </summary>
        private static readonly DateTime StartTime = DateTime.UtcNow;

        public abstract SyncDeviceType GetDeviceType();

        public DeviceInfo GetNewDeviceInfo(string appTitle, string hash)
        {
            return new DeviceInfo
            {
                Identifier = GetDeviceUniqueId(appTitle, hash),
                ClientType = GetDeviceType(),
                Name = DeviceName()
            };
        }

        /// <summary>
        /// Device values that Xamarin.Essentials reads on a device; a platform without it overrides them.
        /// </summary>
        protected virtual string DeviceName() => Xamarin.Essentials.DeviceInfo.Name;
        protected virtual string OsVersion() => Xamarin.Essentials.DeviceInfo.VersionString;
        protected virtual string AppVersion() => AppInfo.VersionString;
        protected virtual string DeviceMake() => Xamarin.Essentials.DeviceInfo.Manufacturer + " " + Xamarin.Essentials.DeviceInfo.Model;
        protected virtual double BatteryLevel() => Battery.ChargeLevel;
        protected virtual bool LowPowerMode() => Battery.EnergySaverStatus == EnergySaverStatus.On;
        protected virtual double DisplayWidth() => DeviceDisplay.MainDisplayInfo.Width;

        private Guid GetDeviceUniqueId(string appTitle, string hash)
        {
            var id = GetDeviceId();
            // The three parts are joined with no separator, and MD5 yields exactly the 16 bytes a
            // Guid needs, so the same inputs always give the same identifier.
            var s = id + hash + appTitle;
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(s)));
            }
        }
        protected abstract string GetDeviceId();

        public virtual bool IsAndroid4OrLess()
        {
            return false;
        }

        public abstract double? RamSizeGb();

        public abstract int StatusBarSize { get; set; }
        /// <summary>
        /// Reads return 0 and assignments are ignored unless a subclass overrides it.
        /// </summary>
        public virtual int BottomMargin { get => 0; set { } }

        /// <summary>
        /// Convert.ToInt32 rounds the main display width to the nearest integer.
        /// </summary>
        public int ScreenWidth => Convert.ToInt32(DisplayWidth());

        private string RamSize()
        {
            if (_ram == null)
            {
                var ram = RamSizeGb();
                if (ram != null)
                    _ram = ram.Value.ToString("#.##") + " GiB";
                else
                    _ram = "N/A";
            }
            return _ram;
        }

        /// <summary>
        /// Time of last memory warning (or null if not applicable).
        /// </summary>
        /// <returns></returns>
        protected virtual DateTimeOffset? MemoryWarning()
        {
            return null;
        }

        protected virtual string Notes()
        {
            return null;
        }

        public DeviceTelemetry GetDiagnostics()
        {
            return new DeviceTelemetry
            {
                AppUpTime = (DateTime.UtcNow.Subtract(StartTime)).ToString("d'd 'h'h 'm'm 's's'"),
                DeviceUpTime = TimeSpan.FromMilliseconds(Environment.TickCount).ToString("d'd 'h'h 'm'm 's's'"),
                OsVersion = Device.RuntimePlatform + " " + OsVersion(),
                AppVersion = AppVersion(),
                DeviceMake = DeviceMake(),
                BatteryLevel = Convert.ToDecimal(BatteryLevel()),
                DeviceSpec = $"CPU Cores: {Environment.ProcessorCount}, RAM: {RamSize()}",
                LocationService = Bootstrapper.Container.Resolve<IGeoLocationService>().IsEnabled,
                LowPowerMode = LowPowerMode(),
                ApplicationCurrentMemoryUsage = TransformBytes(GC.GetTotalMemory(false), UnitPrefixes.Mega, 1).ToString() + " MiB",
                MemoryWarning = MemoryWarning(),
                Notes = Notes(),
                Timestamp = DateTimeOffset.Now
            };
        }

        /// <summary>
        /// Subclasses fill this set, and Supports checks membership with the set's default
        /// case-sensitive string comparison.
        /// </summary>
        protected HashSet<string> SupportedFeatures = new HashSet<string>();

        public bool Supports(string feature)
        {
            return SupportedFeatures.Contains(feature);
        }

        /// <summary>
        /// Converts bytes to kilobytes, megabytes or gigabytes (1024 base).
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="toUnit">Convert bytes to what unit</param>
        /// <param name="numberOfDecimals">The amount of decimals to round to. 0 to return an integer.</param>
        /// <returns></returns>
        protected static double TransformBytes(long bytes, UnitPrefixes toUnit, int numberOfDecimals = 0)
        {
            double result = 0;
            double divisor = 0;

            // 1024 base or 1000 base?
            // Seems like windows uses 1024 base: MiB/GiB vs. MB/GB
            switch (toUnit)
            {
                case UnitPrefixes.Kilo:
                    divisor = 1024;
                    break;
                case UnitPrefixes.Mega:
                    // 1048576 is 1024 squared.
                    divisor = 1048576;
                    break;
                case UnitPrefixes.Giga:
                    divisor = Math.Pow(1024, 3);
                    break;
            }

            // An unrecognized unit leaves the divisor at 0, so the result stays 0 and no division
            // happens.
            if (divisor != 0)
            {
                result = (bytes / divisor);
            }

            // A negative decimal count skips rounding and returns the raw quotient.
            if (numberOfDecimals >= 0)
            {
                result = Math.Round(result, numberOfDecimals);
            }

            return result;
        }

        public enum UnitPrefixes
        {
            Kilo,
            Mega,
            Giga
        }
    }
}
