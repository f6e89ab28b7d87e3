/*
 * Terminates the Android app: Terminate finishes the main activity, ends the Java process with
 * exit code 0, then calls the base implementation.
 */
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Velvobex.Portable.Services;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;
using Java.Lang;
using Velvobex.Portable.UI.UI;
using Xamarin.Essentials;

namespace Velvobex.Portable.UI.Droid.Services
{
    public class PageService : PageServiceBase
    {
        public PageService(IDeviceService deviceService) : base(deviceService)
        {
        }

        public override void Terminate()
        {
            // Relies on MainActivity.Instance being set.
            MainActivity.Instance.Finish();
            JavaSystem.Exit(0);
            base.Terminate();
        }
    }
}
