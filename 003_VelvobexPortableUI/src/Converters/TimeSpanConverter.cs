using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
	public class TimeSpanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return null;

			if (value is TimeSpan)
				return value;

			if (value is DateTime)
				return ((DateTime)value).TimeOfDay;

			// Parameter "Date" turns stored ticks into a DateTime counted from DateTime.MinValue
			// instead of a TimeSpan.
			if (parameter is string && (string)parameter == "Date")
			{
				var time = DateTime.MinValue;
				return time.Add(TimeSpan.FromTicks(System.Convert.ToInt64(value)));
			}
			else
			{
				return TimeSpan.FromTicks(System.Convert.ToInt64(value));
			}
		}

		/// <summary>
		/// Dates and times both go back as ticks; for a DateTime only its time of day is kept, unless parameter is "Date".
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is TimeSpan || value is DateTime))
				return null;
			if (value is DateTime && parameter is string && (string)parameter == "Date")
				return ((DateTime)value).Ticks;
			if (value is DateTime)
				return ((DateTime)value).TimeOfDay.Ticks;
			return ((TimeSpan)value).Ticks;
		}
	}
}
