/*
 * Turns a short hexadecimal character entity, written as text, into the character it names.
 * Convert hands its work to the static ObjectToGlyph, which other code can also call directly.
 * Non-string values pass through unchanged, and converting back returns the value as it is.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
    public class TextToGlyphConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ObjectToGlyph(value);
        }
        public static object ObjectToGlyph(object value)
        {
            if (value == null)
                return null;

            if (!(value is string))
                return value;
            string inputString = (string)value;

            // Only short "&#x...;" entities are decoded, for example "&#xf007;" becomes the
            // character U+F007; other text is returned unchanged.
            if (inputString.StartsWith("&#x", StringComparison.Ordinal) && inputString.Length > 6 && inputString.Length < 10)
            {
                int glyph;
                // Trim removes the marker characters &, #, x, ; and _ from both ends, leaving only
                // the hex digits to parse; if the rest does not parse, the input is returned.
                if (int.TryParse(inputString.Trim('&', 'x', '#', ';', '_').Trim(), NumberStyles.AllowHexSpecifier, null, out glyph))
                {
                    return char.ConvertFromUtf32(glyph);
                }
            }
            return value;

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
