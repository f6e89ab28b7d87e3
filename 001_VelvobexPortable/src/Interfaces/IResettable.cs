/*
 * Declares a single Reset member; IProximityService and ILoggingService extend it.
 */
namespace Velvobex.Portable.Interfaces
{
    public interface IResettable
    {
        void Reset();
    }
}
