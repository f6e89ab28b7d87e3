/*
 * Wraps an optional customer GUID in a principal whose identity counts as authenticated only when
 * that GUID is present.
 */
using System;
using System.Security.Principal;

namespace Velvobex.Portable.Security
{
    public class ApiClient : IPrincipal
    {
        public ApiClient(Guid? customerId)
        {
            Identity = new ApiClientIdentity
            {
                CustomerId = customerId
            };
        }

        public IIdentity Identity { get; private set; }

        /// <summary>
        /// Always returns false, so role checks never pass for these clients, whatever role string
        /// is given.
        /// </summary>
        public bool IsInRole(string role)
        {
            return false;
        }
    }

    public class ApiClientIdentity : IIdentity
    {
        public Guid? CustomerId { get; set; }

        public string AuthenticationType
        {
            get
            {
                return "API Key";
            }
        }

        /// <summary>
        /// Constructing ApiClient with a null customerId gives an identity that reports
        /// IsAuthenticated as false.
        /// </summary>
        public bool IsAuthenticated
        {
            get
            {
                return (CustomerId.HasValue);
            }
        }

        public string Name
        {
            get
            {
                return CustomerId.ToString();
            }
        }
    }
}
