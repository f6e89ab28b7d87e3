/*
 * Starts a phone call through an ActionCall intent. It shows a message through the page service
 * when the device has no phone radio or when dialing fails.
 */
using Android.Content;
using Android.Net;
using Android.Telephony;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.UI.Services;

namespace Velvobex.Portable.UI.Droid.Services
{
    public class TaskService : TaskServiceBase
    {
        public override void MakeTelephoneCall(string name, string phoneNumber)
        {
            try
            {
                // The number is trimmed and URI-encoded after "tel:"; a null number throws here
                // and ends in the "Unable to dial." message.
                var uri = Uri.Parse(string.Format("tel:{0}", Uri.Encode(phoneNumber.Trim())));
                var intent = new Intent(Intent.ActionCall, uri);

                var context = Xamarin.Forms.Forms.Context;
                if (IsIntentAvailable(context, intent))
                {
                    context.StartActivity(intent);
                }
                else
                {
                    Bootstrapper.Container.Resolve<IPageService>()
                        .ShowMessage("Cellular network is unavailable.", () => { });
                }
            }
            catch (System.Exception e)
            {
                Bootstrapper.Container.Resolve<IPageService>().ShowMessage("Unable to dial.", () => { });
                // The exception is also logged under this class's name.
                Bootstrapper.Container.Resolve<ILoggingService>().Error(GetType().Name, e, "Dial exception");
            }
        }

        protected static bool IsIntentAvailable(Context context, Intent intent)
        {
            // Counts as available when the telephony manager reports any phone type other than
            // None.
            return TelephonyManager.FromContext(context).PhoneType != PhoneType.None;
        }
    }
}
