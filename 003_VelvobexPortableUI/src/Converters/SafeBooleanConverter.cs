/*
 * Coerces any bound value to a bool. Bools pass through, null is false, "true" or "false" text is
 * parsed, a number is true only when above zero, and any other text is true when it is non-empty.
 * ConvertBack returns its input unchanged.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
	public class SafeBooleanConverter : IValueConverter
	{
		public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is bool)
			{
				return value;
			}
			if (value == null)
			{
				return false;
			}
			if (bool.TryParse(value.ToString(), out var boolValue))
			{
				return boolValue;
			}
			if (decimal.TryParse(value.ToString(), out var decimalValue))
			{
				return decimalValue > Decimal.Zero;
			}
			return value.ToString().Length > 0;
		}

		public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}
	}
}
