/*
 * Records a device's position at one moment. Latitude and longitude are always present, while
 * altitude, speed, heading and accuracy are optional. GeoPositionDateRange holds a minimum and a
 * maximum date.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class GeoPosition
    {
        public Guid GeoPositionId { get; set; }

        public Guid DeviceIdentifier { get; set; }

        public DateTime Timestamp { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }

        public double? Speed { get; set; }

        public double? Heading { get; set; }

        public double? Accuracy { get; set; }
    }

    public class GeoPositionDateRange
    {
        public DateTime MinDate { get; set; }

        public DateTime MaxDate { get; set; }
    }
}
