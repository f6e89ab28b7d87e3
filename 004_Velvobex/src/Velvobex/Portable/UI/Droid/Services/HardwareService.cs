/*
 * Answers hardware questions for the base class on Android: the device type from the Xamarin.Forms
 * idiom, an API-level check, a device id, total RAM, the status bar size and a memory diagnostics
 * string. RAM size and status bar size are kept in static fields, so every instance shares them.
 * Memory queries go through the ActivityManager, and failures become fallback values or text
 * instead of exceptions.
 */
using Android.App;
using Android.Content;
using Android.Provider;
using Android.Runtime;
using Velvobex.Portable.Resources;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI.Services;
using System;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Droid.Services
{
    public class HardwareService : HardwareServiceBase
    {
        /// <summary>
        /// A value of 0 records that the lookup was tried and gave no usable size, so it is not
        /// retried.
        /// </summary>
        private static double? _ramSizeGb;
        private static int? _statusBarSize = null;

        public override SyncDeviceType GetDeviceType()
        {
            // Any idiom other than Phone reports Tablet. Either way the result is combined with
            // the AndroidPhone flag.
            return Xamarin.Forms.Device.Idiom == TargetIdiom.Phone ? SyncDeviceType.AndroidPhone | SyncDeviceType.Phone : SyncDeviceType.AndroidPhone | SyncDeviceType.Tablet;
        }
        public override bool IsAndroid4OrLess()
        {
            return (int)Android.OS.Build.VERSION.SdkInt < 21;  // <5.0 Lollipop
        }

        protected override string GetDeviceId()
        {
            string androidId = Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
            // An id that is null, blank, or 8 characters or shorter is replaced by a new random
            // GUID, which is generated again on every call.
            return (string.IsNullOrWhiteSpace(androidId) || androidId.Length <= 8) ? Guid.NewGuid().ToString() : androidId;
        }

        public override double? RamSizeGb()
        {
            // The size is computed once per process. A missing ActivityManager or an exception is
            // also cached, as 0.
            if (!_ramSizeGb.HasValue)
            {
                try
                {
                    var activityManager = Android.App.Application.Context.GetSystemService(Context.ActivityService) as ActivityManager;
                    if (activityManager == null)
                    {
                        _ramSizeGb = 0d;
                    }
                    else
                    {
                        var mi = new ActivityManager.MemoryInfo();
                        activityManager.GetMemoryInfo(mi);
                        // Total memory in bytes is converted with the Giga prefix by the base
                        // class's TransformBytes.
                        _ramSizeGb = TransformBytes(mi.TotalMem, UnitPrefixes.Giga, 1);
                    }
                }
                catch
                {
                    _ramSizeGb = 0d;
                }
            }
            // A cached 0, whether from a failure or a real zero, is returned as null.
            return _ramSizeGb == 0d ? (double?)null : _ramSizeGb.Value;
        }

        public override int StatusBarSize
        {
            get
            {
                return _statusBarSize.GetValueOrDefault(24);   // Default seems to be 24 on all Android versions, although this is overrideable at theme level
            }
            set
            {
                // The value is stored in a static field, so an override applies to every instance.
                _statusBarSize = value;
            }
        }

        protected override DateTimeOffset? MemoryWarning()
        {
            // The value comes from a static on MainActivity, so it is null until that activity
            // records a warning.
            return MainActivity.ReceivedMemoryWarning;
        }

        protected override string Notes()
        {
            string info;
            try
            {
                var activityManager = Android.App.Application.Context.GetSystemService(Context.ActivityService) as ActivityManager;
                if (activityManager == null)
                {
                    info = "ActivityManager is unavailable";
                }
                else
                {
                    var mi = new ActivityManager.MemoryInfo();
                    activityManager.GetMemoryInfo(mi);

                    // Reports available memory and the low-memory threshold in megabytes, along
                    // with the system's low-memory flag.
                    info = $"AvailMem: {TransformBytes(mi.AvailMem, UnitPrefixes.Mega, 2)}M, LowMemory: {mi.LowMemory}, Threshold: {TransformBytes(mi.Threshold, UnitPrefixes.Mega, 2)}M";
                }
            }
            catch (Exception ex)
            {
                info = "Error getting extended info. " + ex;
            }
            return info;
        }
    }
}
