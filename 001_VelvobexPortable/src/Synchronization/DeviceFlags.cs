/*
 * Bit flags for device sync behavior; ForceAllSync is 1 | 2 = 3, and the values 32 through 256 are
 * left unassigned.
 */
using System;

namespace Velvobex.Portable.Synchronization
{
    [Flags]
    public enum DeviceFlags
    {
        None = 0,

        ForceSystemSync = 1,

        ForceCustomerSync = 2,

        ForceAllSync = ForceSystemSync | ForceCustomerSync,

        TransferDatabase = 4,

        KillDatabase = 8,

        KillConfirmed = 16,

        EnableAutoBackup = 512
    }
}
