/*
 * Parameterless exception signalling a disabled customer, carrying no message.
 */
using System;

namespace Velvobex.Portable.Exceptions
{
    public class CustomerDisabledException : Exception
    {
        public CustomerDisabledException()
        {
            
        }
    }
}
