/*
 * Pairs an identity string with a customer GUID, both freely settable.
 */
using System;
using System.Security.Claims;

namespace Velvobex.Portable.Security
{
    public class SsoResponse
    {
        public string Identity { get; set; }
        public Guid CustomerId { get; set; }
    }
}
