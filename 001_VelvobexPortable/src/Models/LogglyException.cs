namespace Velvobex.Portable.Models
{
    /// <summary>
    /// Class representing the biz_velvobex_log search indexes that have been established in loggly.com.
    /// Since the error date on the source device (iPad) may be wrong we use CreatedDateTime and CreatedTimeZone instead,
    /// which are set on the api and will be more accurate.
    /// Timestamp and UtcTimeStamp will be set according to current bug, but other attributes
    /// will form the new indexes in loggly.com and can then be used for statistical searches.
    /// </summary>
    public class LogglyException
    {
        /// <summary>
        /// Date and time in local time
        /// </summary>
        public string Timestamp { get; set; }

        /// <summary>
        /// Date and time in UTC
        /// </summary>
        public string UtcTimestamp { get; set; }

        /// <summary>
        /// Every field is a string so each can be sent as a search index value.
        /// </summary>
        public string UserId { get; set; }
        public string UserFullName { get; set; }
        public string UserName { get; set; }
        public string DeviceClientType { get; set; }
        public string DeviceName { get; set; }
        public string DeviceIdentifier { get; set; }
        public string Message { get; set; }
        public string ExceptionType { get; set; }
        public string ExceptionText{ get; set; }
    }
}
