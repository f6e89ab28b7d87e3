/*
 * Reports whether a network is available, as one boolean query.
 */
namespace Velvobex.Portable.Services
{
    public interface INetworkService
    {
        bool GetIsNetworkAvailable();
    }
}
