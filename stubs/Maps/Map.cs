// Stands in for Xamarin.Forms.Maps: a map view that keeps its pins and visible region.
using System.Collections.Generic;
using Xamarin.Forms;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class MapSpan
    {
        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }
    }

    public enum PinType
    {
        Generic,
        Place,
        SavedPin,
        SearchResult
    }

    public class Pin
    {
        public string Label { get; set; }
        public Position Position { get; set; }
        public string Address { get; set; }
        public PinType Type { get; set; }
    }

    public class Map : View
    {
        private MapSpan _visibleRegion;

        public Map(MapSpan region)
        {
            MoveToRegion(region);
        }

        public bool IsShowingUser { get; set; }
        public bool HasZoomEnabled { get; set; }
        public IList<Pin> Pins { get; } = new List<Pin>();

        public MapSpan VisibleRegion
        {
            get { return _visibleRegion; }
            private set
            {
                _visibleRegion = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This stub sets VisibleRegion at once. In Xamarin.Forms.Maps, MoveToRegion only asks the
        /// platform map to move, and VisibleRegion follows when the map reports its region.
        /// </summary>
        public void MoveToRegion(MapSpan region)
        {
            VisibleRegion = region;
        }
    }
}
