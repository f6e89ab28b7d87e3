// Stand-in for the Android GeoLocationService: the position comes from the setting VELVOBEX_LOCATION ("lat,lon").
using System;
using System.Globalization;
using System.Threading;
using Velvobex.Portable.Database;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI.Services;

namespace Velvobex.Stubs.Device
{
    public class GeoLocationService : GeoLocationServiceBase
    {
        private Timer _timer;

        public GeoLocationService(IDatabaseFactory databaseFactory, IDeviceService deviceService) : base(databaseFactory, deviceService)
        {
        }

        public override void StartGPS()
        {
            // As on the device: a position at once, then one every 30 s while listening.
            _timer = _timer ?? new Timer(_ => Report(), null, 0, 30000);
        }

        public override void StopGPS()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Report()
        {
            var parts = (Environment.GetEnvironmentVariable("VELVOBEX_LOCATION") ?? "51.5014,-0.1419").Split(',');
            LogPosition(DateTimeOffset.Now, double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture), 0, 0, 0, 10);
        }
    }
}
