/*
 * Tests SyncDeviceType flags. Each test is true whenever all of its flag's bits are set, so
 * combined values also match.
 */
namespace Velvobex.Portable.Synchronization
{
    public static class SyncDeviceTypeExtensions
    {
        public static bool IsTablet(this SyncDeviceType deviceType)
        {
            return (deviceType & SyncDeviceType.WinRT) == SyncDeviceType.WinRT;
        }

        public static bool IsGateway(this SyncDeviceType deviceType)
        {
            return (deviceType & SyncDeviceType.Gateway) == SyncDeviceType.Gateway;
        }
    }
}
