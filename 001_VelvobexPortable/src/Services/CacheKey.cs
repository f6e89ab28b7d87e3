using System;

namespace Velvobex.Portable.Services
{
    /// <summary>
    /// Expiry is derived from ExpiryDate, so set ExpiryDate rather than Expiry to keep the two
    /// consistent.
    /// </summary>
    public class CacheKey
    {
        DateTime _expiryDate;
        public string Key { get; set; }

        public TimeSpan? Expiry { get; set; }

        public long Size { get; set; }

        public DateTime ExpiryDate
        {
            get
            {
                return _expiryDate;
            }
            set
            {
                // Expiry is recomputed as whole seconds from now, so a date already passed gives a
                // negative Expiry.
                _expiryDate = value;

                //Convert the timespan to the double and convert it back to timespan to correctly determine ticks lost.
                Expiry = TimeSpan.FromSeconds(Convert.ToInt32(value.Subtract(DateTime.UtcNow).TotalSeconds));
            }
        }

        public override string ToString()
        {
            // Remaining time is measured against the UTC clock on every call, so the text changes
            // between calls.
            return string.Format("{0} | {1} bytes | expiry in {2}", Key, Size, _expiryDate.Subtract(DateTime.UtcNow));
        }
    }
}
