/*
 * Adapts a User model to IPrincipal and IIdentity. The principal builds its identity from the same
 * User at construction and passes role checks to User.HasRole. The identity reads the name and
 * customer identifier from that user on each access rather than copying them.
 */
using System;
using System.Security.Principal;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Security
{
    public class VelvobexPrincipal : IPrincipal
    {
        private User user;
        private IIdentity identity;
        /// <summary>
        /// The user is not null-checked, so a null user only fails later, when IsInRole or the
        /// identity's Name is read.
        /// </summary>
        public VelvobexPrincipal(User user)
        {
            this.user = user;
            this.identity = new VelvobexIdentity(user);
        }

        public bool IsInRole(string role)
        {
            return this.user.HasRole(role);
        }

        public IIdentity Identity
        {
            get
            {
                return this.identity;
            }
        }
    }
    public class VelvobexIdentity : IIdentity
    {
        private User user;
        public VelvobexIdentity(User user)
        {
            this.user = user;
        }

        public string AuthenticationType
        {
            get
            {
                return "Velvobex";
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                // Always returns true, so any identity built from a User counts as authenticated,
                // unlike ApiClientIdentity, which depends on a customer ID being present.
                return true;
            }
        }

        public string Name
        {
            get
            {
                return user.FullName;
            }
        }

        public Guid CustomerId
        {
            get
            {
                return this.user.CustomerId;
            }
        }

        public User User
        {
            get
            {
                return this.user;
            }
        }
    }
}
