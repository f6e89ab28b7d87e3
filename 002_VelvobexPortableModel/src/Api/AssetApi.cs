/*
 * Exposes asset assignment as one call that hands an AssignAssetsRequest to the inherited
 * PostAsync and returns its task as is.
 */
using System.Threading.Tasks;

using Velvobex.Portable.Models.Asset;
using Velvobex.Portable;

namespace Velvobex.Portable.Model.Api
{
    public class AssetApi : ClientService
    {
        // Asset

        public Task<AssetChangeStatusResult> AssignAssets(AssignAssetsRequest request)
        {
            return PostAsync(request);
        }
    }
}
