using Velvobex.Portable.UI.Helpers;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
	/// <summary>
	/// A simple horizontal progress control
	/// </summary>
	public class LightProgressBar : ContentView
	{
		#region Bindable Properties

		/// <summary>
		/// The ProgressValue property
		/// </summary>
		public static readonly BindableProperty ProgressValueProperty =
			BindableProperty.Create(
				nameof(ProgressValue)
				, typeof(object)
				, typeof(LightProgressBar)
				, 0.0
				, BindingMode.OneWay
				, propertyChanged: HandleProgressChange);


		/// <summary>
		/// The color property
		/// </summary>
		public static readonly BindableProperty ColorProperty =
			BindableProperty.Create(
				nameof(Color)
				, typeof(Color)
				, typeof(LightProgressBar)
				, Color.White
				, BindingMode.OneWay
				, propertyChanged: HandleColorChange);

		/// <summary>
		/// "Animated" bindable property
		/// </summary>
		public static readonly BindableProperty AnimatedProperty =
						BindableProperty.Create(
				nameof(Animated)
				, typeof(bool)
				, typeof(LightProgressBar)
				, true
				, BindingMode.OneWay);

		#endregion

		private readonly BoxView _box;

		private static void HandleColorChange(BindableObject bindable, object oldvalue, object newvalue)
		{
			LightProgressBar control = (LightProgressBar)bindable;

			control._box.Color = (Color)newvalue;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public LightProgressBar() : base()
		{
			HeightRequest = 4;

			// Starts white to match ColorProperty's default, since HandleColorChange runs only
			// when the value changes.
			_box = new BoxView { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Fill, Color = Color.White };

			this.Content = _box;
		}

		/// <summary>
		/// Gets or sets the progress value.
		/// </summary>
		/// <value>The Progress value.</value>
		public double ProgressValue
		{
			get { return GetDouble(GetValue(ProgressValueProperty)); }
			set { SetValue(ProgressValueProperty, value); }
		}

		/// <summary>
		/// True if should animate to new value
		/// </summary>
		public bool Animated
		{
			get { return (bool)GetValue(AnimatedProperty); }
			set { SetValue(AnimatedProperty, value); }
		}

		/// <summary>
		/// True if it should support going backwards
		/// </summary>
		/// <value><c>true</c> if allow backwards; otherwise, <c>false</c>.</value>
		public bool AllowBackwards { get; set; }

		/// <summary>
		/// Accepts double, decimal or null (0). Anything else is parsed from ToString: first in the
		/// current culture, then in the invariant culture with any number style, then in the
		/// current culture with any style. Text that cannot be parsed gives 0.
		/// </summary>
		private static double GetDouble(object value)
		{
			if (value is double)
			{
				return (double)value;
			}

			if (value is decimal)
			{
				return (double)(decimal)value;
			}

			if (value == null)
			{
				return 0;
			}

			double result;

			// Try parsing in the current culture
			if (double.TryParse(value.ToString(), out result))
				return result;

			// Then try in the invariant culture
			if (double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
				return result;

			// Then in the current culture with any number style
			if (double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out result))
				return result;

			return 0;
		}

		/// <summary>
		/// Gets or sets the color.
		/// </summary>
		/// <value>The color.</value>
		public Color Color
		{
			get { return (Color)GetValue(ColorProperty); }
			set { SetValue(ColorProperty, value); }
		}


		/// <summary>
		/// Handle changing progress
		/// </summary>
		/// <param name="bindable">Bindable.</param>
		/// <param name="oldValue">Old value.</param>
		/// <param name="newValue">New value.</param>
		public static void HandleProgressChange(BindableObject bindable, object oldValue, object newValue)
		{
			// Width and Height are negative until the first layout. A value set before then is
			// drawn by OnSizeAllocated.
			var control = bindable as LightProgressBar;

			//Bail out if not allocated yet
			if (control.Width < 0 || control.Height < 0)
				return;


			double oldV = GetDouble(oldValue);
			double newV = GetDouble(newValue);

			// Values above 1 are read as percentages: 50 becomes 0.5, while 1 stays 1 and fills
			// the bar. 0.8 and 80 both give 80% of the width.
			if (oldV > 1)
				oldV = oldV / 100;

			if (newV > 1)
				newV = newV / 100;

			// Without animation, the box jumps straight to the new width.
			if (!control.Animated)
			{
				DispatcherHelper.BeginInvoke(() =>
				{
					control._box.Layout(new Rectangle(0, 0, (control.Width * newV), control.Height));
				});
			}
			else
			{
				//show animation
				if (newV > oldV || control.AllowBackwards)
				{

					var rect = new Rectangle(0, 0, (control.Width * newV), control.Height);

					// Snapping to the old width first makes the 500 ms animation start from the
					// previous value, even if a layout pass moved the box.
					DispatcherHelper.BeginInvoke(async () =>
					{
						//Snap to the old value
						control._box.Layout(new Rectangle(0, 0, (control.Width * oldV), control.Height));

						await control._box.LayoutTo(rect, 500, Easing.Linear);
					});
				}
				else
				{
					//Reset to full width, and animate to 0
					DispatcherHelper.BeginInvoke(async () =>
					{
						// Without AllowBackwards, any value that is not above the old one,
						// including an equal value, takes this path. The bar fills to full width,
						// then empties.
						await control._box.LayoutTo(new Rectangle(0, 0, control.Width, control.Height), 500, Easing.Linear);
						control._box.Layout(new Rectangle(0, 0, 0, control.Height));
					});
				}
			}
		}

		/// <summary>
		/// Called when allocated sized
		/// </summary>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			//Bail out if not allocated yet
			if (width < 0 || height < 0)
				return;

			//Snap to the progress v

			var progressValue = ProgressValue;

			if (progressValue > 1)
				progressValue = progressValue / 100;

			// Every size change redraws the bar at the current progress without animation, using
			// the same percentage rule.
			_box.Layout(new Rectangle(0, 0, (Width * progressValue), Height));
		}
	}
}
