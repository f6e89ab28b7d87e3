using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Velvobex.Portable.UI.Converters
{
	/// <summary>
	/// Case "U" gives upper case and "L" lower case; any other case leaves the text as it is.
	/// </summary>
	[ContentProperty(nameof(Case))]
	public class StringCaseConverter : IValueConverter, IMarkupExtension
	{
		public StringCaseConverter()
		{
		}

		public StringCaseConverter(string @case)
		{
			Case = @case;
		}

		public string Case { get; set; }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var text = value as string;
			if (text == null)
				return value;
			return Case == "U" ? text.ToUpper(culture) : Case == "L" ? text.ToLower(culture) : text;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}

		public object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	}
}
