/*
 * Builds a test screen around a MobImageViewer showing a PNG read from the assembly's embedded
 * resources. Buttons, two entries and two sliders drive the viewer directly: icon choice, color,
 * active layer, layer visibility, cross hairs and icon scaling. Save and Load keep a snapshot of
 * the viewer's layers in the imageLayers field and put it back later. The content is a three-row
 * Grid, with two 50-unit control rows above the viewer, which takes the remaining height.
 */
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using SkiaSharp;

using Velvobex.Portable.UI.Controls.ImageViewer;
using Velvobex.Portable.UI.Controls.ImageViewer.Models;

namespace Velvobex.Portable.UI.Views
{
    public class TestPage : ViewPage
    {
        private MobImageViewer imageViewer;
        /// <summary>
        /// Holds the layers last captured by Save; it starts empty, so Load before any Save gives
        /// the viewer an empty collection.
        /// </summary>
        private List<ImageLayer> imageLayers = new List<ImageLayer>();

        public TestPage()
        {
            using (var imageStream = GetType().Assembly.GetManifestResourceStream("Velvobex.Portable.UI.Controls.ImageViewer.A1 - 10005234_CAD_AP_R01-1.png"))
            {
                // The whole image goes into a byte array sized by the stream length, filled by one
                // Read call and handed to the viewer as Image.
                byte[] imageBytes = new byte[imageStream.Length];
                imageStream.Read(imageBytes, 0, imageBytes.Length);

                imageViewer = new MobImageViewer
                {
                    Image = imageBytes,
                    Icon = "location-dot",
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
            }

            var colorEntry = new Entry();
            // Two-way bindings with the viewer as Source: typing changes Color or Layer on the
            // viewer, and changes made by the viewer show up in the entries.
            colorEntry.SetBinding(Entry.TextProperty, new Binding(nameof(imageViewer.Color)) { Source = imageViewer, Mode = BindingMode.TwoWay });

            var layerEntry = new Entry();
            layerEntry.SetBinding(Entry.TextProperty, new Binding(nameof(imageViewer.Layer)) { Source = imageViewer, Mode = BindingMode.TwoWay });

            var iconScaleSlider = new Slider
            {
                Minimum = .025f,
                Maximum = 5,
                WidthRequest = 300,
                HorizontalOptions = LayoutOptions.Fill
            };
            // ValueChanged fires only when the slider moves, so the viewer keeps its own IconScale
            // until the user drags; the range is 0.025 to 5 and the double is narrowed to float.
            iconScaleSlider.ValueChanged += (s, e) => imageViewer.IconScale = (float) e.NewValue;

            var alternateIconScaleSlider = new Slider
            {
                Minimum = .025f,
                Maximum = 5,
                WidthRequest = 300,
                HorizontalOptions = LayoutOptions.Fill
            };
            // Same range as the first slider, feeding AlternateIconScale instead.
            alternateIconScaleSlider.ValueChanged += (s, e) => imageViewer.AlternateIconScale = (float) e.NewValue;

            var buttonLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,

                Children =
                {
                    new Button { Text = "Icon", TextColor = Color.Black, Command = new Command(() =>
                    {
                        // The three icon buttons set the viewer's Icon by name; the page starts
                        // with location-dot.
                        imageViewer.Icon = "map-pin";
                    })},
                    new Button { Text = "Location", TextColor = Color.Black, Command = new Command(() =>
                    {
                        imageViewer.Icon = "location-dot";
                    })},
                    new Button { Text = "Lock", TextColor = Color.Black, Command = new Command(() =>
                    {
                        imageViewer.Icon = "location-pin-lock";
                    })},
                    new Button { Text = "Clear", TextColor = Color.Black, Command = new Command(() =>
                    {
                        // Empties the viewer's current collection in place; a snapshot taken
                        // earlier by Save is a separate list and keeps its items.
                        imageViewer.Layers.Clear();
                    })},
                    new Button { Text = "Load", TextColor = Color.Black, Command = new Command(() =>
                    {
                        // Wraps the saved list in a new ImageLayerCollection and assigns it,
                        // replacing the viewer's collection object.
                        imageViewer.Layers = new ImageLayerCollection(imageLayers);
                    })},
                    new Button { Text = "Save", TextColor = Color.Black, Command = new Command(() =>
                    {
                        // ToList copies the current layers into a new list, so a later Clear does
                        // not empty the snapshot.
                        imageLayers = imageViewer.Layers.ToList();
                    })},
                    colorEntry,
                    layerEntry,
                    new Button { Text = "Layer", TextColor = Color.Black, Command = new Command(() =>
                    {
                        // Text that is empty or not an integer is ignored.
                        int layerIndex;
                        if (int.TryParse(layerEntry.Text, out layerIndex))
                            imageViewer.Layer = layerIndex;
                    })},
                    new Button { Text = "Visibility", TextColor = Color.Black, Command = new Command(() =>
                    {
                        // Text that is empty or not an integer is ignored here too. The second
                        // argument is passed as null.
                        int layerIndex;
                        if (int.TryParse(layerEntry.Text, out layerIndex))
                            imageViewer.ToggleLayer(layerIndex, null);
                    })},
                    new Button { Text = "Cross Hairs", TextColor = Color.Black, Command = new Command(() =>
                    {
                        // Both toggle buttons flip the current boolean, so each press reverses the
                        // previous one.
                        imageViewer.ShowCrossHairs = !imageViewer.ShowCrossHairs;
                    })},
                    new Button { Text = "Scale", TextColor = Color.Black, Command = new Command(() =>
                    {
                        imageViewer.ScaleIcons = !imageViewer.ScaleIcons;
                    })},
                },
            };
            // Rows are attached properties set before the children are added: 0 and 1 are the
            // 50-unit control rows, 2 is the star row for the viewer.
            Grid.SetRow(buttonLayout, 0);

            var sliderLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,

                Children =
                {
                    iconScaleSlider,
                    alternateIconScaleSlider,
                }
            };
            Grid.SetRow(sliderLayout, 1);

            Grid.SetRow(imageViewer, 2);

            Content = new Grid
            {
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = 50 },
                    new RowDefinition { Height = 50 },
                    new RowDefinition { Height = GridLength.Star }
                },
                Children =
                {
                    imageViewer,
                    buttonLayout,
                    sliderLayout,
                },
            };
        }
    }
}
