using System;
namespace Velvobex.Portable.Api.Attributes
{
    /// <summary>
    /// Class, constructor, interface, or method can be ignored for creating the api.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Method)]
    public class ApiIgnoreAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApiIgnoreAttribute"/> class.
        /// </summary>
        public ApiIgnoreAttribute()
        {
        }
    }
}
