/*
 * Maps a value to a boolean using a parameter "TrueText|FalseText". The first option gives true
 * and the second gives false, compared without regard to case, and anything else gives null.
 * ConvertBack returns the matching option text for a bool.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
	public class OptionsToBooleanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (parameter == null)
				return null;

			// Empty entries are removed, so "|Yes|No" still yields Yes and No as the two options.
			var options = parameter.ToString().Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			if (options.Length < 2)
				return null;

			var firstOption = options[0];
			var secondOption = options[1];

			var boolAsString = value == null ? string.Empty : value.ToString();
			if (boolAsString.Equals(firstOption, StringComparison.OrdinalIgnoreCase))
				return true;
			if (boolAsString.Equals(secondOption, StringComparison.OrdinalIgnoreCase))
				return false;
			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (parameter == null)
				return null;

			var options = parameter.ToString().Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			if (options.Length < 2)
				return null;

			if (value == null)
				return null;

			var firstOption = options[0];
			var secondOption = options[1];

			// A non-null value that is not a bool throws here.
			var boolAsBool = (bool)(value);
			if (boolAsBool == false)
				return secondOption;
			else
				return firstOption;
		}
	}
}
