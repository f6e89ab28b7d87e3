/*
 * Lifecycle states for a scheduled job. Active is pinned to 0, so a default JobState value is
 * Active.
 */
namespace Velvobex.Portable.Model.Scheduling
{
    public enum JobState
    {
        Active = 0,
        Paused,
        Finished,
        Canceled
    }
}
