using System.Threading.Tasks;
using System.Collections.Generic;

namespace Velvobex.Portable.Model.Api
{
    /// <summary>
    /// The route it uses is /ServerIntegration/Callback.
    /// </summary>
    public class ServerIntegrationApi : ClientService
    {
        /// <summary>
        /// Returns untyped rows as a list of string-keyed dictionaries, so callers must know which
        /// keys the Command produces.
        /// </summary>
        public Task<List<IDictionary<string, object>>> Callback(CallbackRequest request)
        {
            return PostAsync(request);
        }
    }
}
