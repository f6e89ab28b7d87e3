/*
 * Chooses which side wins a sync conflict; Unknown is the default value 0.
 */
namespace Velvobex.Portable.Synchronization
{
    public enum SyncConflictRule
    {
        Unknown,
        ServerWins,
        ClientWins
    }
}
