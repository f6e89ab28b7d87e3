// Stands in for ModernHttpClient's NativeMessageHandler (not served): the managed handler with gzip and no cookie jar.
using System.Net;
using System.Net.Http;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler
    {
        public NativeMessageHandler()
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            UseCookies = false;
        }
    }
}
