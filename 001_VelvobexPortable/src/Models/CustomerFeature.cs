/*
 * Declares a Flags enum of powers of two, so features combine by bitwise OR; for example, Asset |
 * WorkOrder is 6.
 */
using System;

namespace Velvobex.Portable.Models
{
    [Flags]
    public enum CustomerFeature
    {
        Insight = 1,
        Asset = 2,
        WorkOrder = 4,
        IVR = 8,
        Bookings = 16
    }
}
