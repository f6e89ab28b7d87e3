/*
 * Extends BoxView with a bindable CornerRadius number; nothing in this class reads it to draw.
 */
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
	public class RoundedBox : BoxView
	{
		/// <summary>
		/// Defaults to 0.0 and binds one way, so values flow from the binding source into the box
		/// only.
		/// </summary>
		public static readonly BindableProperty CornerRadiusProperty =
			BindableProperty.Create(propertyName: nameof(CornerRadius),
				returnType: typeof(double),
				declaringType: typeof(RoundedBox),
				defaultValue: default(double),
				defaultBindingMode: BindingMode.OneWay);

		public double CornerRadius
		{
			get { return (double)GetValue(CornerRadiusProperty); }
			set { SetValue(CornerRadiusProperty, value); }
		}
	}
}
