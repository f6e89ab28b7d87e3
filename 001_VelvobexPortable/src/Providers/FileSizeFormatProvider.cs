using System;
using System.Globalization;

namespace Velvobex.Portable.Providers
{
    /// <summary>
    /// The "fs" format prints a byte count in the largest fitting unit, e.g. 1258291 as "1.2 MB".
    /// </summary>
    public class FileSizeFormatProvider : IFormatProvider, ICustomFormatter
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        public object GetFormat(Type formatType)
        {
            return formatType == typeof(ICustomFormatter) ? this : null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            if (format != "fs" || arg == null)
            {
                // Other formats fall back to normal formatting in the current culture, and a null
                // argument gives an empty string.
                return arg is IFormattable formattable ? formattable.ToString(format, CultureInfo.CurrentCulture) : arg?.ToString() ?? string.Empty;
            }
            var size = Convert.ToDouble(arg);
            var unit = 0;
            // Stops at TB, so 2^50 bytes prints as "1024 TB".
            while (size >= 1024 && unit < Units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            // "0.#" rounds to one decimal: 1048575 bytes is 1023.999 KB and prints as "1024 KB".
            return size.ToString("0.#", CultureInfo.CurrentCulture) + " " + Units[unit];
        }
    }
}
