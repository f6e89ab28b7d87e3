/*
 * Declares a disposable transport whose Get and Post calls are addressed by a url string and
 * return tasks. It also raises a BeforeRequest event.
 */
using Velvobex.Portable.Database;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Velvobex.Portable.Net
{
    public interface ITransport : IDisposable
    {
        event EventHandler<OnBeforeRequestEventArgs> BeforeRequest;

        Task<EntityCollection<EntityStub>> GetEntities(string url);

        Task<TR> Get<TR>(string url);

        /// <summary>
        /// These Post overloads take an Action&lt;Stream&gt;, so the body is written by the
        /// callback into a stream handed to it.
        /// </summary>
        Task Post(string url, Action<Stream> stream);

        Task<TR> Post<TR>(string url, Action<Stream> stream);

        Task<TR> Post<T, TR>(string url, T postData);

        Task Post<T>(string url, T postData);
    }
}
