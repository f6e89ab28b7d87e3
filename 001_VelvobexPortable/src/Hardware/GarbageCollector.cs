using System;

namespace Velvobex.Portable.Hardware
{
    /// <summary>
    /// Collects when Enabled, or once after RunOnce is set.
    /// </summary>
    public class GarbageCollector : IGarbageCollector
    {
        public bool Enabled { get; set; }

        public bool RunOnce { get; set; }

        public void Collect()
        {
            if (Enabled || RunOnce)
            {
                RunOnce = false;
                GC.Collect();
            }
        }
    }
}
