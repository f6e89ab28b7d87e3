/*
 * Converts color text into a Color. Null, empty and "Default" give the default color chosen at
 * construction, and a few names are handled directly. All other text goes to the Xamarin.Forms
 * ColorTypeConverter, which parses it in invariant form. Converting back always gives null.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
    public class StringToColorConverter : IValueConverter
    {
        private readonly Color _defaultColor;

        /// <summary>
        /// One parser instance is kept for each converter and reused on every call.
        /// </summary>
        private readonly ColorTypeConverter _colorTypeConverter = new ColorTypeConverter();

        public StringToColorConverter() : this(Color.Default)
        { }

        public StringToColorConverter(Color defaultColor)
        {
            _defaultColor = defaultColor;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || value.ToString().Length == 0)
                return _defaultColor;

            switch (value.ToString())
            {
                case "Default":
                    return _defaultColor;

                case "Accent":
                    return Color.Accent;

                // These names are mapped to fixed hex values before the general parser is tried.
                case "Orange":
                    return Color.FromHex("#FFFFA500");

                case "Brown":
                    return Color.FromHex("#FFA52A2A");

                default:
                    return _colorTypeConverter.ConvertFromInvariantString(value.ToString());
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
