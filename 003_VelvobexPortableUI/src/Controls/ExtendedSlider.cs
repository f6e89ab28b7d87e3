using Velvobex.Portable.Logging;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
	/// <summary>
	/// Extended slider
	/// </summary>
	public class ExtendedSlider : Slider
	{
		/// <summary>
		/// Occurs when value selected
		/// </summary>
		public event EventHandler<ExtendedSliderChangedEventArgs> ValueSelected;
		/// <summary>
		/// Stepping bindable property
		/// </summary>
		public static readonly BindableProperty StepProperty = BindableProperty.Create("Step", typeof(double), typeof(ExtendedSlider), defaultValue: 1d);

		/// <summary>
		/// How much does the slider increment by
		/// </summary>
		/// <value>The step.</value>
		public double Step
		{
			get { return (double)GetValue(StepProperty); }
			set { SetValue(StepProperty, value); }
		}
		/// <summary>
		/// Constructor
		/// </summary>
		public ExtendedSlider() : base()
		{
			// Snaps to the nearest step using banker's rounding: with Step 0.5, 1.3 becomes 1.5
			// and 1.25 becomes 1.0. Step must be non-zero, because dividing by 0 gives NaN or
			// infinity, which Convert.ToDecimal rejects with an OverflowException. A value that
			// snaps to the stored one pushes the thumb back onto it.
			this.ValueChanged += (s, e) =>
			{
				//Calculate nearest to step
				decimal newValue = Convert.ToDecimal(Math.Round(e.NewValue / Step) * Step);

				//If different, update
				if (NullableValue == null || newValue != Convert.ToDecimal(NullableValue))
					NullableValue = newValue;
				else
				{
					//Hasn't changed, but needs snapping
					if (newValue != Convert.ToDecimal(e.NewValue))
					{
						//Force snapping
						UpdateValue(this);
					}
				}
			};
		}


		/// <summary>
		/// Value of the field, or null if it's not used
		/// </summary>
		public static readonly BindableProperty NullableValueProperty =
		BindableProperty.Create(propertyName: "NullableValue",
			returnType: typeof(object),
			declaringType: typeof(ExtendedSlider),
			defaultValue: null,
			defaultBindingMode: BindingMode.OneWay, propertyChanged: OnNullableValueChanged);

		/// <summary>
		/// Called when the value is changed
		/// </summary>
		/// <param name="bindable">Bindable.</param>
		/// <param name="oldValue">Old value.</param>
		/// <param name="newValue">New value.</param>
		static void OnNullableValueChanged(BindableObject bindable, object oldValue, object newValue)
		{
			UpdateValue((ExtendedSlider)bindable);
		}

		/// <summary>
		/// Updates the value
		/// </summary>
		/// <param name="slider">Slider.</param>
		static void UpdateValue(ExtendedSlider slider)
		{
			//Update slider value if null value changes
			if (slider.NullableValue != null)
			{
				// The flag stops OnPropertyChanged from treating this write as user input, so
				// NullableValue is not written back and ValueSelected is not raised.
				slider._changingValue = true;
				// NullableValue may hold a decimal, a double or an invariant-culture string such
				// as "0.5". A null leaves the thumb where it is.
				slider.Value = Convert.ToDouble(slider.NullableValue, CultureInfo.InvariantCulture);
				slider._changingValue = false;
			}
		}

		/// <summary>
		/// Value of the field, or null if it's not used
		/// </summary>
		public object NullableValue
		{
			get { return GetValue(NullableValueProperty); }
			set
			{
				SetValue(NullableValueProperty, value);
			}
		}


		/// <summary>
		/// True if changing the value, don't allow value changed to fire
		/// </summary>
		bool _changingValue;

		/// <summary>
		/// Called when the binding context changed
		/// </summary>
		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// Moves the thumb to the NullableValue that the new binding context provides.
			UpdateValue(this);
		}

		/// <summary>
		/// Called when a property changed
		/// </summary>
		/// <param name="propertyName">Property name.</param>
		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);


			// Writes made by UpdateValue are skipped through _changingValue.
			if (propertyName == Slider.ValueProperty.PropertyName && !_changingValue)
			{
				//Snap to values, as the ValueChanged handler does
				var currentValue = Convert.ToDecimal(Math.Round(Value / Step) * Step);


				if ((NullableValue != null && Convert.ToDecimal(NullableValue, CultureInfo.InvariantCulture) != currentValue)
					|| NullableValue == null)
				{
					var oldValue = NullableValue;
					NullableValue = currentValue;

					if (ValueSelected != null)
					{
						// OldValue is null exactly when NullableValue was null before this change.
						var c = oldValue == null ? null : new double?(Convert.ToDouble(oldValue, CultureInfo.InvariantCulture));
						ValueSelected(this, new ExtendedSliderChangedEventArgs(c, (double?)currentValue));
					}
				}
			}
		}
	}

	/// <summary>
	/// Args for changing the extended slider
	/// </summary>
	public class ExtendedSliderChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Gets or sets the old value.
		/// </summary>
		/// <value>The old value.</value>
		public double? OldValue { get; set; }
		/// <summary>
		/// Gets or sets the new value.
		/// </summary>
		/// <value>The new value.</value>
		public double? NewValue { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="oldValue">Old value.</param>
		/// <param name="newValue">New value.</param>
		public ExtendedSliderChangedEventArgs(double? oldValue, double? newValue)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}
	}
}
