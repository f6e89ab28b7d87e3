/*
 * Declares resettable device provisioning: a check, the stored info, applying a string dictionary,
 * and an async Provision call whose host defaults to null and insecure to false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Velvobex.Portable.Interfaces;

namespace Velvobex.Portable.Services
{
    public interface IProvisioningService : IResettable
    {
        bool IsProvisioned();
        ProvisioningInfo GetProvisioningInfo();
        void ProvisionDevice(Dictionary<string,string> provisionInfo);
        Task<Dictionary<string,string>> Provision(string provisionReference, string customerHost = null, bool insecure = false);
    }
}
