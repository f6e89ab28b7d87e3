/*
 * Extends the date picker with an object-typed NullableDate that may be empty. While it is empty,
 * Format is replaced by a quoted placeholder so the control shows that text, and the real format
 * is kept in _format until a date returns. Changes flow both ways: setting NullableDate writes its
 * date into Date under the _changingDate guard. A user change of Date, or losing focus, writes
 * back into NullableDate, keeping its time of day, and raises DateSelected.
 */
using System;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls {
    /// <summary>
    /// Datepicker plus an null default Value.
    /// </summary>
    public class NullableDatePicker : DatePicker {
        /// <summary>
        /// Typed as object so a binding can supply a DateTime, a DateTimeOffset or null; the
        /// NullableDate getter normalises these.
        /// </summary>
        public static readonly BindableProperty NullableDateProperty = BindableProperty.Create("NullableDate", typeof(object), typeof(NullableDatePicker), default(object), BindingMode.TwoWay, propertyChanged: OnNullableDateChanged);

        /// <summary>
        /// The default is already quoted, so inside a .NET date format string it displays as
        /// literal text.
        /// </summary>
        public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create("Placeholder", typeof(string), typeof(NullableDatePicker), "'date'", BindingMode.TwoWay, propertyChanged: OnPlaceholderPropertyChanged);

        /// <summary>
        /// The default colour is read from the application resources when the type is first
        /// initialised. Application.Current must therefore exist and hold a PlaceholderColor entry
        /// before this control is used.
        /// </summary>
        public static BindableProperty PlaceholderColorProperty = BindableProperty.Create("PlaceholderColor", typeof(Color), typeof(NullableDatePicker), (Color)Application.Current.Resources["PlaceholderColor"], BindingMode.TwoWay);

        /// <summary>
        /// Private flag telling whether Format currently holds the placeholder; it starts true.
        /// </summary>
        static BindableProperty ShowingPlaceholderProperty = BindableProperty.Create("ShowingPlaceholder", typeof(bool), typeof(NullableDatePicker), true, BindingMode.TwoWay);

        private string _format;
        /// <summary>
        /// Set while UpdateDate writes Date, so that OnPropertyChanged does not feed that write
        /// back into NullableDate.
        /// </summary>
        private bool _changingDate;

        public event EventHandler<NullableDateChangedEventArgs> DateSelected;

        static void OnNullableDateChanged(BindableObject bindable, object oldValue, object newValue) {
            DateTime? oldDate = GetDate(oldValue);
            DateTime? newDate = GetDate(newValue);
            // Comparing converted values skips redundant work. For example, replacing a DateTime
            // with a DateTimeOffset whose DateTime is equal does nothing.
            if(oldDate == newDate)
                return;
            var picker = (NullableDatePicker)bindable;
            UpdateDate(picker);
        }

        static DateTime? GetDate(object value) {
            // A DateTimeOffset contributes its DateTime, with the offset dropped; any other type,
            // including strings, counts as no date.
            if(value is DateTimeOffset)
                return ((DateTimeOffset)value).DateTime;
            if(value is DateTime)
                return (DateTime)value;
            return null;
        }

        static void UpdateDate(NullableDatePicker picker) {
            if(picker.NullableDate != null) {
                if(picker._format != null)
                    picker.Format = picker._format;
                picker._changingDate = true;

                // Only the date part goes into Date; the time of day stays in NullableDate and is
                // merged back in OnPropertyChanged.
                picker.Date = picker.NullableDate.Value.Date;

                picker._changingDate = false;
                picker.ShowingPlaceholder = false;
            }
            else {
                // The format is saved only when the placeholder first replaces it, so it has to be
                // saved before Format is overwritten.
                if(!picker.ShowingPlaceholder || picker._format == null)
                    picker._format = picker.Format;
                // Format now holds the quoted placeholder, so the picker displays that text in
                // place of a date.
                picker.Format = picker.Placeholder;
                picker.ShowingPlaceholder = true;
            }
        }

        static void OnPlaceholderPropertyChanged(BindableObject bindable, object oldValue, object newValue) {
            var picker = (NullableDatePicker)bindable;
            // Routing through the setter quotes values that arrive via binding. For example,
            // "date" becomes "'date'", and the resulting second callback leaves it unchanged, so
            // the loop stops.
            picker.Placeholder = (string)newValue;
        }

        public string Placeholder {
            get { return (string)GetValue(PlaceholderProperty); }
            set {
                // Any value already containing an apostrophe anywhere is stored exactly as given.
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

        public DateTime? NullableDate {
            get {
                object value = GetValue(NullableDateProperty);
                if(value is DateTimeOffset)
                    return ((DateTimeOffset)value).DateTime;
                // Values of any other type read as null.
                return value as DateTime?;
            }
            set { SetValue(NullableDateProperty, value); }
        }

        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();
            // A new binding context can bring a different NullableDate, so Format, Date and the
            // placeholder state are reapplied.
            UpdateDate(this);
        }

        protected override void OnPropertyChanged(string propertyName = null) {
            base.OnPropertyChanged(propertyName);

            // The focus-loss branch commits the shown date even when Date did not change.
            // Confirming the initially shown date on an empty picker therefore still fills
            // NullableDate.
            if(propertyName == DateProperty.PropertyName || (propertyName == VisualElement.IsFocusedProperty.PropertyName && IsFocused == false)) {
                if(!_changingDate) {
                    // If NullableDate holds a time of 14:30:15 and the user picks another day,
                    // newDate is that day at 14:30:15, with milliseconds dropped. When
                    // NullableDate is empty, newDate is Date at midnight.
                    DateTime newDate = NullableDate == null ? Date : new DateTime(Date.Year, Date.Month, Date.Day, NullableDate.Value.Hour, NullableDate.Value.Minute, NullableDate.Value.Second);
                    if(NullableDate != newDate) {
                        var old = NullableDate;
                        // This triggers OnNullableDateChanged and UpdateDate, which restores
                        // Format, rewrites Date under the guard and hides the placeholder.
                        NullableDate = newDate;

                        if(DateSelected != null) {
                            DateSelected(this, new NullableDateChangedEventArgs(old, newDate));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shared by the date and time pickers to report the nullable value before and after a user
    /// selection.
    /// </summary>
    public class NullableDateChangedEventArgs : EventArgs {
        public DateTime? OldValue { get; set; }
        public DateTime? NewValue { get; set; }

        public NullableDateChangedEventArgs(DateTime? oldValue, DateTime? newValue) {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
