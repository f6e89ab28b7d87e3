/*
 * Shows a map in a dialog page and keeps its pins matched to the pins the view model loads for the
 * visible region. The constructor lays out a header and a busy overlay bound to IsWorking. The
 * first UpdatePins call, made from LoadView, builds the map around the view model's Centre and
 * puts it in place of the overlay. Each change to the map's VisibleRegion starts one background
 * task that waits until changes stop for 500 ms, asks the view model to LoadPins for the region's
 * bounds, then calls UpdatePins again, which adds and removes pins on the dispatcher. The _pending
 * and _delay flags are shared by the event handler, the background task and the dispatcher
 * callback.
 */
using Velvobex.Portable.Database;
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.NdefLibrary;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Converters;
using Velvobex.Portable.UI.Helpers;
using Velvobex.Portable.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Behaviors;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace Velvobex.Portable.UI.Views
{
    public class MapDialogPage : DialogPageBase
    {
        /// <summary>
        /// Created by the first UpdatePins call and set back to null by Dispose.
        /// </summary>
        private Map _map;
        private readonly StackLayout _layout;
        private readonly Grid _dimmer;
        /// <summary>
        /// Set by each region change while a reload is pending; the background task keeps waiting
        /// in 500 ms passes until one pass ends with it still unset.
        /// </summary>
        private bool _delay = false;
        /// <summary>
        /// True from the start of a region-triggered reload until UpdatePins has applied the pins
        /// or the reload throws; while it is true, region changes only extend the wait instead of
        /// starting another task.
        /// </summary>
        private bool _pending = false;

        public MapDialogPage() : base()
        {
            _dimmer = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#33000000"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // The overlay and its spinner are visible only while the bound view model reports
            // IsWorking; UpdatePins removes the overlay when the map is added.
            _dimmer.SetBinding(IsVisibleProperty, nameof(BaseViewModel.IsWorking));

            _dimmer.Children.Add(
                new ActivityIndicator
                {
                    IsRunning = true,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    HeightRequest = 70,
                    WidthRequest = 70,
                    Color = ActivityIndicatorColor
                });

            _layout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 0
            };
            _layout.Children.Add(new MobHeader());
            _layout.Children.Add(_dimmer);

            Content = new ViewPageLayout
            {
                Content = _layout
            };
        }

        protected override PageRedirect LoadView()
        {
            UpdatePins();

            return null;
        }

        public void UpdatePins()
        {
            // The binding context must be a MapDialogViewModel, or this cast throws.
            var vm = (MapDialogViewModel)BindingContext;

            if (_map == null)
            {
                // Opens centred on the view model's Centre with a span of 0.1 degrees of latitude
                // and 0.1 of longitude.
                _map = new Map(new MapSpan(new Position(vm.Centre.Latitude, vm.Centre.Longitude), 0.1, 0.1))
                {
                    IsShowingUser = true,
                    HasZoomEnabled = true
                };
                // Subscribed once, because the map is built only while _map is null; Dispose
                // removes the handler.
                _map.PropertyChanged += MapOnPropertyChanged;

                _layout.Children.Remove(_dimmer);
                _layout.Children.Add(_map);
            }

            // With no pins the existing map pins are left untouched; _pending is cleared so later
            // region changes can still reload.
            if (vm.Pins == null)
            {
                _pending = false;
                return;
            }

            // Property names come from the view model's indexer, falling back to Latitude,
            // Longitude, Label and Address when the indexer returns null.
            var latProperty = (string)vm["latProperty"] ?? "Latitude";
            var lonProperty = (string)vm["lonProperty"] ?? "Longitude";
            var labelProperty = (string)vm["labelProperty"] ?? "Label";
            var addressProperty = (string)vm["addressProperty"] ?? "Address";

            var newPins = new Dictionary<string, Pin>();

            foreach (var entity in vm.Pins)
            {
                // The key joins latitude and longitude, each converted from decimal to double,
                // with no separator; for example 51.5 and -0.12 give "51.5-0.12". Later entities
                // that give an existing key are skipped, so each position keeps only its first
                // pin.
                var key = $"{Convert.ToDouble((decimal)entity[latProperty])}{Convert.ToDouble((decimal)entity[lonProperty])}";

                if (!newPins.ContainsKey(key))
                {
                    var pin = new Pin
                    {
                        Label = (string)entity[labelProperty],
                        Position = new Position(Convert.ToDouble((decimal)entity[latProperty]), Convert.ToDouble((decimal)entity[lonProperty])),
                        Address = entity[addressProperty] as string,
                        Type = PinType.Generic
                    };
                    newPins.Add(key, pin);
                }
            }

            // UpdatePins also runs on the background reload task, so the pin list is changed
            // inside the callback passed to DispatcherHelper.BeginInvoke.
            DispatcherHelper.BeginInvoke(() =>
            {
                lock (_map)
                {
                    // Walks backwards so that RemoveAt does not shift the indexes still to be
                    // visited; a map pin goes when its rebuilt key is not in the new set.
                    for (int i = _map.Pins.Count - 1; i >= 0; i--)
                    {
                        var pin = _map.Pins[i];

                        if (!newPins.ContainsKey($"{pin.Position.Latitude}{pin.Position.Longitude}"))
                        {
                            _map.Pins.RemoveAt(i);
                        }
                    }

                    foreach (var pin in newPins)
                    {
                        // Adds only keys that no map pin already has, so pins kept from the last
                        // load stay as they are and are not duplicated.
                        if (!_map.Pins.Any(p => $"{p.Position.Latitude}{p.Position.Longitude}" == pin.Key))
                        {
                            _map.Pins.Add(pin.Value);
                        }
                    }

                    _pending = false;
                }
            });
        }

        private void MapOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == nameof(Map.VisibleRegion))
            {
                // A reload is already under way, so only mark a change; its wait loop then runs
                // one more 500 ms pass if it has not yet left the loop.
                if (_pending)
                {
                    _delay = true;
                    return;
                }

                _pending = true;
                Task.Run(() =>
                {
                    _delay = true;
                    _pending = true;

                    try
                    {
                        // Debounce: each pass clears _delay and then sleeps. Example: a change at
                        // 0 ms and further changes at 300 and 700 ms lead to passes ending at 500,
                        // 1000 and 1500 ms, and pins load at about 1500 ms.
                        while (_delay)
                        {
                            _delay = false;
                            Task.Delay(500).Wait();
                        }

                        ((MapDialogViewModel)BindingContext).LoadPins(_map.VisibleRegion.Center.Latitude - _map.VisibleRegion.LatitudeDegrees / 2,
                            _map.VisibleRegion.Center.Latitude + _map.VisibleRegion.LatitudeDegrees / 2,
                            _map.VisibleRegion.Center.Longitude - _map.VisibleRegion.LongitudeDegrees / 2,
                            _map.VisibleRegion.Center.Longitude + _map.VisibleRegion.LongitudeDegrees / 2);

                        // LoadPins above received the lowest and highest latitude, then the lowest
                        // and highest longitude, each computed as centre minus or plus half the
                        // span; a centre of 10 with a span of 0.2 degrees gives 9.9 to 10.1.
                        UpdatePins();
                    }
                    catch
                    {
                        // Clearing the flag lets the next region change start a new reload; the
                        // exception is then rethrown into the task.
                        _pending = false;
                        throw;
                    }
                });
            }
        }

        public override void Dispose()
        {
            if (_map != null)
            {
                // Stops region changes from starting reloads on this page after disposal.
                _map.PropertyChanged -= MapOnPropertyChanged;
            }

            _map = null;

            base.Dispose();
        }
    }
}
