/*
 * Looks up a resource by the bound string key. It searches the current page of the application's
 * NavigationPage, then ViewPage.Current, then the application's resources, and returns the first
 * match or null. When the main page is not a NavigationPage, nothing is found.
 */
using System;
using System.Globalization;
using Velvobex.Portable.UI.Views;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
	public class StaticResourceConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var key = (string)(value);

			if (key == null)
				return null;

			var navPage = Application.Current.MainPage as NavigationPage;
			if (navPage == null)
				return null;

			if (navPage.CurrentPage.Resources != null && navPage.CurrentPage.Resources.ContainsKey(key))
				return navPage.CurrentPage.Resources[key];

			if (ViewPage.Current != null && ViewPage.Current.Resources != null && ViewPage.Current.Resources.ContainsKey(key))
				return ViewPage.Current.Resources[key];

			if (Application.Current.Resources.ContainsKey(key))
				return Application.Current.Resources[key];

			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
