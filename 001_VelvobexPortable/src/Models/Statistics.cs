/*
 * Holds sync figures. The device counts and the average sync time are nullable, and the average
 * also has a display string.
 */
namespace Velvobex.Portable.Models
{
    public class Statistics
    {
        public int? DevicesOnline { get; set; }
        public int? DevicesTotal { get; set; }
        public decimal? AverageSyncTime { get; set; }
        public string AverageSyncTimeString
        {
            get
            {
                // Shows one decimal place plus a literal s, so 2.34 shows as "2.3s" with the
                // current culture's decimal separator. Null shows "N/A".
                return AverageSyncTime.HasValue ? AverageSyncTime.Value.ToString("0.0s") : "N/A";
            }
        }
        public int RecordsSent { get; set; }
        public int RecordsReceived { get; set; }
        public long AverageDataSent { get; set; }
        public long AverageDataReceived { get; set; }        
    }
}
