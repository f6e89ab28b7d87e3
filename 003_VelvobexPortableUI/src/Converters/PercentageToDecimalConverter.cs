/*
 * Divides a bound number by 100 for display and multiplies it by 100 on the way back, converting
 * with the binding's culture; null gives 0 both ways, e.g. 25 becomes 0.25 and 0.25 becomes 25.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
	/// <summary>
	/// A percentage such as 25 becomes 0.25; a missing value becomes 0.
	/// </summary>
	public class PercentageToDecimalConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value == null ? 0d : System.Convert.ToDouble(value, culture) / 100d;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value == null ? 0d : System.Convert.ToDouble(value, culture) * 100d;
		}
	}
}
