/*
 * Declares a collector that can be triggered with Collect and switched on or off through the
 * settable Enabled flag.
 */
namespace Velvobex.Portable.Hardware
{
    public interface IGarbageCollector
    {
        void Collect();

        bool Enabled { get; set; }
    }
}
