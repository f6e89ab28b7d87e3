using Velvobex.Portable.Logging;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
	/// <summary>
	/// Custom entry handles email formatting
	/// </summary>
	public class ExtendedEntry : Xamarin.Forms.Entry
	{

		public ExtendedEntry() : base()
		{
			// The static placeholder color comes from application resources, so
			// Application.Current must hold a "PlaceholderColor" entry before the first entry is
			// created.
			PlaceholderColor = DefaultPlaceholderColor;
			ReferenceCounter.Register(this);
		}


		/// <summary>
		/// True if this is an email address.  Highlights incorrectly formatted emails
		/// </summary>
		public static readonly BindableProperty IsEmailAddressProperty =
			BindableProperty.Create(propertyName: "IsEmailAddress",
				returnType: typeof(bool),
				declaringType: typeof(ExtendedEntry),
				defaultValue: default(bool),
				defaultBindingMode: BindingMode.OneWay, propertyChanged: OnIsEmailAddressChanged);

		static void OnIsEmailAddressChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var entry = bindable as ExtendedEntry;

			// Turning the flag off always sets the Default keyboard, replacing any other keyboard
			// set earlier.
			entry.Keyboard = ((bool)newValue) ? Keyboard.Email : Keyboard.Default;
		}

		/// <summary>
		/// True if this is an email address.  Highlights incorrectly formatted emails
		/// </summary>
		public bool IsEmailAddress
		{
			get { return (bool)GetValue(IsEmailAddressProperty); }
			set { SetValue(IsEmailAddressProperty, value); }
		}

		/// <summary>
		/// Color of hintertext
		/// </summary>
		private static readonly Color DefaultPlaceholderColor = (Color)Application.Current.Resources["PlaceholderColor"];

		/// <summary>
		/// Old color of email before error
		/// </summary>
		Color _oldColor;

		/// <summary>
		/// True if in red mode
		/// </summary>
		bool _inRed;
		/// <summary>
		/// True if the field has turned red at some point
		/// </summary>
		bool _wasRed;
		/// <summary>
		/// Called when a property changed
		/// </summary>
		/// <param name="propertyName">Property name.</param>
		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);

			if (!IsEmailAddress)
				return;

			// Empty text is never checked. Otherwise the check runs when focus is lost, and on
			// every keystroke once the field has been red, so the error clears as soon as the text
			// is corrected.
			if (!string.IsNullOrEmpty(Text) && (
				(propertyName == VisualElement.IsFocusedProperty.PropertyName && !IsFocused) /* User has left the field */
				|| (propertyName == TextProperty.PropertyName && _wasRed) /*the user is typing and it's being corrected. */)
				)
			{
				var m = Regex.Match(Text, @"^\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");


				if (!m.Success)
				{
					//Show error
					if (_inRed)
						return;

					// The early return above keeps repeated failures from saving red as the color
					// to restore.
					_oldColor = TextColor;
					TextColor = Color.Red;
					_inRed = true;
					_wasRed = true;
					// Focus is taken back only on entering the error state, not on every failed
					// keystroke.
					Focus();

				}
				else
				{
					//Remove error
					if (!_inRed)
						return;

					TextColor = _oldColor;
					// _wasRed stays true, so later edits keep being checked on every keystroke.
					_inRed = false;
				}
			}
		}
	}

	/// <summary>
	/// Extended label
	/// </summary>
	public class ExtendedLabel : Xamarin.Forms.Label
	{
		/// <summary>
		/// Maximum possible lines a label wants to draw with no restrictions
		/// </summary>
		public static BindableProperty MaxLinesProperty = BindableProperty.Create(propertyName: "MaxLines",
					returnType: typeof(int),
					declaringType: typeof(ExtendedLabel),
					defaultValue: 0,
					defaultBindingMode: BindingMode.OneWay);

		/// <summary>
		/// Maximum possible lines a label wants to draw with no restrictions
		/// </summary>
		public new int MaxLines
		{
			get { return (int)GetValue(MaxLinesProperty); }
			set { SetValue(MaxLinesProperty, value); }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public ExtendedLabel()
		{
			ReferenceCounter.Register(this);
		}
	}
}
