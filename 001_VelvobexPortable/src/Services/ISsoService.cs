/*
 * Declares single sign-on per request URL: whether SSO is enabled or forced, asynchronous redirect
 * URL and response handling, and SAML metadata retrieval.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Velvobex.Portable.Security;

namespace Velvobex.Portable.Services
{
    public interface ISsoService
    {
        bool SsoEnabled(Uri url);

        bool ForceSsoLogin(Uri url);

        Task<string> GetRedirectUrl(Uri requestUri, string returnUrl, IDictionary<string, object> parameters);

        Task<SsoResponse> GetResponse(Uri requestUri, string response, string state, IDictionary<string, object> parameters);

        string GetSamlMetadata(Uri requestUri);
    }
}
