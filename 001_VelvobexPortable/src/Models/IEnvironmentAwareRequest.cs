/*
 * Declares a request that carries a read-only BaseUrl string.
 */
namespace Velvobex.Portable.Models
{
    public interface IEnvironmentAwareRequest
    {
        string BaseUrl { get; }
    }
}
