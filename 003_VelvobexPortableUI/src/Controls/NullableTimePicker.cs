/*
 * Extends the time picker with an object-typed NullableTime holding a full DateTime or nothing. An
 * empty value replaces Format with the quoted placeholder and keeps the real format in _format.
 * Setting NullableTime copies its time of day into Time under _changingTime. A user change of
 * Time, or losing focus, builds a DateTime from NullableTime's date (or today when empty) plus the
 * picked time, stores it and raises TimeSelected.
 */
using System;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls {
    /// <summary>
    /// Timepicker plus an null default Value.
    /// </summary>
    public class NullableTimePicker : TimePicker {
        /// <summary>
        /// Typed as object so a binding can supply a DateTime, a DateTimeOffset or null; the
        /// NullableTime getter normalises these.
        /// </summary>
        public static readonly BindableProperty NullableTimeProperty = BindableProperty.Create("NullableTime", typeof(object), typeof(NullableTimePicker), default(object), BindingMode.TwoWay, propertyChanged: OnTimePropertyChanged);

        public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create("Placeholder", typeof(string), typeof(NullableTimePicker), "'time'", BindingMode.TwoWay, propertyChanged: OnPlaceholderPropertyChanged);

        /// <summary>
        /// The default colour is read from the application resources when the type is first
        /// initialised, so a PlaceholderColor entry must exist by then.
        /// </summary>
        public static BindableProperty PlaceholderColorProperty = BindableProperty.Create("PlaceholderColor", typeof(Color), typeof(NullableDatePicker), (Color)Application.Current.Resources["PlaceholderColor"], BindingMode.TwoWay);

        private string _format;

        /// <summary>
        /// Set while UpdateTime writes Time, so OnPropertyChanged ignores that write.
        /// </summary>
        private bool _changingTime;

        /// <summary>
        /// Private flag telling whether Format currently holds the placeholder; it starts true.
        /// </summary>
        static BindableProperty ShowingPlaceholderProperty = BindableProperty.Create("ShowingPlaceholder", typeof(bool), typeof(NullableDatePicker), true, BindingMode.TwoWay);

        public event EventHandler<NullableDateChangedEventArgs> TimeSelected;

        static void OnTimePropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            var picker = (NullableTimePicker)bindable;
            // Every change reruns UpdateTime, even when the old and new values hold the same time.
            UpdateTime(picker);
        }

        static void UpdateTime(NullableTimePicker picker) {
            if(picker.NullableTime != null) {
                if(picker._format != null)
                    picker.Format = picker._format;

                picker._changingTime = true;
                // TimeOfDay carries hours, minutes, seconds and fractions; the date part of
                // NullableTime stays only in NullableTime.
                picker.Time = picker.NullableTime.Value.TimeOfDay;
                picker._changingTime = false;
                picker.ShowingPlaceholder = false;
            }
            else {
                // The format is saved only when the placeholder is not already shown, so it is saved
                // before Format is overwritten.
                if(!picker.ShowingPlaceholder || picker._format == null)
                    picker._format = picker.Format;
                // Format now holds the quoted placeholder, so the picker displays that text in
                // place of a time.
                picker.Format = picker.Placeholder;
                picker.ShowingPlaceholder = true;
            }
        }

        static void OnPlaceholderPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            var timePicker = (NullableTimePicker)bindable;
            // Reassigning through the setter quotes bound values such as "time" to "'time'"; the
            // second callback finds an apostrophe and stops.
            timePicker.Placeholder = (string)newValue;
        }

        public DateTime? NullableTime {
            get {
                object value = GetValue(NullableTimeProperty);
                if(value is DateTimeOffset)
                    return ((DateTimeOffset)value).DateTime;
                return value as DateTime?;
            }
            set { SetValue(NullableTimeProperty, value); }
        }

        public string Placeholder {
            get { return (string)GetValue(PlaceholderProperty); }
            set {
                if(value != null && value.Contains("'") == false) {
                    value = "'" + value + "'";
                }
                SetValue(PlaceholderProperty, value);
            }
        }

        public Color PlaceholderColor {
            get { return (Color)GetValue(PlaceholderColorProperty); }
            set { SetValue(PlaceholderColorProperty, value); }
        }

        public bool ShowingPlaceholder {
            get { return (bool)GetValue(ShowingPlaceholderProperty); }
            set { SetValue(ShowingPlaceholderProperty, value); }
        }

        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();
            // A new binding context can bring a different NullableTime, so Format, Time and the
            // placeholder state are reapplied.
            UpdateTime(this);
        }

        protected override void OnPropertyChanged(string propertyName = null) {
            base.OnPropertyChanged(propertyName);

            if(propertyName == TimeProperty.PropertyName || (propertyName == VisualElement.IsFocusedProperty.PropertyName && IsFocused == false)) {
                if(!_changingTime) {
                    // When empty, picking 09:15 gives today at 09:15. When NullableTime holds some
                    // day at 18:00, picking 07:45 gives that same day at 07:45.
                    DateTime newDate = NullableTime == null ? (DateTime.Today.Add(Time)) : NullableTime.Value.Date.Add(Time);
                    if(NullableTime != newDate) {
                        var old = NullableTime;
                        // This re-enters UpdateTime, which rewrites Time under the guard and hides
                        // the placeholder without looping back here.
                        NullableTime = newDate;

                        if(TimeSelected != null) {
                            TimeSelected(this, new NullableDateChangedEventArgs(old, newDate));
                        }
                    }
                }
            }
        }
    }
}
