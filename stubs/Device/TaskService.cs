// Stand-in for the Android TaskService: a telephone call is shown on the screen instead of dialled.
using System;
using Velvobex.Portable.UI.Services;

namespace Velvobex.Stubs.Device
{
    public class TaskService : TaskServiceBase
    {
        public override void MakeTelephoneCall(string name, string phoneNumber)
        {
            Console.WriteLine($"** calling {name}: {phoneNumber.Trim()}");
        }
    }
}
