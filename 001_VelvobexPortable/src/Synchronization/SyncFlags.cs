namespace Velvobex.Portable.Synchronization
{
    /// <summary>
    /// Reset requests the server sends in SyncOptions.DeviceFlags, on bits DeviceFlags leaves free.
    /// </summary>
    public static class SyncFlags
    {
        public const DeviceFlags ResetDeviceSetting = (DeviceFlags)32;

        public const DeviceFlags ClearLocalTables = (DeviceFlags)64;

        public const DeviceFlags ClearDataFromLocalTables = (DeviceFlags)128;

        public const DeviceFlags KeepDeviceSetting = (DeviceFlags)256;
    }
}
