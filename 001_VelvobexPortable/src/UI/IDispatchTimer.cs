/*
 * Declares a timer handle that can be started and stopped.
 */
namespace Velvobex.Portable.UI
{
    public interface IDispatchTimer
    {
        void Start();

        void Stop();
    }
}
