/*
 * Declares asynchronous credential retrieval returning a Credentials task.
 */
using System.Threading.Tasks;

namespace Velvobex.Portable.UI
{
    public interface ICredentialService
    {
        Task<Credentials> RetrieveCredentials();
    }
}
