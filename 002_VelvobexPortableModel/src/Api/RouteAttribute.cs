/*
 * Attribute that tags a request class with its endpoint path. The constructor stores the path
 * once, and Path is read-only after that.
 */
using System;

namespace Velvobex.Portable.Model.Api
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RouteAttribute : Attribute
    {
        public string Path { get; }

        public RouteAttribute(string path)
        {
            this.Path = path;
        }
    }
}
