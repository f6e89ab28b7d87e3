/*
 * Draws a two-state button from three parts: an outer grid, a padded inner grid and a centered
 * label. It recolors all three whenever the toggled state, the colors, the text or the font
 * settings change. Every bindable property's change callback, the binding-context hook and the
 * general property-change override lead into Bind, which reads the current values and repaints.
 * The outer grid's 1-unit padding lets its background show as a thin strip around the inner grid.
 */
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    public class ToggleButtonEx : Grid
    {
        /// <summary>
        /// Changing this re-runs Bind, which swaps which color is used for the label and which for
        /// the inner grid.
        /// </summary>
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(
            nameof(IsToggled),
            typeof(bool),
            typeof(ToggleButtonEx),
            false,
            BindingMode.TwoWay,
            propertyChanged: (bindable, value, newValue) =>
            {
                ((ToggleButtonEx)bindable).Bind();
            });

        public static readonly BindableProperty PrimaryColorProperty = BindableProperty.Create(
            nameof(PrimaryColor),
            typeof(Color),
            typeof(ToggleButtonEx),
            Color.Violet,
            BindingMode.TwoWay,
            propertyChanged: (bindable, value, newValue) =>
            {
                ((ToggleButtonEx)bindable).Bind();
            });

        /// <summary>
        /// The default is green with its alpha multiplied by 0, so it is fully transparent.
        /// </summary>
        public static readonly BindableProperty SecondaryColorProperty = BindableProperty.Create(
            nameof(SecondaryColor),
            typeof(Color),
            typeof(ToggleButtonEx),
            Color.Green.MultiplyAlpha(0),
            BindingMode.TwoWay,
            propertyChanged: (bindable, value, newValue) =>
            {
                ((ToggleButtonEx)bindable).Bind();
            });

        public static readonly BindableProperty ButtonTextProperty = BindableProperty.Create(
            nameof(ButtonText),
            typeof(string),
            typeof(ToggleButtonEx),
            "X",
            BindingMode.TwoWay,
            propertyChanged: (bindable, value, newValue) =>
            {
                ((ToggleButtonEx)bindable).Bind();
            });

        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(
            nameof(FontAttributes),
            typeof(FontAttributes),
            typeof(ToggleButtonEx),
            FontAttributes.None,
            BindingMode.TwoWay,
            propertyChanged: (bindable, value, newValue) =>
            {
                ((ToggleButtonEx)bindable).Bind();
            });

        /// <summary>
        /// With the null default, Bind passes null to the label's FontFamily, leaving the
        /// platform's default font in place.
        /// </summary>
        public static readonly BindableProperty FontFamilyProperty =
            BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(ToggleButtonEx), null, BindingMode.TwoWay, propertyChanged: (bindable, value, newValue) =>
            {
                ((ToggleButtonEx)bindable).Bind();
            });

        /// <summary>
        /// -1 works as a marker. Bind copies only non-negative sizes to the label, so by default
        /// the label keeps its own font size.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(
            nameof(FontSize),
            typeof(double),
            typeof(ToggleButtonEx),
            -1.0,
            BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                ((ToggleButtonEx)bindable).Bind();
            });

        /// <summary>
        /// Both are set once in the constructor. Bind checks them for null because property-change
        /// notifications can reach Bind before the constructor has assigned them.
        /// </summary>
        private readonly Grid _innerGrid;
        private readonly Label _label;
        public ToggleButtonEx()
        {
            _label = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = 0
            };

            // A padding of 15 horizontally and 8 vertically sets the space between the label and
            // the edge of the inner grid.
            _innerGrid = new Grid()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(15, 8),
                Margin = 0
            };
            _innerGrid.Children.Add(_label);

            Children.Add(_innerGrid);
            // The 1-unit padding exposes a strip of this grid's own background around the inner
            // grid, and Bind colors that strip.
            Padding = 1;
            Margin = 0;
        }

        public FontAttributes FontAttributes
        {
            get { return (FontAttributes)GetValue(FontAttributesProperty); }
            set
            {
                SetValue(FontAttributesProperty, value);
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Bind();
        }

        /// <summary>
        /// Any property change on this grid repaints, including changes that Bind itself makes.
        /// When Bind assigns BackgroundColor, Bind runs once more. That second pass assigns the
        /// same value, which raises no new change, so the repeat stops there.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            Bind();
        }

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set
            {
                SetValue(FontSizeProperty, value);
            }
        }

        public string FontFamily
        {
            get => (string)GetValue(FontFamilyProperty);
            set => SetValue(FontFamilyProperty, value);
        }

        public bool IsToggled
        {
            get { return (bool)GetValue(IsToggledProperty); }
            set
            {
                SetValue(IsToggledProperty, value);
            }
        }

        public Color PrimaryColor
        {
            get { return (Color)GetValue(PrimaryColorProperty); }
            set
            {
                SetValue(PrimaryColorProperty, value);
            }
        }

        public Color SecondaryColor
        {
            get { return (Color)GetValue(SecondaryColorProperty); }
            set
            {
                SetValue(SecondaryColorProperty, value);
            }
        }

        public string ButtonText
        {
            get { return (string)GetValue(ButtonTextProperty); }
            set
            {
                SetValue(ButtonTextProperty, value);
            }
        }

        /// <summary>
        /// Reads every bindable value fresh on each call and pushes it into the label and the two
        /// grids. It keeps no state of its own, so calling it more often than needed only repeats
        /// the same assignments.
        /// </summary>
        protected void Bind()
        {
            if (_innerGrid == null || _label == null)
            {
                return;
            }

            var on = IsToggled;
            var secondaryColor = SecondaryColor;
            var primaryColor = PrimaryColor;

            // When toggled, the label takes SecondaryColor passed through
            // ToggleButton.RemoveTransparency. When untoggled, it takes PrimaryColor as given.
            _label.TextColor = on ? ToggleButton.RemoveTransparency(secondaryColor) : primaryColor; //Change label color
            _label.FontAttributes = FontAttributes;
            _label.FontFamily = FontFamily;
            // Example: a FontSize of -1 is skipped, while 0 or 18 is copied to the label.
            if (FontSize >= 0)
            {
                _label.FontSize = FontSize;
            }

            // This mirrors the label: when toggled, the inner grid gets PrimaryColor through
            // RemoveTransparency; when untoggled, it gets SecondaryColor unchanged.
            _innerGrid.BackgroundColor = on ? ToggleButton.RemoveTransparency(primaryColor) : secondaryColor; //Change inner grid background color to the opposite of the label
            // When toggled, the outer background is assigned to itself and keeps its last value.
            // That is PrimaryColor if the button was untoggled before, or its initial value if it
            // never was. When untoggled, it takes the label color, which is PrimaryColor.
            BackgroundColor = on ? BackgroundColor : _label.TextColor; //Change outer grid background depending on state
            _label.Text = ButtonText;
        }
    }
}
