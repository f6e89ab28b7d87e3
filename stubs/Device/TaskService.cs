// Stand-in for the Android TaskService: a telephone call is recorded instead of dialled.
using System.Collections.Concurrent;
using Velvobex.Portable.UI.Services;

namespace Velvobex.Stubs.Device
{
    public class TaskService : TaskServiceBase
    {
        public static readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

        public override void MakeTelephoneCall(string name, string phoneNumber)
        {
            Calls.Enqueue($"{name}: {phoneNumber.Trim()}");
        }
    }
}
