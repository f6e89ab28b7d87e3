/*
 * Entry cell that cuts its text to MaxLength whenever Text changes, and adds a bindable IsVisible
 * flag that defaults to true.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
	public class MobEntryCell: EntryCell
	{
		/// <summary>
		/// Defaults to 4096 characters; a negative value turns truncation off.
		/// </summary>
		public static readonly BindableProperty MaxLengthProperty =
		BindableProperty.Create("MaxLength", typeof(int), typeof(MobEntryCell), 4096);

		public int MaxLength {
			get { return (int)GetValue (MaxLengthProperty); }
			set { SetValue (MaxLengthProperty, value); }
		}

		public static readonly BindableProperty IsVisibleProperty =
		BindableProperty.Create("IsVisible", typeof(bool), typeof(MobEntryCell), true, BindingMode.OneWay, propertyChanged: (bindable, value, newValue) => {
			((MobEntryCell) bindable).IsVisible = (bool) newValue;
		});

		public bool IsVisible {
			get { return (bool)GetValue (IsVisibleProperty); }
			set { SetValue (IsVisibleProperty, value); }
		}

		protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);

			if (propertyName == TextProperty.PropertyName)
			{
				var maxLength = MaxLength;
				if (maxLength < 0)
					return;
				if (Text == null)
					return;
				// Example: MaxLength 5 and text "abcdefg" become "abcde"; assigning Text runs this
				// method again, which then finds the length within the limit and stops.
				if (Text.Length > maxLength)
				{
					Text = Text.Substring(0, maxLength);
				}
			}
		}
	}
}
