/*
 * Event arguments for sync engine notifications: one carries the exception behind a failure, the
 * other carries the DeviceFlags that were cleared.
 */
using System;
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Synchronization
{
    public class SyncEngineFailureEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }

        public SyncEngineFailureEventArgs(Exception ex)
        {
            this.Exception = ex;
        }
    }

    public class SyncEngineFlagsEventArgs : EventArgs
    {
        public DeviceFlags Flags { get; private set; }

        public SyncEngineFlagsEventArgs(DeviceFlags flags)
        {
            Flags = flags;
        }
    }
}
