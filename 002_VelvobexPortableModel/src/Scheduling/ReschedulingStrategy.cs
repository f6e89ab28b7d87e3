/*
 * Defines one strategy, KeepFixedTimes, which as value 0 is also the default.
 */
namespace Velvobex.Portable.Model.Scheduling
{
    public enum ReschedulingStrategy
    {
        KeepFixedTimes = 0
    }
}
