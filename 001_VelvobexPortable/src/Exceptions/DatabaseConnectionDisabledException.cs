/*
 * Exception thrown by GetConnection while new connection creation is prevented, optionally
 * carrying a message.
 */
using System;

namespace Velvobex.Portable.Exceptions
{
    public class DatabaseConnectionDisabledException : Exception
    {
        public DatabaseConnectionDisabledException()
        {
        }

        public DatabaseConnectionDisabledException(string message) : base(message)
        {
        }
    }
}
