using Velvobex.Portable.UI.Helpers;
using System;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
	/// <summary>
	/// A content control that collapses
	/// </summary>
	public class CollapsibleContentView : ContentView
	{
		/// <summary>
		/// Boudning box of the collapsed state
		/// </summary>
		Rectangle _collapsedBounds;
		/// <summary>
		/// Boudning box of the expanded state
		/// </summary>
		Rectangle _expandedBounds;
		/// <summary>
		/// True if the size is allocated and ready to animate the content collapsing / expanding
		/// </summary>
		bool _sizeAllocated;
		/// <summary>
		/// IsCollapsed bindable property
		/// </summary>
		public static BindableProperty IsCollapsedProperty = BindableProperty.Create<CollapsibleContentView, bool>(t => t.IsCollapsed, false, BindingMode.TwoWay, null, (bindable, value, newValue) =>
		{
			var control = bindable as CollapsibleContentView;
			// Binding changes go through the setter so they also run ChangeState and start the
			// animation.
			control.IsCollapsed = newValue;
		});
		/// <summary>
		/// True if the content is collapsed
		/// </summary>
		public bool IsCollapsed
		{
			get { return (bool)GetValue(IsCollapsedProperty); }
			set
			{
				SetValue(IsCollapsedProperty, value);
				ChangeState(value);
			}
		}
		/// <summary>
		/// True if the control is currently animating between states
		/// </summary>
		public bool IsAnimating { get; set; }
		/// <summary>
		/// Constructor
		/// </summary>
		public CollapsibleContentView()
		{
			VerticalOptions = LayoutOptions.Start;
			HorizontalOptions = LayoutOptions.Fill;
		}

		/// <summary>
		/// Called when the scroll view layout is finished
		/// This calculates the expanded and collapsed bounds
		/// </summary>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			// Sizes that round to 0, such as 0.4, are ignored, so an empty layout pass never
			// becomes the expanded size.
			if (Math.Round(width) <= 0 || Math.Round(height) <= 0)
				return;

			// Bounds are captured once; later allocations, including those while collapsed, never
			// change the expanded height.
			if (_sizeAllocated)
				return;

			_expandedBounds = new Rectangle(X, Y, width, height);
			_collapsedBounds = new Rectangle(X, Y, width, 0);

			_sizeAllocated = true;

			// Applies an IsCollapsed value set before the first layout, which ChangeState ignored
			// at the time.
			ChangeState(IsCollapsed);
		}

		/// <summary>
		/// Changes state between expanded and collapsed
		/// </summary>
		/// <param name="isCollapsed">True if we're shifting to collapsed</param>
		void ChangeState(bool isCollapsed)
		{
			if (!_sizeAllocated)
				return;

			IsAnimating = true;

			DispatcherHelper.BeginInvoke(() =>
			{
				if (isCollapsed)
				{
					// d runs from 0 to the expanded height over 70 ms in 16 ms frames; with 200
					// expanded, HeightRequest falls from 200 to 0.
					this.Animate("collapse",
						d => HeightRequest = _expandedBounds.Height - d, _collapsedBounds.Height, _expandedBounds.Height, 16, 70, Easing.Linear);
				}
				else
				{
					this.Animate("expand", d => HeightRequest = d, _collapsedBounds.Height, _expandedBounds.Height, 16, 70, Easing.Linear);

				}

				IsAnimating = false;
			});
		}
	}
}
