/*
 * Declares access to the device info: initialization, get and set, rehashing the device id, and
 * running a query string on a given connection.
 */
using Velvobex.Portable.Models;
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Services
{
    public interface IDeviceService
    {
        void Initialize();
        DeviceInfo GetDeviceInfo();
        void SetDeviceInfo(DeviceInfo info);
        void RehashDeviceId(string hash);
        string QueryDeviceDatabase(IEntityConnection connection, string query);
    }
}
