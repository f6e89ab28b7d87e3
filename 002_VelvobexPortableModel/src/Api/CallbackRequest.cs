/*
 * Request for the /ServerIntegration/Callback route. It holds a Command name plus a loosely typed
 * Request dictionary and is answered by a list of dictionaries.
 */
using System.Collections.Generic;
using Velvobex.Portable.Model.Api;

namespace Velvobex.Portable.Model.Api
{
    [Route("/ServerIntegration/Callback")]
    public class CallbackRequest : IReturn<List<IDictionary<string, object>>>
    {
        public Dictionary<string, object> Request { get; set; }

        public string Command { get; set; }
    }
}
