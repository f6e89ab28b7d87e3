/*
 * Exception type for sync engine errors, built from a message alone or from a message plus the
 * underlying cause.
 */
using System;

namespace Velvobex.Portable.Synchronization
{
    public class SyncEngineException : Exception
    {
        public SyncEngineException(string message)
            : base(message)
        {
        }

        public SyncEngineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

}
