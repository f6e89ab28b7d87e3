using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Velvobex.Portable.UI.Converters
{
	/// <summary>
	/// Negates a boolean both ways; usable as a XAML markup extension.
	/// </summary>
	public class NegatingBooleanConverter : IValueConverter, IMarkupExtension
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return !(value is bool b && b);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return !(value is bool b && b);
		}

		public object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	}
}
