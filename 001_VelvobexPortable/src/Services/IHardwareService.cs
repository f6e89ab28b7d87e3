/*
 * Declares platform queries: new device info, device type, diagnostics, feature support, screen
 * metrics with a read-only width, and RAM size in gigabytes as a nullable number.
 */
using Velvobex.Portable.Models;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Portable.Services
{
    public interface IHardwareService
    {
        bool IsAndroid4OrLess();
        DeviceInfo GetNewDeviceInfo(string appTitle, string hash);
        SyncDeviceType GetDeviceType();
        DeviceTelemetry GetDiagnostics();
        bool Supports(string feature);
        int StatusBarSize { get; set; }
        int BottomMargin { get; set; }
        int ScreenWidth { get;  }
        double? RamSizeGb();
    }
}
