using System.Collections;
using System.Collections.Generic;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models;
using Velvobex.Portable.UI;
using Velvobex.Portable.ViewModel;

namespace Velvobex.Portable.Model.ViewModel
{
    /// <summary>
    /// Dialog that shows entity pins on a map around a centre position.
    /// </summary>
    public class MapDialogViewModel : DialogViewModel
    {
        /// <summary>
        /// This property holds the list of pins to show on the map.
        /// </summary>
        public IList<Entity> Pins { get; set; }

        /// <summary>
        /// Gets/Sets the centre of the map
        /// </summary>
        public GeoPosition Centre { get; set; }
                
        public MapDialogViewModel(ILifetimeScope lifetime) : base(lifetime)
        {
        }

        protected override void OnDataBound()
        {
            base.OnDataBound();

            // Find current location...
            var geoLocator = Bootstrapper.Container.Resolve<IGeoLocationService>();

            Centre = geoLocator.CurrentPosition 
                ?? geoLocator.LastKnownPosition;

            // Centre must be non-null past this point because the pin box is built from it. The
            // box spans 0.1 degrees either side, so a centre latitude of 51.5 loads pins between
            // 51.4 and 51.6.
            if (Centre == null)
            {
                // Default to somewhere near Romford
                Centre = new GeoPosition { Latitude = 51.561538, Longitude = 0.223557 };
            }            

            // Load Pins...
            LoadPins(
                Centre.Latitude - 0.1, Centre.Latitude + 0.1,
                Centre.Longitude - 0.1, Centre.Longitude + 0.1);
        }

        /// <summary>
        /// Replaces Pins with the result of the "GetPins" function. The cast throws if that result
        /// is not an IList&lt;Entity&gt;.
        /// </summary>
        public void LoadPins(double minLat, double maxLat, double minLon, double maxLon)
        {
            Pins = (IList<Entity>) CallFunction("GetPins", minLat, maxLat, minLon, maxLon);
        }

        public void Refresh()
        {
        }
    }
}
