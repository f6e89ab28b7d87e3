/*
 * Shows a validation message in a label above a one-unit underline, coloured by whether the
 * watched value is valid. The object in Value is watched through INotifyPropertyChanged. When it
 * reports a change named by Property and the BindingContext is a DialogViewModel, the view model's
 * OnValidate result sets ErrorMessage and IsValid. Changes to IsValid, the messages, the colours
 * or ValidationEnabled run Bind, which recolours the label and underline, sets the text and
 * animates the label height open or closed. The handler on Value is re-added when the renderer
 * attaches and removed through Dispose when it detaches.
 */
using System;
using System.ComponentModel;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.UI.Extensions;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    public class Validation : ContentView, IDisposable
    {
        /// <summary>
        /// When false, Bind treats the control as valid for colour and text, so no error is shown
        /// even if IsValid is false.
        /// </summary>
        public static BindableProperty ValidationEnabledProperty =
            BindableProperty.Create("ValidationEnabled", typeof(bool),
                typeof(Validation), true, defaultBindingMode: BindingMode.OneWay,
                propertyChanged: OnValidationEnabledChanged);

        /// <summary>
        /// Defaults to true, so the control starts in the valid state until a validation runs; each
        /// change re-runs Bind.
        /// </summary>
        public static BindableProperty IsValidProperty = BindableProperty.Create("IsValid", typeof(bool), typeof(Validation), true,
            defaultBindingMode: BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
         {
             var item = (Validation)bindable;
             item.Bind();
         });

        public static BindableProperty FontSizeProperty = BindableProperty.Create("FontSize", typeof(double), typeof(Validation), 12.0,
            defaultBindingMode: BindingMode.OneWay, propertyChanged: OnFontSizeChanged);

        /// <summary>
        /// The object whose PropertyChanged events drive validation; a new value moves the handler
        /// off the old object and revalidates.
        /// </summary>
        public static BindableProperty ValueProperty = BindableProperty.Create("Value", typeof(object), typeof(Validation), null,
            defaultBindingMode: BindingMode.OneWay, propertyChanged: OnValueChanged);


        /// <summary>
        /// Name of the property on Value whose change events trigger validation; left empty,
        /// ReValidate validates by the path of the binding on Value instead.
        /// </summary>
        public static BindableProperty PropertyProperty = BindableProperty.Create("Property", typeof(string), typeof(Validation), string.Empty,
            defaultBindingMode: BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
         {
             var item = (Validation)bindable;
             item.ReValidate();
         });

        /// <summary>
        /// When true, the valid state shows SuccessMessage in ValidForegroundColor; when false, the
        /// valid label text is empty and transparent.
        /// </summary>
        public static BindableProperty ShowSuccessMessageProperty = BindableProperty.Create("ShowSuccessMessage", typeof(bool), typeof(Validation), false,
            defaultBindingMode: BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
         {
             var item = (Validation)bindable;
             item.Bind();
         });


        public static BindableProperty SuccessMessageProperty = BindableProperty.Create("SuccessMessage", typeof(string), typeof(Validation), string.Empty,
            defaultBindingMode: BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
         {
             var item = (Validation)bindable;
             item.Bind();
         });

        public static BindableProperty ErrorMessageProperty = BindableProperty.Create("ErrorMessage", typeof(string), typeof(Validation), string.Empty,
            defaultBindingMode: BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
         {
             var item = (Validation)bindable;
             item.Bind();
         });

        /// <summary>
        /// The default is read from Application.Current.Resources during static initialization, so
        /// a Color resource under "HorizontalLineColor" must already be registered when this type
        /// is first used.
        /// </summary>
        public static BindableProperty ValidForegroundColorProperty =
            BindableProperty.Create("ValidForegroundColor", typeof(Xamarin.Forms.Color), typeof(Validation), (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["HorizontalLineColor"],
            defaultBindingMode: BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
         {
             var item = (Validation)bindable;
             item.Bind();
         });

        public static BindableProperty InvalidForegroundColorProperty =
            BindableProperty.Create("InvalidForegroundColor", typeof(Xamarin.Forms.Color), typeof(Validation), Xamarin.Forms.Color.Red,
            defaultBindingMode: BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
            {
                var item = (Validation)bindable;
                item.Bind();
            });

        public static BindableProperty HasLineProperty =
            BindableProperty.Create("HasLine", typeof(bool), typeof(Validation), true,
                BindingMode.OneWay, propertyChanged: OnHasLineChanged);

        private static void OnHasLineChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Only false is handled: the underline leaves the grid, and nothing here adds it back
            // on true.
            if (!(bool)newValue)
            {
                var validation = (Validation)bindable;
                validation._container.Children.Remove(validation._underline);
            }
        }

        private readonly Label _label;
        private readonly BoxView _underline;
        private readonly Grid _container;
        /// <summary>
        /// Estimated from the font size in the constructor and on each FontSize change, and used
        /// as the target height of the show animation.
        /// </summary>
        private double _labelHeight = -1;
        /// <summary>
        /// Starts true while the label has no height request, so the first Bind that calls for
        /// hiding animates it closed; it records the intended state before the dispatched animation
        /// runs.
        /// </summary>
        private bool _labelShown = true;
        private const double _underlineHeight = 1.0;
        private bool _sizeMeasured;


        public bool ValidationEnabled
        {
            get => (bool)GetValue(ValidationEnabledProperty);
            set => SetValue(ValidationEnabledProperty, value);
        }

        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            set => SetValue(IsValidProperty, value);
        }

        public Xamarin.Forms.Color InvalidForegroundColor
        {
            get => (Xamarin.Forms.Color)GetValue(InvalidForegroundColorProperty);
            set => SetValue(InvalidForegroundColorProperty, value);
        }

        public Xamarin.Forms.Color ValidForegroundColor
        {
            get => (Xamarin.Forms.Color)GetValue(ValidForegroundColorProperty);
            set => SetValue(ValidForegroundColorProperty, value);
        }

        public string ErrorMessage
        {
            get => (string)GetValue(ErrorMessageProperty);
            set => SetValue(ErrorMessageProperty, value);
        }

        public string SuccessMessage
        {
            get => (string)GetValue(SuccessMessageProperty);
            set => SetValue(SuccessMessageProperty, value);
        }

        public bool ShowSuccessMessage
        {
            get => (bool)GetValue(ShowSuccessMessageProperty);
            set => SetValue(ShowSuccessMessageProperty, value);
        }

        public string Property
        {
            get => (string)GetValue(PropertyProperty);
            set => SetValue(PropertyProperty, value);
        }

        private static void OnValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var item = (Validation)bindable;
            item.Value = newValue;

            // Detaching from the previous object stops its later events from validating this
            // control.
            if (oldValue is INotifyPropertyChanged notifyPropertyChanged)
                notifyPropertyChanged.PropertyChanged -= item.EntityOnPropertyChanged;


            item.Subscribe();
            item.ReValidate();
        }

        public object Value { get { return GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }

        private static void OnFontSizeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var item = (Validation)bindable;
            item._sizeMeasured = false;
            item._label.FontSize = (double)newValue;
            // For example, font size 12 gives a target height of 18.
            item._labelHeight = item._label.FontSize + 6;
        }

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        /// <summary>
        /// Flipped on every Renderer change: the first change (attach) subscribes, the next
        /// (detach) disposes, so changes are expected to alternate.
        /// </summary>
        bool _onScreen;
        /// <summary>
        /// Only Renderer changes are acted on here, after the base implementation.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "Renderer")
            {
                _onScreen = !_onScreen;

                if (_onScreen == false)
                {
                    Dispose();
                    return;
                }

                Subscribe();
            }
        }

        /// <summary>
        /// Builds a two-row grid with the label in an auto-height row and the underline in a fixed
        /// one-unit row; the label's first colour and size come from the bindable defaults.
        /// </summary>
        public Validation()
        {
            _label = new Label
            {
                TextColor = ValidForegroundColor,
                FontSize = FontSize,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start
            };
            _label.SizeChanged += LabelOnSizeChanged;
            _labelHeight = _label.FontSize + 6;

            _underline = new BoxView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = ValidForegroundColor,
                HeightRequest = _underlineHeight
            };

            _container = new Grid
            {
                RowSpacing = 0,
                Padding = 0,
                BackgroundColor = Xamarin.Forms.Color.Transparent,
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = new GridLength (_underlineHeight)}
                }
            };
            _container.Children.Add(_label);
            // Column 0, row 1: the underline sits below the label.
            _container.Children.Add(_underline, 0, 1);

            this.Content = _container;

            this.HorizontalOptions = LayoutOptions.FillAndExpand;
        }

        /// <summary>
        /// Removing before adding means repeated calls from Value, BindingContext and renderer
        /// changes leave one handler attached.
        /// </summary>
        void Subscribe()
        {
            if (Value is INotifyPropertyChanged notifyPropertyChanged)
            {
                notifyPropertyChanged.PropertyChanged -= EntityOnPropertyChanged;
                notifyPropertyChanged.PropertyChanged += EntityOnPropertyChanged;
            }
        }

        private void LabelOnSizeChanged(object sender, EventArgs eventArgs)
        {
            var view = (View)sender;
            view.AnimationIsRunning("hiding");
        }

        /// <summary>
        /// Runs only when BindingContext is a DialogViewModel and the event names the watched
        /// Property; a blank or null OnValidate result means valid.
        /// </summary>
        void EntityOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (BindingContext is DialogViewModel dialog && e.PropertyName == Property)
            {
                var validation = dialog.OnValidate(e.PropertyName);
                // ErrorMessage is set before IsValid so that the Bind run by an IsValid change to
                // false already shows the new text; a blank result keeps the previous message.
                if (!string.IsNullOrWhiteSpace(validation))
                    ErrorMessage = validation;

                IsValid = string.IsNullOrWhiteSpace(validation);
            }
        }

        /// <summary>
        /// Validates immediately instead of waiting for a change event, using the binding path of
        /// Value when Property is empty, or Property otherwise.
        /// </summary>
        void ReValidate()
        {
            if (string.IsNullOrWhiteSpace(Property))
            {
                if (BindingContext is DialogViewModel dialog)
                {
                    var binding = this.GetBinding(ValueProperty);
                    if (binding == null) return;

                    // For example, with Value bound to a path "Email", OnValidate("Email") is
                    // called.
                    var validation = dialog.OnValidate(binding.Path);
                    // IsValid is set before ErrorMessage here; when the message changes, that
                    // change runs Bind again, so the label ends with the new text.
                    IsValid = string.IsNullOrWhiteSpace(validation);
                    if (!string.IsNullOrWhiteSpace(validation))
                        ErrorMessage = validation;
                }
            }
            else
            {
                // A null Value means there is nothing to validate against, so the state is left
                // unchanged.
                if (string.IsNullOrWhiteSpace(Property) || Value == null)
                    return;

                // Simulates a change event for Property so the same validation path as live
                // changes is used.
                EntityOnPropertyChanged(Value, new PropertyChangedEventArgs(Property));
                Bind();
            }
        }

        /// <summary>
        /// The validation handler reads BindingContext as a DialogViewModel, so a new context needs
        /// a fresh subscription and redraw.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Subscribe();
            Bind();
        }

        /// <summary>
        /// Does nothing without a BindingContext. Example: invalid with validation enabled gives
        /// ErrorMessage in InvalidForegroundColor with a matching underline; valid without
        /// ShowSuccessMessage gives empty transparent text and a ValidForegroundColor underline.
        /// </summary>
        void Bind()
        {
            if (BindingContext == null) return;

            var foregroundColor = IsValid || !ValidationEnabled
                ? ShowSuccessMessage ? ValidForegroundColor : Xamarin.Forms.Color.Transparent
                : InvalidForegroundColor;
            var info = IsValid || !ValidationEnabled
                ? ShowSuccessMessage ? SuccessMessage : string.Empty
                : ErrorMessage;

            var underlineColor = IsValid || !ValidationEnabled ? ValidForegroundColor : InvalidForegroundColor;
            if (_label.TextColor != foregroundColor)
                _label.TextColor = foregroundColor;

            if (_underline.Color != underlineColor)
                _underline.Color = underlineColor;

            if (_label.Text != info)
                _label.Text = info;


            if (!_underline.IsVisible)
                _underline.IsVisible = true;

            // Label shown when valid only with ShowSuccessMessage or validation off, and when
            // invalid if validation is on or ShowSuccessMessage is set; e.g. valid, enabled, no
            // success message hides it.
            if (IsValid
                    ? ShowSuccessMessage || !ValidationEnabled
                    : ValidationEnabled || (!ValidationEnabled && ShowSuccessMessage)
                )
            {
                if (!_labelShown)
                    ShowTextLabel();
            }
            else
            {
                if (_labelShown)
                    HideTextLabel();
            }
        }

        /// <summary>
        /// The flag is set at once so later Bind calls see the intended state before the dispatched
        /// animation starts.
        /// </summary>
        public void HideTextLabel()
        {
            _labelShown = false;
            Velvobex.Portable.UI.Helpers.DispatcherHelper.BeginInvoke(new Action(() =>
            {
                // Both directions share the name "hiding", so a show aborts a running hide and
                // vice versa before the new one starts.
                if (_label.AnimationIsRunning("hiding"))
                    _label.AbortAnimation("hiding");

                // Animates HeightRequest from the estimated height down to 0 over 200 ms in 16 ms
                // steps, always starting from the full estimate.
                _label.Animate("hiding",
                    new Animation(d => _label.HeightRequest = d, _labelHeight, 0, Easing.SinIn),
                    16, 200, null, (d, b) => { UpdateCell(Parent); });
            }));
        }

        public void ShowTextLabel()
        {
            _labelShown = true;
            Velvobex.Portable.UI.Helpers.DispatcherHelper.BeginInvoke(new Action(() =>
            {
                if (_label.AnimationIsRunning("hiding"))
                    _label.AbortAnimation("hiding");


                // Grows HeightRequest from 0 to the estimated height over 200 ms in 16 ms steps.
                _label.Animate("hiding",
                    new Animation(d => _label.HeightRequest = d, 0, _labelHeight, Easing.SinIn),
                    16, 200, null, (d, b) => { UpdateCell(Parent); });
            }));
        }

        void UpdateCell(Element elem)
        {
        }

        /// <summary>
        /// Turning validation on revalidates at once. Turning it off runs Bind, so a shown error
        /// is cleared.
        /// </summary>
        static void OnValidationEnabledChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var validation = (Validation)bindable;
            var validationEnabled = (bool)newValue;

            if (validationEnabled)
                validation.ReValidate();
            else
                validation.Bind();
        }

        /// <summary>
        /// Detaches from Value's events; a later Subscribe, as on the next renderer attach,
        /// reattaches.
        /// </summary>
        public void Dispose()
        {
            if (Value is INotifyPropertyChanged notifyPropertyChanged)
                notifyPropertyChanged.PropertyChanged -= EntityOnPropertyChanged;
        }
    }
}
