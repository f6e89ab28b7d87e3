/*
 * Feeds position fixes to the base geolocation service on Android. An XLabs Geolocator raises
 * PositionChanged, and each fix is forwarded to the base class's LogPosition. StartGPS and StopGPS
 * switch listening on and off.
 */
using System;
using Android.Content;
using Android.Locations;
using Android.OS;
using XLabs.Platform.Services.Geolocation;
using Velvobex.Portable.Database;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI.Services;

namespace Velvobex.Portable.UI.Droid.Services
{
    public class GeoLocationService : GeoLocationServiceBase
    {
        private readonly Geolocator _locationListener;

        public GeoLocationService(IDatabaseFactory databaseFactory, IDeviceService deviceService)
            :base(databaseFactory, deviceService)
        {
            _locationListener = new Geolocator();

            // The handler is subscribed for the whole lifetime of the service, and only listening
            // is toggled.
            _locationListener.PositionChanged += _locationListener_PositionChanged;
        }

        private void _locationListener_PositionChanged(object sender, PositionEventArgs e)
        {
            // Altitude, speed, heading and accuracy that have no value are logged as 0. Speed is
            // multiplied by a fixed factor before it is logged.
            LogPosition(e.Position.Timestamp.DateTime,
                e.Position.Latitude, e.Position.Longitude,
                e.Position.Altitude.GetValueOrDefault(), e.Position.Speed.GetValueOrDefault() * 2.23693629, e.Position.Heading.GetValueOrDefault(), e.Position.Accuracy.GetValueOrDefault());
        }

        public override void StartGPS()
        {
            // Checking this avoids starting a listener twice. When geolocation is disabled,
            // StartGPS does nothing and reports nothing.
            if(_locationListener.IsGeolocationEnabled && !_locationListener.IsListening)
            {
                _locationListener.StartListening(minTime: 30000, minDistance: 10);
            }
        }

        public override void StopGPS()
        {
            if(_locationListener.IsListening)
            {
                _locationListener.StopListening();
            }
        }
    }
}
