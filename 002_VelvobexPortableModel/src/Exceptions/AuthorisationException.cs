/*
 * Plain exception type for authorisation failures; it carries only a message.
 */
using System;

namespace Velvobex.Portable.Model.Exceptions
{
    public class AuthorisationException : Exception
    {
        public AuthorisationException(string message) : base(message)
        {
        }
    }
}
