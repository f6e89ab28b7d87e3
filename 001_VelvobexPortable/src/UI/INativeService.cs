/*
 * Declares native OIDC sign-in returning a string, sign-out, and opening a document from a stream
 * with its paths and extension.
 */
using System.IO;
using System.Threading.Tasks;

namespace Velvobex.Portable.UI
{
    public interface INativeService
    {
        Task<string> AuthenticateOidc(string authority, string clientId, string secret, string userIdClaim);

        Task LogOutOidc(string authority, string clientId, string secret);

        void OpenDocument(string originalPath, string path, string extension, Stream stream);
    }
}
