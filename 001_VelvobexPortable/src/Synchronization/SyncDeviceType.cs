using System;

namespace Velvobex.Portable.Synchronization
{
    /// <summary>
    /// Composite values add bits to a platform flag: AndroidPhone is 256 + 160 = 416, which also
    /// sets XamarinDevice and WP8 (128 + 32); tablets add 192, which sets XamarinDevice and WinRT
    /// (128 + 64). Server is -1, with all bits set, so HasFlag on it is true for every member.
    /// </summary>
    [Flags]
    public enum SyncDeviceType
    {
        /// <summary>
        /// Server device type
        /// </summary>
        Server = -1,

        /// <summary>
        /// Unknown device type
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Gateway is a .NET assembly capable of running as a gnu/linux daemon
        /// </summary>
        Gateway = 1,


        /// <summary>
        /// WinCE is a windows device (usually ruggids and provided full apps)
        /// </summary>
        WinCE = 2,

        DebugClient = 8,

        /// <summary>
        /// Windows Phone 7
        /// </summary>
        WP7 = 16,

        /// <summary>
        /// Windows Phone 8 Silverlight
        /// </summary>
        WP8 = 32,

        /// <summary>
        /// Windows Runtime (WinRT)
        /// </summary>
        WinRT = 64,

        /// <summary>
        /// Xamarin Forms on MonoAndroid (Xamarin.Android)
        /// </summary>
        XamarinDevice = 128,

        /// <summary>
        /// Android device
        /// </summary>
        Android = 256,

        /// <summary>
        /// Android Phone
        /// </summary>
        AndroidPhone = 160 + Android,

        /// <summary>
        /// iOS
        /// </summary>
        iOS = 512,

        /// <summary>
        /// iPhone
        /// </summary>
        iPhone = 160 + iOS,

        /// <summary>
        /// Android Tablet
        /// </summary>
        AndroidTablet = 192 + Android,

        /// <summary>
        /// iPad
        /// </summary>
        iPad = 192 + iOS,

        /// <summary>
        /// Web Service Security Provider Client
        /// </summary>
        WebClient = 1024,

        /// <summary>
        /// Web Service Client for providing the advanced booking solution
        /// </summary>
        BookingsPanel = 2048,

        Phone = WP8,

        Tablet = WinRT,

        WindowsPhone = WP8,

        WindowsRT = WinRT,

        X = XamarinDevice,

        Browser = 4096,

        LegacyMobilyzer = 8192,

        Mobile = 16384,

        MobileApi = 32768,

        SurveyBuilder = 65536,

        SyncDevice = 131072,

        SystemDesigner = 262144,

        TouchUI = 524288,

        WinMobile = 1048576,

        WinPhone81 = 2097152,

        WinWindowsPhone = 4194304,

        WindowsService = 8388608,

        WindowsUI = 16777216
    }
}
