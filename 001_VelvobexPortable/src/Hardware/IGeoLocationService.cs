/*
 * Declares a location service with last known and current positions, GPS start and stop, a
 * settable background flag and a read-only enabled flag.
 */
using System;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Hardware
{
    public interface IGeoLocationService
    {
        GeoPosition LastKnownPosition { get; }

        GeoPosition CurrentPosition { get; }

        /// <summary>
        /// Each reading arrives as a timestamp plus separate doubles rather than as a GeoPosition.
        /// </summary>
        void LogPosition(DateTimeOffset timestamp, double latitude, double longitude, double altitude, double speed, double heading, double accuracy);

        void StartGPS();

        void StopGPS();

        bool IsInBackground { get; set; }

        bool IsEnabled { get; }
    }
}
