/*
 * Declares customer setup and app branding calls: the app config, app icon, splash icon and splash
 * screen as byte arrays, creation of a customer from a template, activation of a self-registered
 * one, and asynchronous deletion with a reason.
 */
using System;
using System.Threading.Tasks;
using Velvobex.Portable.Api.Attributes;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Services
{
    [Api(true)]
    public interface ICustomerService
    {
        /// <summary>
        /// The four branding reads are marked Api(false) although the interface is Api(true), and
        /// iOS defaults to false on two of them.
        /// </summary>
        [Api(false)]
        Task<AppConfig> GetAppConfig(Guid customerId, bool iOS = false);

        [Api(false)]
        Task<byte[]> GetAppIcon(Guid customerId, int size, bool iOS);

        [Api(false)]
        Task<byte[]> GetSplashIcon(Guid customerId, int size,bool iOS = false);

        [Api(false)]
        Task<byte[]> GetSplashScreen(Guid customerId, int width, int height, bool iOS);

        Guid CreateCustomer(Customer templateCustomer, string emailAddress, string fullName, string passwordHash,
            string activationLinkBaseUrl, string clientIpAddress, BaseDeviceInfo deviceInfo);

        void ActivateSelfRegisteredCustomer(Guid customerId);

        Task DeleteCustomer(Guid customerId, Guid userId, string reason);
    }
}
