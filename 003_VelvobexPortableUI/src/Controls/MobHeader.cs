/*
 * Builds a page header from a status-bar spacer above a two-row grid holding a back button, a page
 * title, a sync message, a pair of menu buttons and a thin progress bar, all bound to the view
 * model set as binding context. Clicks on the back and first menu buttons are wired through
 * EventToCommand behaviors on each context change. The burger button shows the model's menu items
 * as an action sheet and runs the chosen item's command. When the context is a DialogViewModel, a
 * handler follows its SyncMessage and fades the label out when the message becomes empty.
 */
using System;
using System.Linq;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.Services;
using Xamarin.Behaviors;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
	public class MobHeader : ContentView
	{
		private readonly Button _backButton;
		private readonly Label _syncMessageLabel;
		private readonly Button _firstMenuButton;
		private readonly Button _burgerMenuButton;
		private DialogViewModel _dialog;
		/// <summary>
		/// Kept so the exact delegate added to _dialog can be removed on the next context change.
		/// </summary>
		private System.ComponentModel.PropertyChangedEventHandler _dialogHandler;
		/// <summary>
		/// Shared by every header instance; the hardware service is resolved on the first call
		/// only.
		/// </summary>
		private static int? _topPadding;
		private static int GetTopPadding()
		{
			if(!_topPadding.HasValue)
			{
				var hardwareService = Bootstrapper.Resolve<IHardwareService>();
				_topPadding = hardwareService.StatusBarSize;
			}

			return _topPadding.Value;
		}

		public MobHeader()
		{
		  // Content
			var grid = new Grid()
			{
				RowSpacing = 0,
				ColumnSpacing = 0,
				RowDefinitions =
				{
					new RowDefinition() { Height = 54 },
					new RowDefinition() { Height = 4 }
				},
				ColumnDefinitions =
				{
					new ColumnDefinition() { Width = new OnIdiom<GridLength> 
					{ 
						Phone = 70, 
						Default = 88,	
					} },
					new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
					new ColumnDefinition() { Width = new OnIdiom<GridLength> 
					{ 
						Phone = GridLength.Auto, 
						Default = 88, 
					} }
				},
				BackgroundColor = (Color) Application.Current.Resources["ForegroundBrandingColor"]
			};

			Content = new StackLayout() { Orientation = StackOrientation.Vertical, Spacing = 0, Children = { 
				new Grid() { HeightRequest =GetTopPadding(), BackgroundColor = (Color) Application.Current.Resources["ForegroundBrandingColorDark"]}, grid } };

			// Back button (and handler)
			_backButton = new Button()
			{
				FontFamily = "icomoon",
				FontSize = 22,
				TextColor = Color.White,
				WidthRequest = 44,
				HeightRequest = 44,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.Center,
				CornerRadius = 22,
				BackgroundColor = (Color) Application.Current.Resources["ForegroundBrandingColor"],
				Text = Device.RuntimePlatform == "Android" ? '\uEA9D'.ToString() : '\xE929'.ToString()
			};
			_backButton.SetBinding(IsVisibleProperty, "CanGoBack");
			_backButton.Clicked += BackButtonOnClicked;

			// Spanning both rows centres the back button over the full header height rather than
			// only the 54-unit row.
			Grid.SetRowSpan(_backButton, 2);
			grid.Children.Add(_backButton, 0, 0);

			// Page title label (and handler)
			var pageTitle = new Label()
			{
				FontSize = 22,
				TextColor = Color.White,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = new OnIdiom<LayoutOptions>
				{
					Phone = LayoutOptions.Start,
					Default = LayoutOptions.Center
				},
				LineBreakMode = LineBreakMode.TailTruncation
			};
			pageTitle.SetBinding(Label.TextProperty, "PageTitle");
			// Covers column 1 across rows 0 and 1, so the title is centred over the whole header
			// height.
			grid.Children.Add(pageTitle, 1, 2, 0, 2);

			// Sync message
			_syncMessageLabel = new Label()
			{
				FontSize = 11,
				TextColor = Color.FromRgba(255, 255, 255, 153),
				VerticalOptions = LayoutOptions.End,
				HorizontalOptions = new OnIdiom<LayoutOptions>
				{
					Phone = LayoutOptions.Start,
					Default = LayoutOptions.Center
				},
				LineBreakMode = LineBreakMode.MiddleTruncation,
				VerticalTextAlignment = TextAlignment.End
			};
			// Row 0 only; on phones it spans columns 1 and 2, reaching into the auto-width menu
			// column, while elsewhere it stays in column 1.
			grid.Children.Add(_syncMessageLabel, 1, new OnIdiom<int>{ Phone = 3, Default = 2 }, 0, 1);

			// specialized menu items
			_firstMenuButton = new Button()
			{
				WidthRequest = 48,
				HeightRequest = 44,
				FontFamily = "icomoon",
				FontSize = 22,
				BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"],
				TextColor = Color.White,
				CornerRadius = 22,
				VerticalOptions = LayoutOptions.Center
			};
			_firstMenuButton.SetBinding(Button.TextProperty, "FirstMenuItemIcon");

			_burgerMenuButton = new Button()
			{
				WidthRequest = 44,
				HeightRequest = 44,
				FontFamily = "icomoon",
				FontSize = 22,
				BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"],
				TextColor = Color.White,
				Text = Device.RuntimePlatform == "Android" ? '\xE93C'.ToString() : '\xEAA4'.ToString(),
				CornerRadius = 22,
				VerticalOptions = LayoutOptions.Center
			};
			if(Device.RuntimePlatform == Device.iOS)
			{
				_burgerMenuButton.Padding = new Thickness(0, 0, 10, 0);
			}
			_burgerMenuButton.Clicked += BurgerMenuButtonOnClicked;

			var menuItems = new StackLayout() { Orientation = StackOrientation.Horizontal, Spacing = 0, 
				Children = { _firstMenuButton, _burgerMenuButton }, 
				VerticalOptions = LayoutOptions.Center, 	HorizontalOptions = LayoutOptions.End };
			menuItems.SetBinding(IsVisibleProperty, "HasButtonsOrMenus");
			Grid.SetRowSpan(menuItems, 2);
			grid.Children.Add(menuItems, 2, 0);

			// Takes the menu column's place when HasButtonsOrMenus is false, so that column keeps
			// a 12-unit width on phones, where its width is Auto.
			var padding = new Grid() { RowSpacing = 0, ColumnSpacing = 0, WidthRequest = 12, VerticalOptions = LayoutOptions.Fill };
			padding.SetBinding(IsVisibleProperty, "HasButtonsOrMenus", converter: (IValueConverter) Application.Current.Resources["NegatingBooleanConverter"]);
			Grid.SetRowSpan(padding, 2);
			grid.Children.Add( padding, 2, 0);

			// Progress indicator
			var progressIndicator = new LightProgressBar()
			{
				HeightRequest = 3,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End
			};
			progressIndicator.SetBinding(LightProgressBar.ProgressValueProperty, "SyncProgress");
            grid.Children.Add(progressIndicator, 0, 1);
			// The bar is added in column 0 of the 4-unit row and then widened across all three
			// columns.
			Grid.SetColumnSpan(progressIndicator, 3);
		}

		private void BackButtonOnClicked(object sender, EventArgs e)
		{
		}

		private async void BurgerMenuButtonOnClicked(object sender, EventArgs e)
        {
            var context = BindingContext;
            var model = context as BaseViewModel;
            if (model != null && model.MenuItems != null && model.MenuItems.Count > 0)
            {
                // Only the first item whose text contains "Delete" or "Remove" becomes the sheet's
                // destructive button, and every item with that text is left out of the ordinary
                // list. Example: items "Edit", "Delete note" and "Share" give the destructive
                // "Delete note" plus buttons "Edit" and "Share".
                var destructiveAction = model.MenuItems.FirstOrDefault(m => m.Text.Contains("Delete") || m.Text.Contains("Remove"));
                var cancelLabel = model.T["Global_CancelLabel|Cancel"];
	            var answer = await Application.Current.MainPage.DisplayActionSheet(null, cancelLabel, destructiveAction?.Text,
		            model.MenuItems.Where(m => destructiveAction == null || m.Text != destructiveAction.Text).Select(m => m.Text).ToArray());
                // A null answer or the cancel label ends here without running a command.
                if(answer == null || answer == cancelLabel)
                {
                    return;
                }

                // Items are matched by text, so with duplicate texts the first such item's command
                // runs.
                var menuItem = model.MenuItems.First(m => m.Text == answer);
                menuItem.Command.Execute(menuItem.CommandParameter);
            }
        }

		protected override void OnBindingContextChanged()
		{
			if (BindingContext != null)
			{
                // Behaviors are rebuilt for each non-null context so the commands are looked up by
                // name on the current context: GoBackCommand for the back button and
                // FirstMenuItemCommand for the first menu button.
                Interaction.SetBehaviors(_backButton, new BehaviorCollection { new EventToCommand { EventName = "Clicked", CommandName = "GoBackCommand", CommandNameContext = BindingContext } });
                Interaction.SetBehaviors(_firstMenuButton, new BehaviorCollection { new EventToCommand { EventName = "Clicked", CommandName = "FirstMenuItemCommand", CommandNameContext = BindingContext } });
			}

			base.OnBindingContextChanged();

			// Detaching here stops an earlier dialog from updating this label once the context has
			// moved on.
			if (_dialog != null)
			{
				_dialog.PropertyChanged -= _dialogHandler;
				_dialog = null;
			}

			if (BindingContext == null)
				return;

			var model = BindingContext as BaseViewModel;
			if (model != null)
			{
				// Example: a single menu item with ShowExpandIconOnly false hides the burger and
				// leaves the first button, shown when its icon is not a space; two or more items
				// show the burger. A context that is not a BaseViewModel hides the burger and
				// leaves the first button as it was.
				_burgerMenuButton.IsVisible = (model.MenuItems.Count > 1 || (model.MenuItems.Count == 1 && model.MenuItems.ShowExpandIconOnly)) ;
				_firstMenuButton.IsVisible = model.FirstMenuItemIcon != ' ' && !model.MenuItems.ShowExpandIconOnly;
			}
			else
			{
				_burgerMenuButton.IsVisible = false;
			} 

            var context = BindingContext;
			var dialog = context as DialogViewModel;
			if (dialog != null)
			{
				// The handler of the previous context is removed before a new one is added.
				_dialogHandler = (o, e) =>
				{
					if (e.PropertyName != nameof(BaseViewModel.SyncMessage))
						return;
					
					var message = dialog.SyncMessage;
					// Captured before the fade so the label's colour can be restored when the
					// animation finishes.
					var oldTextColor = _syncMessageLabel.TextColor;

					if (string.IsNullOrEmpty(message))
					{
						// The value d runs from 0 to 100 over 250 ms in 16 ms steps, so at d = 50
						// the alpha is halved; the empty message is written only when the fade
						// ends, so the old text stays visible while it fades.
						_syncMessageLabel.Animate("FadingOut", d =>
						{
							// Toggle alpha from 100% to 0%
							_syncMessageLabel.TextColor = oldTextColor.MultiplyAlpha(1.0 - d / 100.0);
						}, 0, 100, 16, 250, null, (d, b) =>
						{
							// Finished, set message to null and color back to normal
							_syncMessageLabel.Text = message;
							_syncMessageLabel.TextColor = oldTextColor;
						});
					}
					else
					{
						_syncMessageLabel.Text = message;
					}
				};
				dialog.PropertyChanged += _dialogHandler;
				_dialog = dialog;
			}
		}
	}
}
