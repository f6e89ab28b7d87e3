using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls {
    /// <summary>
    /// Numeric entry.
    /// </summary>
    public class NumericEntry : Entry {
        public static readonly BindableProperty PrecisionProperty = BindableProperty.Create("Precision", typeof(int), typeof(NumericEntry), 0, BindingMode.TwoWay);

        public static readonly BindableProperty MinimumProperty = BindableProperty.Create("Minimum", typeof(object), typeof(NumericEntry), null, BindingMode.TwoWay);

        public static readonly BindableProperty MaximumProperty = BindableProperty.Create("Maximum", typeof(object), typeof(NumericEntry), null, BindingMode.TwoWay);

        /// <summary>
        /// Declared as object with a default of true; the getter converts it to bool.
        /// </summary>
        public static readonly BindableProperty SelectAllOnFocusProperty = BindableProperty.Create("SelectAllOnFocus", typeof(object), typeof(NumericEntry), true, BindingMode.TwoWay);

        private string _text;

        public NumericEntry() {
            Keyboard = Keyboard.Numeric;
        }

        /// <summary>
        /// Set minimum value
        /// </summary>
        public double Minimum {
            get {
                return GetDouble(GetValue(MinimumProperty), double.MinValue);
            }
            set {
                SetValue(MinimumProperty, value);
            }
        }

        /// <summary>
        /// Set maximum value
        /// </summary>
        public double Maximum {
            get {
                return GetDouble(GetValue(MaximumProperty), double.MaxValue);
            }
            set {
                SetValue(MaximumProperty, value);
            }
        }

        /// <summary>
        /// Set numeric precision
        /// </summary>
        public int Precision {
            get { return (int)GetValue(PrecisionProperty); }
            set {
                SetValue(PrecisionProperty, value);
            }
        }

        /// <summary>
        /// Select Value on focus
        /// </summary>
        public bool SelectAllOnFocus {
            get {
                return Convert.ToBoolean(GetValue(SelectAllOnFocusProperty), CultureInfo.InvariantCulture);
            }
            set { SetValue(SelectAllOnFocusProperty, value); }
        }

        /// <summary>
        /// Reads a limit set as a double or as text in the current UI culture; null or unreadable
        /// values give the open default.
        /// </summary>
        private static double GetDouble(object value, double defaultValue) {
            if(value == null)
                return defaultValue;

            if(value is double)
                return (double)value;

            double result;
            if(double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.CurrentUICulture, out result))
                return result;

            return defaultValue;
        }

        /// <summary>
        /// Checks each text edit and puts back the last accepted text when the edit is not a
        /// number, is below both Minimum and zero, is above Maximum, or has more decimals than
        /// Precision. A value from zero up to a positive Minimum is kept, as more digits can still
        /// reach Minimum.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null) {
            base.OnPropertyChanged(propertyName);

            if(propertyName == TextProperty.PropertyName) {
                if(string.IsNullOrEmpty(Text)) {
                    Text = _text = null;
                    return;
                }

                // A lone minus sign is kept while typing a negative number, but only when Minimum
                // allows values below zero.
                if(Text == CultureInfo.CurrentUICulture.NumberFormat.NegativeSign && Minimum < 0) {
                    _text = Text;
                    return;
                }

                double val;
                if(!double.TryParse(Text, NumberStyles.Any, CultureInfo.CurrentUICulture, out val) || val < Math.Min(Minimum, 0) || val > Maximum) {
                    // Putting back the last text runs this handler again, which accepts it and
                    // stores it in _text.
                    Text = _text;
                }
                else {
                    // Counts decimals after the culture's separator; with Precision 2, "1,234" is
                    // turned down where the separator is a comma.
                    var arr = Text.Split(new string[] { CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator }, StringSplitOptions.None);
                    if(arr.Length > 1) {
                        if(arr[1].Length > Precision) {
                            Text = _text;
                        }
                    }
                }
                _text = Text;
            }
        }
    }
}
