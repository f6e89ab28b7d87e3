/*
 * Builds the on-screen editor for each field descriptor in a data-driven form. SelectTemplate
 * reads the descriptor's ResourceKey and picks one of seven builders, or else returns a page
 * resource. Each builder reads titles, binding paths and limits from the descriptor and returns a
 * view whose bindings resolve against the item's "Model" entry. SelectTemplate then stacks that
 * view over a one-unit separator line in a two-row grid. Three colours are read once from
 * application resources and cached for every later template.
 */
using System;

using Velvobex.Portable.UI.Behaviors;
using Velvobex.Portable.UI.Views;

using Xamarin.Behaviors;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    /// <summary>
    /// Field descriptors reach SelectTemplate as ClrObject items, and each builder reads them
    /// through the string keys below.
    /// </summary>
    public class AssetTemplateSelector : XLabs.Forms.Controls.DataTemplateSelector
    {
        /// <summary>
        /// Only Title is used as literal text; Placeholder, ItemsSource and ValueBinding hold
        /// binding paths passed straight to SetBinding.
        /// </summary>
        private const String ResourceKeyProperty = "ResourceKey";
        private const String ItemsSourceProperty = "ItemsSource";
        private const String TitleProperty = "Title";
        private const String PlaceholderProperty = "Placeholder";
        private const String PrecisionProperty = "Precision";
        private const String LengthProperty = "Length";
        private const String ValueBindingProperty = "ValueBinding";

        /// <summary>
        /// Known keys get a freshly built grid: row 0 holds the field view and row 1 holds the
        /// separator. Any other key returns the DataTemplate stored under that key in
        /// ViewPage.Current.Resources, with no grid and no separator. For example, a descriptor
        /// with ResourceKey "ExtendedEntry" yields the title/entry grid with a line beneath it.
        /// </summary>
        public override DataTemplate SelectTemplate(Object item, BindableObject container)
        {
            var outerGrid =
                new Grid
                {
                    Padding = new Thickness(15, 0, 0, 0),
                    RowSpacing = 0,
                    ColumnSpacing = 0,
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto }
                    }
                };

            // A direct cast, so an item that is not a ClrObject throws InvalidCastException here.
            var field = (ClrObject)item;

            View view;

            switch ((String)field[ResourceKeyProperty])
            {
                case "ListPicker":
                    view = GetListPicker(field);
                    break;
                case "NumericEntry":
                    view = GetNumericEntry(field);
                    break;
                case "ExtendedEntry":
                    view = GetExtendedEntry(field);
                    break;
                case "ExtendedEditor":
                    view = GetExtendedEditor(field);
                    break;
                case "NullableDatePicker":
                    view = GetNullableDatePicker(field);
                    break;
                case "TristateSwitch":
                    view = GetTristateSwitch(field);
                    break;
                case "ComboBox":
                    view = GetComboBox(field);
                    break;
                default:
                    // This early return bypasses the wrapping grid, the separator and the
                    // "[Model]" binding context below.
                    return (DataTemplate) ViewPage.Current.Resources[(String) field[ResourceKeyProperty]];
            }

            // Added without a position, so the view lands in column 0, row 0.
            outerGrid.Children.Add(view);

            outerGrid.Children.Add(
                new BoxView
                {
                    HeightRequest = 1,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Color = HorizontalLineColor.Value
                }, 0,
                1);

            // Sets the view's context to the indexer entry "Model" of the inherited context. The
            // ValueBinding, Placeholder and ItemsSource paths are therefore resolved against that
            // model, while the separator keeps the descriptor as its context.
            view.SetBinding(BindableObject.BindingContextProperty, "[Model]");

            return new DataTemplate(() => outerGrid);
        }

        /// <summary>
        /// Uses a two-column layout: the title on the left and a fixed-width switch on the right in
        /// a row 50 units high. A hint label in the second row spans both columns. The switch texts
        /// default to "YES" and "NO" when the descriptor gives none.
        /// </summary>
        private static View GetTristateSwitch(ClrObject field)
        {
            var entryCell =
                new Grid
                {
                    Padding = new Thickness(0, 5, 20, 5),
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = GridLength.Auto }
                    },
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(50) },
                        new RowDefinition { Height = GridLength.Auto }
                    }
                };

            entryCell.Children.Add(new Label
            {
                Text = (String)field[TitleProperty],
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center
            });

            var innerSwitch =
                new TristateSwitch
                {
                    TristateLeftText = field.GetValueOrDefault("TristateLeftText", null) ?? "YES",
                    TristateRightText = field.GetValueOrDefault("TristateRightText", null) ?? "NO",
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 110
                };

            var hintLabel =
                new Label
                {
                    FontSize = 16,
                    TextColor = PlaceholderColor.Value
                };

            // The hint label's text comes from the bound Placeholder path, not from a literal
            // string.
            hintLabel.SetBinding(Label.TextProperty, (String)field[PlaceholderProperty]);
            // TwoWay binding lets the switch write its tristate value back to the model.
            innerSwitch.SetBinding(TristateSwitch.TristateProperty, (String)field[ValueBindingProperty], BindingMode.TwoWay);

            entryCell.Children.Add(innerSwitch, 1, 0);
            // The arguments are left, right, top and bottom, so (0, 2, 1, 2) spans columns 0–1 in
            // row 1.
            entryCell.Children.Add(hintLabel, 0, 2, 1, 2);

            return entryCell;
        }

        /// <summary>
        /// Places the title in an Auto column and a 110-wide picker in the Star column. The
        /// picker's nullable date is bound two-way to the ValueBinding path.
        /// </summary>
        private static View GetNullableDatePicker(ClrObject field)
        {
            var outerGrid =
                new Grid
                {
                    Padding = new Thickness(0, 8, 20, 8), ColumnSpacing = 20,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition
                        {
                            Width = GridLength.Auto
                        },
                        new ColumnDefinition
                        {
                            Width = GridLength.Star
                        }
                    }
                };

            outerGrid.Children.Add(new Label
            {
                Text = (String)field[TitleProperty],
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center
            });


            var innerPicker = new NullableDatePicker
            {
                Format = "dd/MM/yyyy",
                HorizontalOptions = LayoutOptions.EndAndExpand,
                WidthRequest = 110
            };

            innerPicker.SetBinding(NullableDatePicker.NullableDateProperty, (String)field[ValueBindingProperty], BindingMode.TwoWay);
            innerPicker.SetBinding(NullableDatePicker.PlaceholderProperty, (String)field[PlaceholderProperty]);

            outerGrid.Children.Add(innerPicker, 1, 0);

            return outerGrid;
        }

        /// <summary>
        /// Places the title and a single-line Entry with right-aligned text side by side. MaxLength
        /// comes from the descriptor's Length, with 256 passed as the default.
        /// </summary>
        private static View GetExtendedEntry(ClrObject field)
        {
            var outerGrid =
                new Grid
                    {
                        Padding = new Thickness(0, 8, 20, 8), ColumnSpacing = 20,
                        ColumnDefinitions =
                            {
                                new ColumnDefinition
                                    {
                                        Width = GridLength.Auto
                                    },
                                new ColumnDefinition
                                    {
                                        Width = GridLength.Star
                                    }
                            }
                    };

            outerGrid.Children.Add(new Label
                                       {
                                           Text = (String)field[TitleProperty], 
                                           FontSize = 18,
                                           VerticalOptions = LayoutOptions.Center
                                       });


            var innerInput = new Entry
                                 {
                                     FontSize = 18,
                                     VerticalOptions = LayoutOptions.Center,
                                     HorizontalOptions = LayoutOptions.FillAndExpand,
                                     HorizontalTextAlignment = TextAlignment.End,
                                     ClassId = "Borderless",
                                     MaxLength = field.GetIntValueOrDefault(LengthProperty, 256)
                                 };

            innerInput.SetBinding(Entry.TextProperty, (String)field[ValueBindingProperty], BindingMode.TwoWay);
            innerInput.SetBinding(Entry.PlaceholderProperty, (String)field[PlaceholderProperty]);

            outerGrid.Children.Add(innerInput, 1, 0);

            return outerGrid;
        }

        /// <summary>
        /// Uses three columns: the title, a right-aligned text entry, and an arrow glyph with a
        /// transparent button on top of it. Tapping the button runs the descriptor's Lookup script
        /// through EventToScript, with LookupParam as its parameter. The typed text is bound
        /// two-way like a plain entry.
        /// </summary>
        private static View GetComboBox(ClrObject field)
        {
            var entryCell =
                new Grid
                {
                    Padding = new Thickness(0, 0, 30, 0),
                    ColumnSpacing = 20,
                    ColumnDefinitions =
                    {
                        new ColumnDefinition
                        {
                            Width = GridLength.Auto
                        },
                        new ColumnDefinition
                        {
                            Width = GridLength.Star
                        },
                        new ColumnDefinition
                        {
                            Width = GridLength.Auto
                        }
                    }
                };

            entryCell.Children.Add(new Label
            {
                Text = (string)field[TitleProperty],
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center
            });


            var innerEntry = new Entry
             {
                    FontSize = 18,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.End,
                    ClassId = "Borderless",
                    MaxLength = field.GetIntValueOrDefault(LengthProperty, 256)
             };


            var arrow =
                new Label
                {
                    FontFamily = "icomoon",
                    FontSize = 18,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    Text = Char.ConvertFromUtf32(0xeab4),
                    TextColor = SecondaryForegroundColorDark.Value
                };

            var button = new Button
            {
                BackgroundColor = Color.Transparent,
                WidthRequest = 25
            };

            // The Lookup and LookupParam values are cast to String without a fallback, so a
            // combo-box descriptor is read for both keys.
            Interaction.SetBehaviors(button,
               new BehaviorCollection
                   {
                           new EventToScript
                               {
                                   EventName = "Clicked",
                                   Command = (String)field["Lookup"],
                                   CommandParameter = (String)field["LookupParam"]
                               }
                   });

            entryCell.Children.Add(innerEntry, 1, 0);
            entryCell.Children.Add(arrow, 2, 0);
            // Added after the arrow in the same cell, so the button sits above the glyph and
            // receives the taps.
            entryCell.Children.Add(button, 2, 0);

            innerEntry.SetBinding(Entry.TextProperty, (String)field[ValueBindingProperty], BindingMode.TwoWay);
            innerEntry.SetBinding(Entry.PlaceholderProperty, (String)field[PlaceholderProperty]);

            return entryCell;
        }

        /// <summary>
        /// Stacks the title above a 100-unit-high multi-line Editor. MaxLength defaults to 4000,
        /// unlike the 256 default used by the single-line entries.
        /// </summary>
        private static View GetExtendedEditor(ClrObject field)
        {
            var outerGrid =
                new Grid
                    {
                        Padding = new Thickness(0, 5, 20, 0),
                        RowDefinitions =
                            {
                                new RowDefinition { Height = GridLength.Auto },
                                new RowDefinition { Height = GridLength.Auto }
                            }
                    };

            // Added without a position, so the title occupies row 0.
            outerGrid.Children.Add(new Label { Text = (String)field[TitleProperty], FontSize = 18 });

            var innerInput = new Editor
                                 {
                                     FontSize = 15,
                                     VerticalOptions = LayoutOptions.Center,
                                     HeightRequest = 100,
                                     MaxLength = field.GetIntValueOrDefault(LengthProperty, 4000)
                                 };

            innerInput.SetBinding(Editor.TextProperty, (String)field[ValueBindingProperty], BindingMode.TwoWay);
            innerInput.SetBinding(Editor.PlaceholderProperty, (String)field[PlaceholderProperty]);

            outerGrid.Children.Add(innerInput, 0, 1);

            return outerGrid;
        }

        /// <summary>
        /// Lays out the title beside a NumericEntry limited to the range 0 to 2,000,000. Precision
        /// comes from the descriptor, with 0 passed as the default. The entry is bound through
        /// Entry.TextProperty, so the model value travels as text.
        /// </summary>
        private static View GetNumericEntry(ClrObject field)
        {
            var outerGrid =
                new Grid
                    {
                        Padding = new Thickness(0, 5, 20, 5), ColumnSpacing = 40, 
                        ColumnDefinitions =
                            {
                                new ColumnDefinition
                                    {
                                        Width = GridLength.Auto
                                    },
                                new ColumnDefinition
                                    {
                                        Width = GridLength.Star
                                    }
                            }
                    };

            outerGrid.Children.Add(new Label
                                       {
                                           Text = (String)field[TitleProperty], 
                                           FontSize = 18,
                                           VerticalOptions = LayoutOptions.Center
                                       });


            var innerNumericEntry = new NumericEntry
                                        {
                                            Minimum = 0,
                                            Maximum = 2000000,
                                            Precision = field.GetIntValueOrDefault(PrecisionProperty, 0),
                                            FontSize = 18,
                                            HorizontalTextAlignment = TextAlignment.End,
                                            VerticalOptions = LayoutOptions.Center,
                                            ClassId = "Borderless"
                                        };

            innerNumericEntry.SetBinding(Entry.TextProperty, (String)field[ValueBindingProperty], BindingMode.TwoWay);
            innerNumericEntry.SetBinding(Entry.PlaceholderProperty, (String)field[PlaceholderProperty]);

            outerGrid.Children.Add(innerNumericEntry, 1, 0);

            return outerGrid;
        }

        /// <summary>
        /// Returns the ListPicker itself with no wrapping grid, because the picker shows its own
        /// Title. Hint, items and selected item are all bound from descriptor paths, and only the
        /// selection is two-way.
        /// </summary>
        private static View GetListPicker(ClrObject field)
        {
            var innerPicker = new ListPicker
                                  {
                                      DisplayProperty = "Name",
                                      ValueProperty = "Id",
                                      Padding = new Thickness(0, 12, 0, 5),
                                      Title = (String)field[TitleProperty],
                                      ValueFontSize = 18,
                                      HasLine = false,
                                      Stacked = false
                                  };

            innerPicker.SetBinding(ListPicker.HintProperty, (String)field[PlaceholderProperty]);
            innerPicker.SetBinding(ListPicker.ItemsSourceProperty, (String)field[ItemsSourceProperty]);
            innerPicker.SetBinding(ListPicker.SelectedItemProperty, (String)field[ValueBindingProperty], BindingMode.TwoWay);

            return innerPicker;
        }

        /// <summary>
        /// Each Lazy reads Application.Current.Resources on first use and caches the result for the
        /// process lifetime. The key must therefore exist and hold a Color before the first
        /// template that needs it is built, and later changes to the resource are not picked up.
        /// </summary>
        private static readonly Lazy<Color> SecondaryForegroundColorDark =
            new Lazy<Color>(() => (Color)Application.Current.Resources["SecondaryForegroundColorDark"]);

        private static readonly Lazy<Color> HorizontalLineColor =
            new Lazy<Color>(() => (Color)Application.Current.Resources[nameof(HorizontalLineColor)]);

        private static readonly Lazy<Color> PlaceholderColor =
            new Lazy<Color>(() => (Color)Application.Current.Resources[nameof(PlaceholderColor)]);

    }
}
