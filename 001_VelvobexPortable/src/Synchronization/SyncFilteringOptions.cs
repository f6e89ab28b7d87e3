/*
 * Bit flags that disable inserts (1), updates (2) and deletes (4); combine them with |.
 */
using System;

namespace Velvobex.Portable.Synchronization
{
    [Flags]
    public enum SyncFilteringOptions
    {
        None = 0,

        DisableInserts = 1,

        DisableUpdates = 2,

        DisableDeletes = 4
    }
}
