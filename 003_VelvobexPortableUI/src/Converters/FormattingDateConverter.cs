/*
 * Formats DateTime and DateTimeOffset values for display and parses text back into a DateTime. The
 * format comes from the binding parameter, then from the constructor's string, and otherwise
 * defaults to "dd/MM/yyyy HH:mm". At midnight, Convert cuts the format at its first H or h so only
 * the date shows. ConvertBack uses only the parameter and accepts both the full and the shortened
 * format.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
	public class FormattingDateConverter : IValueConverter
	{
		private readonly string _formatString;

		public FormattingDateConverter()
		{
		}

		public FormattingDateConverter(string formatString)
		{
			_formatString = formatString;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return null;
			DateTime dt;
			if (value is DateTime)
			{
				dt = (DateTime)value;

			}
			else if (value is DateTimeOffset)
			{
				// Only the offset's clock time is kept; the offset itself is dropped.
				dt = ((DateTimeOffset)value).DateTime;

			}
			else
			{
				return value.ToString();
			}

			var format = parameter as string ?? _formatString;
			if (string.IsNullOrEmpty(format))
				format = "dd/MM/yyyy HH:mm";

			if (dt.Hour == 0 && dt.Minute == 0)
			{
				// The search ignores case, so "hh" formats are cut too; for example, 00:00 with
				// "dd/MM/yyyy HH:mm" is shown with "dd/MM/yyyy".
				var hourIndex = format.IndexOf("H", StringComparison.OrdinalIgnoreCase);
				if (hourIndex >= 0)
					format = format.Substring(0, hourIndex).Trim();
			}

			return dt.ToString(format);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return null;

			var format = parameter as string;
			if (string.IsNullOrEmpty(format))
			{
				if (DateTime.TryParse(value.ToString(), out DateTime result))
					return result;
			}
			else
			{
				// Convert drops the time part at midnight, so the shortened format is accepted too.
				var hourIndex = format.IndexOf("H", StringComparison.OrdinalIgnoreCase);
				var formats = hourIndex > 0 ? new[] { format, format.Substring(0, hourIndex).Trim() } : new[] { format };
				if (DateTime.TryParseExact(value.ToString(), formats, CultureInfo.CurrentUICulture, DateTimeStyles.AssumeLocal, out DateTime result))
					return result;
			}
			return null;
		}
	}
}
