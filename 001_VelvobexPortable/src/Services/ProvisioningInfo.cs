/*
 * Builds a base URL from the provisioning Url by keeping the scheme, the host, any port other than
 * 80 or 443, and the path up to its last slash.
 */
using System;

namespace Velvobex.Portable.Services
{
    public class ProvisioningInfo
    {
        public string Url { get; set; }
        public string Reference { get; set; }

        public string GetHostUrl()
        {
            var uri = new Uri(Url);
            // For example, port 8443 with path /app/setup gives :8443 and /app, while port 80 or
            // 443 is dropped whatever the scheme.
            return uri.Scheme + "://"
                   + uri.Host + (uri.Port != 80 && uri.Port != 443 ? ":" + uri.Port : "")
                   + (!string.IsNullOrWhiteSpace(uri.AbsolutePath) ? uri.AbsolutePath.Substring(0, uri.AbsolutePath.LastIndexOf("/", StringComparison.Ordinal)) : "");
        }
    }
}
