// Stand-in for the Android PageService: ends the program where the activity would finish.
using System;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI.UI;

namespace Velvobex.Stubs.Device
{
    public class PageService : PageServiceBase
    {
        /// <summary>What ending the app does; the host quits the process.</summary>
        public static Action OnTerminate = () => Environment.Exit(0);

        public PageService(IDeviceService deviceService) : base(deviceService)
        {
        }

        public override void Terminate()
        {
            OnTerminate();
        }
    }
}
