/*
 * Maps alignment names given as text to Xamarin.Forms LayoutOptions. Null or empty gives Fill,
 * Left, Right, Center and Stretch map to Start, End, Center and FillAndExpand, and any other
 * string throws. Converting back is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
	public class HorizontalAlignmentConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var horizontalAlignment = value as string;
			if (string.IsNullOrEmpty(horizontalAlignment))
				return LayoutOptions.Fill;
			// Matching is case-sensitive, so "left" reaches the exception.
			switch (horizontalAlignment)
			{
				case "Left":
					return LayoutOptions.Start;
				case "Right":
					return LayoutOptions.End;
				case "Center":
					return LayoutOptions.Center;
				case "Stretch":
					return LayoutOptions.FillAndExpand;
			}

			throw new ArgumentException("Could not determine layout option");
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
