/*
 * Client calls for per-customer app settings: the app configuration and three images, each image
 * returned as a byte array. Every method forwards its request to the inherited PostAsync and
 * returns the task unchanged.
 */
using System.Threading.Tasks;

using Velvobex.Portable.Models.Asset;
using Velvobex.Portable.Models.Billing;

using Velvobex.Portable.Models;

namespace Velvobex.Portable.Model.Api
{
    public class CustomerApi : ClientService
    {
        // Customer

        public Task<AppConfig> GetAppConfig(GetAppConfigRequest request)
        {
            return PostAsync(request);
        }
        
        /// <summary>
        /// Unlike GetAppConfig, the image calls return a byte array rather than a model object.
        /// </summary>
        public Task<byte[]> GetAppIcon(GetAppIconRequest request)
        {
            return PostAsync(request);
        }

        public Task<byte[]> GetSplashIcon(GetSplashIconRequest request)
        {
            return PostAsync(request);
        }

        public Task<byte[]> GetSplashScreen(GetSplashScreenRequest request)
        {
            return PostAsync(request);
        }
    }
}
