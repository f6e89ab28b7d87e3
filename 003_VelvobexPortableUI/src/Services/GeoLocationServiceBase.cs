/*
 * Records device GPS fixes. LogPosition drops fixes that lack latitude, longitude or accuracy, and
 * it stores at most one fix per 15 seconds. It replaces NaN speed, heading and altitude with zero,
 * exposes the fix through LastKnownPosition and CurrentPosition, and then writes it as an entity
 * row through a connection from the database factory. The device identifier stamped on each fix is
 * fetched once from the device service and cached. Subclasses supply the platform code that starts
 * and stops GPS.
 */
using Velvobex.Portable.Database;
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Models;
using Velvobex.Portable.Services;
using System;
using Xamarin.Forms;
using Velvobex.Portable.Infrastructure;

namespace Velvobex.Portable.UI.Services
{
    public abstract class GeoLocationServiceBase : IGeoLocationService
    {
        private readonly IDatabaseFactory _databaseFactory;
        private readonly IDeviceService _deviceService;

        // This won't change during the lifetime of the app, so cache it for performance.
        private Guid? _deviceIdentifier;
        /// <summary>
        /// Reads the identifier from the device service on first access only and returns the cached
        /// value after that, so the device service must be usable by the time the first position is
        /// logged.
        /// </summary>
        protected Guid DeviceIdentifier
        {
            get
            {
                if (!_deviceIdentifier.HasValue)
                    _deviceIdentifier = _deviceService.GetDeviceInfo().Identifier;

                return _deviceIdentifier.Value;
            }
        }
        /// <summary>
        /// Starts at MinValue so the first fix always passes the 15-second throttle; it moves
        /// forward only after a successful save.
        /// </summary>
        private DateTimeOffset _lastLocationLogged = DateTimeOffset.MinValue;

        protected GeoLocationServiceBase(IDatabaseFactory databaseFactory, IDeviceService deviceService)
        {
            _databaseFactory = databaseFactory;
            _deviceService = deviceService;
        }

        public GeoPosition LastKnownPosition { get; protected set; }
        public GeoPosition CurrentPosition { get; protected set; }

        public virtual bool IsInBackground { get; set; }

        public void LogPosition(DateTimeOffset timestamp, double latitude, double longitude, double altitude, double speed, double heading, double accuracy)
        {
            // A fix without position or accuracy is discarded before any state changes.
            if (double.IsNaN(latitude) || double.IsNaN(longitude) || double.IsNaN(accuracy))
                return;

            // this can take a little while and too frequent GPS start/stop can cause it to stop. we don't need to log this frequently anyway.
            if (timestamp.Subtract(_lastLocationLogged).TotalSeconds <= 15)
                return;

            // Reaching this point means the throttle passed: with the last save at 10:00:00, a fix
            // at 10:00:15 was dropped (15 is not more than 15) and one at 10:00:16 arrives here.
            // Missing optional readings are stored as zero.
            speed = double.IsNaN(speed) ? 0 : speed;
            heading = double.IsNaN(heading) ? 0 : heading;
            altitude = double.IsNaN(altitude) ? 0 : altitude;
            // Both properties get separate objects with the same values, and they are set before
            // the table check, so callers see the fix even when nothing is stored.
            LastKnownPosition = new GeoPosition
            {
                Accuracy = accuracy,
                Heading = heading,
                Speed = speed,
                Altitude = altitude,
                Longitude = longitude,
                Latitude = latitude,
                Timestamp = timestamp.DateTime,
                DeviceIdentifier = DeviceIdentifier,
                GeoPositionId = Guid.Empty,
            };
            CurrentPosition = new GeoPosition
            {
                Accuracy = accuracy,
                Heading = heading,
                Speed = speed,
                Altitude = altitude,
                Longitude = longitude,
                Latitude = latitude,
                Timestamp = timestamp.DateTime,
                DeviceIdentifier = DeviceIdentifier,
                GeoPositionId = Guid.Empty,
            };

            using (var connection = _databaseFactory.GetConnection())
            {
                // When the table is absent, nothing is saved and the throttle time stays
                // unchanged, so the next fix is attempted again.
                if (!connection.TableExists("velvobex_GeoPositionRaw"))
                    return;

                var entity = new Entity("velvobex_GeoPosition")
                {
                    UseScriptEngine = false,
                    DisableEvents = true
                };
                // A fresh id is generated for the stored row, while both in-memory copies keep
                // Guid.Empty until the save succeeds.
                entity["GeoPositionId"] = Guid.NewGuid();
                entity["DeviceIdentifier"] = DeviceIdentifier;
                entity["Timestamp"] = timestamp.DateTime;
                entity["Latitude"] = latitude;
                entity["Longitude"] = longitude;
                entity["Altitude"] = altitude;
                entity["Speed"] = speed;
                entity["Heading"] = heading;
                entity["Accuracy"] = accuracy;
                try
                {
                    entity.Save(connection);

                    _lastLocationLogged = timestamp;
                    // Only LastKnownPosition receives the stored id; CurrentPosition keeps
                    // Guid.Empty.
                    LastKnownPosition.GeoPositionId = (Guid)entity["GeoPositionId"];
                }
                catch (Exception e)
                {
                    // Save failures are logged as warnings and not rethrown, which leaves the
                    // throttle time unchanged.
                    _logger.Warn(e, "Failure logging position.");
                }
            }
        }

        public bool IsEnabled => true;

        private static readonly Logger _logger = Logger.GetLogger(typeof(GeoLocationServiceBase));

        public abstract void StartGPS();
        public abstract void StopGPS();
    }
}
