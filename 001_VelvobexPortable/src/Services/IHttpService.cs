/*
 * Declares callback-style HTTP calls: Post and Get return a string and PostObject and GetObject an
 * object, each with an error callback that takes two object arguments.
 */
using System;

namespace Velvobex.Portable.Services
{
    public interface IHttpService
    {
        void Post(string url, string contentType, string data, Action<string> callback, Action<object, object> errorCallback);
        void PostObject(string url, string contentType, object data, Action<object> callback, Action<object, object> errorCallback);
        void Get(string url, Action<string> callback, Action<object, object> errorCallback);
        void GetObject(string url, Action<object> callback, Action<object, object> errorCallback);
    }
}
