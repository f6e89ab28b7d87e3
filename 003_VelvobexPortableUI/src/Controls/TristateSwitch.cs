/*
 * Shows a two-button switch whose nullable state is true (left side chosen), false (right side
 * chosen) or null (neither). Taps on either button cycle the state and raise Toggled. Taps,
 * bindings and direct sets all pass through the Tristate setter, which calls ChangeControlState to
 * repaint both buttons and the border. A change to IsEnabled is caught through the control's own
 * PropertyChanged event and repaints with the disabled palette. The palette colors are read from
 * application resources once, when the type is first used.
 */
using System;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    public class TristateSwitch : ContentView
    {
        /// <summary>
        /// These are read in the static initializer, so Application.Current and each resource key
        /// used here must exist before the first TristateSwitch is touched. A missing key makes the
        /// type initializer throw, and the type then stays unusable for the rest of the process.
        /// </summary>
        private static readonly Color OnStateBackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["ForegroundBrandingColor"];
        private static readonly Color OnStateTextColor = Color.White;
        private static readonly Color OffStateBackgroundColor = Color.White;
        private static readonly Color OffStateTextColor = (Color)Xamarin.Forms.Application.Current.Resources["ForegroundBrandingColor"];
        private static readonly Color DisabledOnStateBackgroundColor = (Color)Xamarin.Forms.Application.Current.Resources["HorizontalLineColor"];
        private static readonly Color DisabledOnStateTextColor = (Color)Xamarin.Forms.Application.Current.Resources["HorizontalLineColorDark"];
        private static readonly Color DisabledOffStateBackgroundColor = Color.White;
        private static readonly Color DisabledOffStateTextColor = (Color)Xamarin.Forms.Application.Current.Resources["HorizontalLineColor"];
        private static readonly Color BorderColor = (Color)Xamarin.Forms.Application.Current.Resources["ForegroundBrandingColor"];
        private static readonly Color DisabledBorderColor = (Color)Xamarin.Forms.Application.Current.Resources["HorizontalLineColor"];

        /// <summary>
        /// The change callback writes the new value back through the CLR setter so that updates
        /// from a binding also repaint. Inside the setter, SetValue with an equal value raises no
        /// second change, which ends the loop.
        /// </summary>
        public static readonly BindableProperty TristateProperty =
            BindableProperty.Create(nameof(Tristate), typeof(bool?), typeof(TristateSwitch), null, BindingMode.TwoWay, propertyChanged: (bindable, value, newValue) =>
                {
                    ((TristateSwitch)bindable).Tristate = newValue as bool?;
                });
        
        /// <summary>
        /// Only the tap handlers read this. A read-only switch therefore blocks taps but keeps the
        /// normal, not the disabled, colors.
        /// </summary>
        public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(
            nameof(IsReadOnly), typeof(bool), typeof(TristateSwitch), false, BindingMode.OneWay);

        /// <summary>
        /// Uses the same write-back pattern: the callback goes through the setter, which copies the
        /// text onto the left button.
        /// </summary>
        public static readonly BindableProperty TristateLeftTextProperty =
            BindableProperty.Create(nameof(TristateLeftText), typeof(string), typeof(TristateSwitch), "YES", BindingMode.TwoWay, propertyChanged: (bindable, value, newValue) =>
                {
                    ((TristateSwitch)bindable).TristateLeftText = newValue as string;
                });

        public static readonly BindableProperty TristateRightTextProperty =
            BindableProperty.Create("TristatRightText", typeof(string), typeof(TristateSwitch), "NO", BindingMode.TwoWay, propertyChanged: (bindable, value, newValue) =>
            {
                ((TristateSwitch)bindable).TristateRightText = newValue as string;
            });

        /// <summary>
        /// The default of 14 is also the size both buttons get in the constructor, which reads the
        /// getter before any callback can run.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(
            nameof(FontSize), typeof(double), typeof(TristateSwitch), 14.0, BindingMode.TwoWay, propertyChanged: (bindable, value, newValue) => { ((TristateSwitch)bindable).FontSize = (double)newValue; });

        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(
            nameof(FontAttributes), typeof(FontAttributes), typeof(TristateSwitch), FontAttributes.Bold, BindingMode.TwoWay, propertyChanged: (bindable, value, newValue) => { ((TristateSwitch)bindable).FontAttributes = (FontAttributes)newValue; });

        public bool? Tristate
        {
            get => (bool?)GetValue(TristateProperty);
            // The value is stored first and repainting comes second, so ChangeControlState and any
            // listener see the same state.
            set
            {
                SetValue(TristateProperty, value);
                ChangeControlState(value);
            }
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set
            {
                SetValue(IsReadOnlyProperty, value);
            }
        }


        public string TristateLeftText
        {
            get => (string)GetValue(TristateLeftTextProperty);
            set
            {
                SetValue(TristateLeftTextProperty, value);
                // A value given only through SetValue from outside still reaches the button,
                // because the change callback calls this setter.
                _leftButton.Text = value;
            }
        }

        public string TristateRightText
        {
            get => (string)GetValue(TristateRightTextProperty);
            set
            {
                SetValue(TristateRightTextProperty, value);
                _rightButton.Text = value;
            }
        }

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set
            {
                SetValue(FontSizeProperty, value);
                // A single value feeds both buttons, so setting it here keeps their sizes equal.
                _leftButton.FontSize = _rightButton.FontSize = value;
            }
        }

        public FontAttributes FontAttributes
        {
            get => (FontAttributes)GetValue(FontAttributesProperty);
            set
            {
                SetValue(FontAttributesProperty, value);
                _leftButton.FontAttributes = _rightButton.FontAttributes = value;
            }
        }

        /// <summary>
        /// Raised only from the tap handlers, after the new state is stored. Setting Tristate from
        /// code or through a binding does not raise it.
        /// </summary>
        public event EventHandler Toggled;

        protected virtual void OnToggled()
        {
            var handler = Toggled;
            handler?.Invoke(this, EventArgs.Empty);
        }

        private readonly Button _leftButton;
        private readonly Button _rightButton;
        private readonly Grid _container;

        public TristateSwitch()
        {
            // A padding of 1 and column spacing of 1 leave gaps where the container's background
            // shows through. This forms an outline and a divider between the two equal star-width
            // columns, and ChangeControlState recolors that background.
            _container = new Grid()
            {
                Padding = 1,
                ColumnSpacing = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = BorderColor,
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}
                }
            };

            // Both buttons start in the enabled off palette, which matches the null default state.
            _leftButton = new Button
            {
                Text = TristateLeftText,
                FontSize = FontSize,
                FontAttributes = FontAttributes,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                TextColor = OffStateTextColor,
                BackgroundColor = OffStateBackgroundColor,
                BorderRadius = 0,
                BorderWidth = 0
            };

            _leftButton.Clicked += LeftTapped;

            _rightButton = new Button
            {
                Text = TristateRightText,
                FontSize = FontSize,
                FontAttributes = FontAttributes,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                TextColor = OffStateTextColor,
                BackgroundColor = OffStateBackgroundColor,
                BorderRadius = 0,
                BorderWidth = 0
            };

            _rightButton.Clicked += RightTapped;

            _container.Children.Add(_leftButton, 0, 0);
            _container.Children.Add(_rightButton, 1, 0);
            // The height is fixed at 40 and the switch is centered vertically.
            HeightRequest = 40;
            VerticalOptions = LayoutOptions.Center;
            Content = _container;
            // The control subscribes to its own PropertyChanged only to catch changes to
            // IsEnabled.
            PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// IsEnabled has no callback in this class, so this filter repaints when it flips and
        /// ignores every other property.
        /// </summary>
        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != IsEnabledProperty.PropertyName)
            {
                return;
            }
            ChangeControlState(Tristate);
        }

        /// <summary>
        /// Left tap cycle: null becomes true, false becomes true, and true becomes null. Tapping
        /// the side that is already chosen clears the choice.
        /// </summary>
        private void LeftTapped(object sender, EventArgs e)
        {
            // A disabled or read-only switch ignores taps and raises no Toggled.
            if (!IsEnabled || IsReadOnly)
            {
                return;
            }
            if (Tristate.HasValue)
            {
                Tristate = Tristate.Value ? (bool?)null : true;
            }
            else
            {
                Tristate = true;
            }
            OnToggled();
        }

        /// <summary>
        /// Mirror of LeftTapped: null becomes false, true becomes false, and false becomes null.
        /// </summary>
        private void RightTapped(object sender, EventArgs e)
        {
            if (!IsEnabled || IsReadOnly)
            {
                return;
            }

            if (Tristate.HasValue)
            {
                Tristate = !Tristate.Value ? (bool?)null : false;
            }
            else
            {
                Tristate = false;
            }
            OnToggled();
        }

        /// <summary>
        /// Picks each button's colors from the state and IsEnabled. Null paints both buttons off;
        /// true paints the left button on and the right off; false does the reverse. Example:
        /// Tristate false while disabled gives the left button the DisabledOffState colors and the
        /// right button the DisabledOnState colors.
        /// </summary>
        private void ChangeControlState(bool? tristate)
        {
            if (!tristate.HasValue)
            {
                _leftButton.BackgroundColor = _rightButton.BackgroundColor = IsEnabled ? OffStateBackgroundColor : DisabledOffStateBackgroundColor;
                _leftButton.TextColor = _rightButton.TextColor = IsEnabled ? OffStateTextColor : DisabledOffStateTextColor;
            }
            else
            {
                _leftButton.BackgroundColor = tristate.Value ?
                    IsEnabled ? OnStateBackgroundColor : DisabledOnStateBackgroundColor
                    :
                    IsEnabled ? OffStateBackgroundColor : DisabledOffStateBackgroundColor;

                _leftButton.TextColor = tristate.Value ?
                    IsEnabled ? OnStateTextColor : DisabledOnStateTextColor
                    :
                    IsEnabled ? OffStateTextColor : DisabledOffStateTextColor;


                _rightButton.BackgroundColor = tristate.Value ?
                    IsEnabled ? OffStateBackgroundColor : DisabledOffStateBackgroundColor
                    :
                    IsEnabled ? OnStateBackgroundColor : DisabledOnStateBackgroundColor;

                _rightButton.TextColor = tristate.Value ?
                    IsEnabled ? OffStateTextColor : DisabledOffStateTextColor
                    :
                    IsEnabled ? OnStateTextColor : DisabledOnStateTextColor;
            }
            // The border color depends only on IsEnabled, not on the state.
            _container.BackgroundColor = IsEnabled ? BorderColor : DisabledBorderColor;
        }
    }
}
