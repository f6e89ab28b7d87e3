/*
 * Classifies sync conflicts by client and server action; None (1) is distinct from Unknown (0).
 */
namespace Velvobex.Portable.Synchronization
{
    public enum DataConflictType
    {
        Unknown = 0,

        None = 1,

        ClientUpdateServerUpdate = 2,

        ClientUpdateServerDelete = 3,

        ClientDeleteServerUpdate = 4
    }
}
