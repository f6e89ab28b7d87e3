/*
 * Holds the counts from one data transmission and whether another sync pass must follow.
 */
namespace Velvobex.Portable.Synchronization
{
    internal class DataTransmissionResult
    {
        public bool FurtherSyncRequired { get; set; }
        public int ChangeTrackingRecordsConsumed { get; set; }
        public int DataRecordsTransmitted { get; set; }
    }
}
