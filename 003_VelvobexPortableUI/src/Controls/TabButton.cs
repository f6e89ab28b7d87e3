/*
 * A tab control built from a two-row grid, with an upper-cased bold label above a 4-unit bar. The
 * bar spans the full width when the tab is selected and collapses to zero width at the centre when
 * it is not. Every change of Selected, and every size allocation, runs SetSelected, which
 * recolours the label and bar and animates the bar's bounds. Colours fall back from the tab's own
 * properties to the parent TabButtons' ForegroundColor (60% alpha when unselected) and then to
 * white. A tap raises Tapped, which the parent strip uses to move the selection.
 */
using System;
using Velvobex.Portable.UI.Helpers;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls {
	public class TabButton : ContentView {
		private readonly Grid _container;
		private readonly Label _label;
		private readonly BoxView _selectedIndicator;
		private const double IndicatorHeight = 4;
		/// <summary>
		/// Two-way; each change re-runs SetSelected with the new value, so setting Selected from
		/// code or a binding both recolours and animates the tab.
		/// </summary>
		public static BindableProperty SelectedProperty = BindableProperty.Create ( "Selected",
																					typeof ( bool ),
																					typeof ( TabButton ),
																					defaultValue: false,
																					defaultBindingMode: BindingMode.TwoWay,
																					propertyChanged: (bindable,
																									  value,
																									  newValue) => ( (TabButton)bindable ).SetSelected ( (bool)newValue ) );
		/// <summary>
		/// The stored text is kept as given, but the label shows it upper-cased; null or empty text
		/// sets the label to null.
		/// </summary>
		public static BindableProperty TextProperty = BindableProperty.Create ( "Text",
																				typeof ( string ),
																				typeof ( TabButton ),
																				"Tab Button",
																				BindingMode.TwoWay,
																				propertyChanged: (bindable,
																								  value,
																								  newValue) => ( (TabButton)bindable )._label.Text = string.IsNullOrEmpty ( (string)newValue ) ? null : ( (string)newValue ).ToUpper ( ) );
		public static BindableProperty FontSizeProperty = BindableProperty.Create ( "FontSize",
																					typeof ( double ),
																					typeof ( TabButton ),
																					18.0,
																					BindingMode.TwoWay,
																					propertyChanged: (bindable,
																									  value,
																									  newValue) => ( (TabButton)bindable )._label.FontSize = (double)newValue );
		public static BindableProperty TabTemplateProperty = BindableProperty.Create ( "TabTemplate",
																						typeof ( DataTemplate ),
																						typeof ( TabButton ),
																						defaultValue: null,
																						defaultBindingMode: BindingMode.TwoWay );
		/// <summary>
		/// Only recolours the label while the tab is unselected; a null value falls back to the
		/// parent strip's ForegroundColor at 60% alpha, which reads the TabButtons parent.
		/// </summary>
		public static BindableProperty UnselectedForegroundColorProperty = BindableProperty.Create(nameof(UnselectedForegroundColor), typeof(Color?), typeof(TabButton), null, BindingMode.TwoWay, 
			propertyChanged: (bindable, value, newValue) =>
			{
				var tab = (TabButton) bindable;

				if (!tab.Selected)
					tab._label.TextColor = (Color?)newValue
						?? tab.TabButtons.ForegroundColor.MultiplyAlpha(0.6);
			});
		/// <summary>
		/// Derives UnselectedForegroundColor from the new colour, or from the parent strip's colour
		/// when null, at 60% alpha. That assignment runs the handler above, so one set colour
		/// reaches both states. A selected tab's label takes the new colour directly.
		/// </summary>
		public static BindableProperty ForegroundColorProperty = BindableProperty.Create(nameof(ForegroundColor), typeof(Color?), typeof(TabButton), null, BindingMode.TwoWay, 
			propertyChanged: (bindable, value, newValue) =>
			{
				var tab = (TabButton) bindable;

				tab.UnselectedForegroundColor = (newValue != null ? (Color)newValue : tab.TabButtons.ForegroundColor).MultiplyAlpha(0.6);

				if (tab.Selected)
					tab._label.TextColor = (Color?)newValue ?? tab.TabButtons.ForegroundColor;
			});

		public event EventHandler Tapped;

		protected virtual void OnTapped() {
			if ( Tapped != null ) {
				Tapped ( this, EventArgs.Empty );
			}
		}

		public TabButton() {
			BackgroundColor = Color.Transparent;
			var tapGestureRecognizer = new TapGestureRecognizer();
			tapGestureRecognizer.Tapped += OnTapped;
			GestureRecognizers.Add ( tapGestureRecognizer );

			_container = new Grid ( ) {
				Padding = new Thickness ( left: 0, top: 4, right: 0, bottom: 0 )
			};
			// Row 0 takes the remaining height for the label; row 1 is a fixed IndicatorHeight
			// strip for the bar.
			_container.RowDefinitions.Add ( new RowDefinition ( ) {
				Height = new GridLength ( value: 1, type: GridUnitType.Star )
			} );
			_container.RowDefinitions.Add ( new RowDefinition ( ) {
				Height = new GridLength ( value: IndicatorHeight, type: GridUnitType.Absolute )
			} );

			// Both colour properties still hold their null defaults here, so the label and bar
			// start white until a colour or a parent is set.
			_label = new Label ( ) {
				BackgroundColor = Color.Transparent,
				TextColor = UnselectedForegroundColor ?? Color.White,
				LineBreakMode = LineBreakMode.WordWrap,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.Center,
				Text = Text,
				FontSize = FontSize,
				FontAttributes = FontAttributes.Bold,
				VerticalOptions = LayoutOptions.Center,
				VerticalTextAlignment = TextAlignment.Center
			};

			_selectedIndicator = new BoxView ( ) {
				BackgroundColor = ForegroundColor ?? Color.White,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.FillAndExpand,
				WidthRequest = 0
			};

			_container.Children.Add ( _label );
			_container.Children.Add ( _selectedIndicator, 0, 1 );

			HorizontalOptions = LayoutOptions.FillAndExpand;
			Content = _container;
		}

		protected override void OnParentSet () {
			base.OnParentSet ( );
			
			// With no colour of its own, the tab takes its colours from the parent strip's colour
			// once it has a parent.
			if (ForegroundColor == null && TabButtons != null) {
				UnselectedForegroundColor = TabButtons.ForegroundColor.MultiplyAlpha(0.6);
				if (Selected)
					_label.TextColor = TabButtons.ForegroundColor;
			}
		}

		protected override void OnSizeAllocated ( double width, double height ) {
			base.OnSizeAllocated ( width, height );

			// Re-applied on every size change so a selected bar is resized to the new container
			// width.
			SetSelected ( Selected );
		}

		private void OnTapped ( object sender, EventArgs eventArgs ) {
			OnTapped ( );
		}

		private void SetSelected ( bool isSelected ) {
			// Selected state uses ForegroundColor and unselected state uses
			// UnselectedForegroundColor; the fallbacks are white and white at 60% alpha.
			this._label.TextColor = isSelected ? ForegroundColor ?? Color.White : UnselectedForegroundColor ?? Color.White.MultiplyAlpha(0.6) ;
			_selectedIndicator.BackgroundColor = isSelected ? ForegroundColor ?? Color.White : UnselectedForegroundColor ?? Color.White.MultiplyAlpha(0.6);

			// Width and Height are -1 before the first layout, so the animation is skipped until
			// the container has been measured.
			if ( _container.Bounds.Width >= 0 && _container.Height >= 0 ) {
				// Selected spans the whole container from x 0, and unselected is a zero-width
				// rectangle at the middle. For example, a 120-wide container gives (0, y, 120, 4)
				// or (60, y, 0, 4), so the bar grows out of its centre and shrinks back into it.
				var newBounds = isSelected ? new Rectangle ( 0, _selectedIndicator.Bounds.Y, _container.Width, IndicatorHeight ) : new Rectangle ( _container.Width * (1/2.0), _selectedIndicator.Bounds.Y, 0, IndicatorHeight );

				// The 200 ms SinIn move is queued through DispatcherHelper.BeginInvoke rather than
				// started inline.
				DispatcherHelper.BeginInvoke ( () => {
											_selectedIndicator.LayoutTo ( newBounds, 200, Easing.SinIn );
										} );
			}
		}
		public bool Selected { get => (bool)GetValue ( SelectedProperty ); set => SetValue ( SelectedProperty, value ); }
		public string Text { get => (string)GetValue ( TextProperty ); set => SetValue ( TextProperty, value ); }

		public double FontSize { get => (double)GetValue ( FontSizeProperty ); set => SetValue ( FontSizeProperty, value ); }

		public Color? ForegroundColor { get => (Color?)GetValue ( ForegroundColorProperty ); set => SetValue ( ForegroundColorProperty, value ); }

		public Color? UnselectedForegroundColor { get => (Color?)GetValue ( UnselectedForegroundColorProperty ); set => SetValue ( UnselectedForegroundColorProperty, value ); }

		public DataTemplate TabTemplate { get => (DataTemplate)GetValue ( TabTemplateProperty ); set => SetValue ( TabTemplateProperty, value ); }

		/// <summary>
		/// Null when the parent is not a TabButtons, including before the tab has been added to a
		/// parent.
		/// </summary>
		public TabButtons TabButtons => Parent as TabButtons;
	}
}
