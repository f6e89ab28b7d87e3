/*
 * Shows one page per tab button in the lower row of a two-row grid. A page can be switched by
 * tapping a button, by dragging from a screen edge, or by setting ClassId to a tab index.
 * Assigning ButtonsPanel builds a placeholder page for each button and loads only the first one.
 * Each other page is built from its button's TabTemplate the first time SetActiveTab reaches it,
 * and a ClassId of "dimmer" marks a page that is not loaded yet. A drag passes through TrackTabs
 * while the finger moves and through CompleteTrackTabs on release, and the two share the chosen
 * neighbour in _newIndex, _newView and _newViewBounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Velvobex.Portable.UI.Views;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    public class TabControl : ContentView, IDisposable
    {
        /// <summary>
        /// Two-way binding, so resetting it to false after a reload also flows back to the bound
        /// source.
        /// </summary>
        public static readonly BindableProperty ReloadProperty = BindableProperty.Create(
            nameof(Reload),
            typeof(bool),
            typeof(TabControl),
            false,
            BindingMode.TwoWay);

        /// <summary>
        /// Row 0, 40 units high, holds the buttons panel; row 1 holds every page with the two swipe
        /// strips above them.
        /// </summary>
        private readonly Grid _container;

        /// <summary>
        /// Transparent strips, 30 units wide, at the left and right edges of the page row that
        /// receive pan and tap gestures; each is shown only while a tab exists on its side.
        /// </summary>
        private readonly BoxView _leftSwipeZone;
        private readonly BoxView _rightSwipeZone;

        /// <summary>
        /// Starts as Canceled, so a Completed pan or a tap does nothing until a Running update has
        /// been seen.
        /// </summary>
        private GestureStatus _gestureStatus = GestureStatus.Canceled;

        private TabButtonsScrollView _buttonsPanel;
        
        private ContentView _currentTab;
        private int _currentIndex;
        /// <summary>
        /// True while CompleteTrackTabs runs; pan and tap updates are ignored during that time.
        /// </summary>
        private bool _switching;
        /// <summary>
        /// Keyed 0 to button count minus one, so keys match button indices.
        /// </summary>
        private readonly Dictionary<int, ContentView> _tabs = new Dictionary<int, ContentView>();

        private const int PanPadding = 30;

        /// <summary>
        /// Neighbour state for the current drag, filled by the first TrackTabs call that finds a
        /// neighbour and reset by CompleteTrackTabs.
        /// </summary>
        private bool _isDirectionDetermined;
        private int _newIndex;
        private ContentView _newView;
        private Rectangle _newViewBounds;

        public TabControl()
        {
            // Both swipe strips share one recognizer pair, so both edges feed the same handlers
            // and state.
            var panRecognizer = new PanGestureRecognizer();
            panRecognizer.PanUpdated += PanRecognizerOnPanUpdated;
            var tapRecognizer = new TapGestureRecognizer();
            tapRecognizer.Tapped += TapRecognizerOnTapped;

            _container = new Grid { RowSpacing = 0, ColumnSpacing = 0 };
            _container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            _container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Content = _container;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;

            // Hidden at first, because the first tab has no tab to its left.
            _leftSwipeZone = new BoxView
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = PanPadding,
                IsVisible = false,
                GestureRecognizers =
                {
                    panRecognizer,
                    tapRecognizer,
                }
            };

            _rightSwipeZone = new BoxView
            {
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = PanPadding,
                GestureRecognizers =
                {
                    panRecognizer,
                    tapRecognizer,
                }
            };
        }

        /// <summary>
        /// Tapping the button that is already selected does nothing; any other tap switches with
        /// the slide animation.
        /// </summary>
        private async void ButtonsPanelOnButtonTapped(object sender, TabButtonTappedEventArgs args)
        {
            if (args.OldIndex == args.Index)
                return;
            await SetActiveTab(args.Index, args.OldIndex, false);
        }

        public TabButtonsScrollView ButtonsPanel
        {
            get => _buttonsPanel;
            set
            {
                // A null assignment is ignored and the current panel stays.
                if (value != null)
                {
                    // Unsubscribes from the old panel so its taps no longer switch pages here.
                    if (_buttonsPanel != null)
                        _buttonsPanel.TabButtons.ButtonTapped -= ButtonsPanelOnButtonTapped;
                    _buttonsPanel = value;
                    _buttonsPanel.TabButtons.ButtonTapped += ButtonsPanelOnButtonTapped;

                    // Removes the earlier panel view from row 0 before the new one is added.
                    var prevButtonsPanelView =
                        _container.Children.FirstOrDefault(t => t is TabButtonsScrollView);
                    if (prevButtonsPanelView != null)
                        _container.Children.Remove(prevButtonsPanelView);

                    _container.Children.Add(_buttonsPanel, 0, 0);

                    var buttons = _buttonsPanel.TabButtons.Buttons;
                    // With no buttons, the panel is shown but no pages are built, and any old
                    // pages stay in place.
                    if (buttons.Count <= 0) return;

                    var firstButton = buttons.First();
                    _buttonsPanel.TabButtons.SelectedButton = firstButton;
                    firstButton.Selected = true;

                    // Pages from an earlier panel are removed first so the new pages start at
                    // index 0 again.
                    foreach (var oldTab in _tabs.Values)
                        _container.Children.Remove(oldTab);
                    _tabs.Clear();
                    // The strips are removed here and added back by InitialiseTabs after the new
                    // pages, which keeps them above the pages.
                    _container.Children.Remove(_leftSwipeZone);
                    _container.Children.Remove(_rightSwipeZone);
                    _leftSwipeZone.IsVisible = false;
                    _rightSwipeZone.IsVisible = true;
                    _currentIndex = 0;
                    InitialiseTabs(buttons.Count);
                    _currentTab = _tabs[0];
                    // Unlike the other pages, the first one gets its real content at once and
                    // loses the "dimmer" marker and its input transparency.
                    _currentTab.FadeIn();
                    _currentTab.Content = (View) firstButton.TabTemplate.CreateContent();
                    _currentTab.ClassId = null;
                    _currentTab.InputTransparent = false;
                }
            }
        }

        private void InitialiseTabs(int count)
        {
            for (var i = 0; i < count; i++)
            {
                // Each page starts as a placeholder that takes no input and is hidden per
                // platform: not visible on Android, fully transparent on iOS. SetActiveTab later
                // makes it visible and opaque.
                var tab = new ContentView
                {
                    ClassId = "dimmer",
                    Opacity = new OnPlatform<double> {Android = 1, iOS = 0},
                    IsVisible = new OnPlatform<bool> {Android = false, iOS = true},
                    Content = GetPlaceholderContent(i > 0),
                    InputTransparent = true
                };
                _tabs.Add(i, tab);
                _container.Children.Add(tab, 0, 1);
            }

            // Added last so the edge strips sit above every page and catch drags.
            _container.Children.Add(_leftSwipeZone, 0, 1);
            _container.Children.Add(_rightSwipeZone, 0, 1);
        }

        private Grid GetPlaceholderContent(bool addSpinner)
        {
            var placeholderContent = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#33FFFFFF"),
                InputTransparent = true
            };
            // Only pages after the first get a spinner, because the first page is filled
            // immediately.
            if (addSpinner)
            {
                placeholderContent.Children.Add(new ActivityIndicator
                {
                    IsRunning = true,
                    HeightRequest = 70,
                    WidthRequest = 70,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Color = DialogPageBase.ActivityIndicatorColor
                });
            }
            return placeholderContent;
        }

        /// <summary>
        /// Moves from oldIndex to index. Example: with width 400, moving from tab 2 to tab 1 starts
        /// the new page at x -400 and slides it to 0, while the old page slides to 400, each over
        /// 200 ms. With fromPanGesture the new page starts wherever the drag left it.
        /// </summary>
        private async Task SetActiveTab(int index, int oldIndex, bool fromPanGesture, bool animated = true)
        {
            var buttons = ButtonsPanel.TabButtons.Buttons;
            var oldButton = buttons[oldIndex];
            var targetButton = buttons[index];

            oldButton.Selected = false;
            targetButton.Selected = true;

            ButtonsPanel.TabButtons.SelectedButton = targetButton;
            ButtonsPanel.TabButtons.ScrollToCenter(targetButton);

            // Pages are positioned by explicit Layout calls, so the bounds take the container's
            // width and the current page's top and height.
            var bounds = new Rectangle(_container.X, _currentTab.Y, _container.Width, _currentTab.Height);
            var oldTab = _tabs[oldIndex];
            var newTab = _tabs[index];
            var leftDirection = oldIndex > index;

            newTab.IsVisible = true;

            if (!fromPanGesture)
                newTab.Layout(new Rectangle(bounds.Width * (leftDirection ? -1 : 1), bounds.Top, bounds.Width, bounds.Height));
            
            newTab.Opacity = 1;
            newTab.InputTransparent = false;
            oldTab.InputTransparent = true;

            // Only the old page's animation is awaited; both animations last 200 ms.
            if (animated)
            {
                newTab.LayoutTo(new Rectangle(0, bounds.Top, bounds.Width, bounds.Height), 200, Easing.SinIn);
                await oldTab.LayoutTo(
                    new Rectangle(bounds.Width * (leftDirection ? 1 : -1), bounds.Top, bounds.Width, bounds.Height),
                    200, Easing.SinIn);
            }
            else
            {
                newTab.Layout(new Rectangle(0, bounds.Top, bounds.Width, bounds.Height));
                oldTab.Layout(new Rectangle(bounds.Width * (leftDirection ? 1 : -1), bounds.Top, bounds.Width,
                    bounds.Height));
            }

            oldTab.FadeOut();
            // _currentIndex is set before ClassId, so the ClassId change seen in OnPropertyChanged
            // matches it and does not start a second switch.
            _currentTab = newTab;
            _currentIndex = index;

            if (ClassId != index.ToString())
                ClassId = index.ToString();

            //Add view to the tab if we haven't already done so.
            if (newTab.ClassId == "dimmer")
            {
                // Builds the template content with Task.Run, then clears the marker so the content
                // is built only once.
                var view = await Task.Run(() => (View) targetButton.TabTemplate.CreateContent());
                newTab.Content = view;
                newTab.ClassId = null;
            }

            // Each edge strip is shown only if a tab exists on that side.
            _leftSwipeZone.IsVisible = index > 0;
            _rightSwipeZone.IsVisible = index < _tabs.Count - 1;
        }
        
        /// <summary>
        /// The translation is the total horizontal drag; the current page moves by it, and the
        /// neighbour follows from the container width times the step away. Example: with width 400,
        /// a drag of -100 picks the next tab, the current page sits at x -100 and the neighbour at
        /// 300.
        /// </summary>
        private void TrackTabs(double translation)
        {
            //We do this the first time we track translation since that's the only opportunity
            //to determine the direction based on the amount of translation
            if (!_isDirectionDetermined)
            {
                // A leftward (negative) drag targets higher indices; each pass over a hidden
                // button widens the step by one.
                var increment = translation < 0 ? 1 : -1;
                while (true)
                {
                    // Out of range, nothing moves and the direction stays undetermined, so later
                    // updates try again.
                    if (_currentIndex + increment < 0 || _currentIndex + increment >= _buttonsPanel.TabButtons.Buttons.Count)
                        return;
                    if (_buttonsPanel.TabButtons.Buttons[_currentIndex + increment].IsVisible)
                        break;
                    increment = translation < 0 ? increment + 1 : increment - 1;
                }
                
                _newIndex = _currentIndex + increment;

                if(!_tabs.ContainsKey(_newIndex))
                    return;
                
                _newView = _tabs[_newIndex];
                _newViewBounds = new Rectangle( _container.Width * increment, _currentTab.Y, _container.Width,
                    _currentTab.Height);
                _newView.FadeIn();
                _isDirectionDetermined = true;
            }

            _currentTab.Layout(new Rectangle(translation, _newViewBounds.Top, _newViewBounds.Width,
                _newViewBounds.Height));
            _newView.Layout(new Rectangle(_newViewBounds.Left + translation, _newViewBounds.Top, _newViewBounds.Width,
                _newViewBounds.Height));
        }

        /// <summary>
        /// On release, the switch completes only when the current page has moved more than a third
        /// of the container width and a tab exists on the side it was dragged toward. Example: with
        /// width 300, a drag of -120 switches and a drag of -90 does not.
        /// </summary>
        private async void CompleteTrackTabs()
        {
            if (_currentTab == null || _newView == null)
                return;
            _switching = true;
            var buttons = ButtonsPanel.TabButtons.Buttons;
            var swipeDone =
                _currentTab.Bounds.Left > 0 ? _currentIndex > 0 : _currentIndex < buttons.Count - 1;
            if (Math.Abs(_currentTab.Bounds.Left) <= _container.Bounds.Width / 3 || !swipeDone)
            {
                // _newIndex equals _currentIndex only when this gesture chose no neighbour,
                // because _newIndex is reset to 0 afterwards; at index 0 this moves _currentIndex
                // to 1 so the first branch below runs.
                if (_newIndex == _currentIndex && _newIndex == 0)
                    _currentIndex = (_newIndex + 1);
                if (_newIndex == _currentIndex && _newIndex == buttons.Count - 1)
                    _currentIndex = (_newIndex - 1);

                // When the pair is the first two or the last two tabs, the switch to _newIndex
                // happens without animation instead of bouncing back.
                if (_newIndex == 0 && _currentIndex == 1 || _newIndex == buttons.Count - 1 && _currentIndex == buttons.Count - 2)
                {
                    //We've reached the first and last tabs.
                    await SetActiveTab(_newIndex, _currentIndex, true, false);
                }
                else
                {
                    //Bounce back
                    _currentTab.LayoutTo(new Rectangle(0, _newViewBounds.Top, _newViewBounds.Width,
                            _newViewBounds.Height), 150, Easing.SinIn);
                    // Both pages slide back over 150 ms: the current one to x 0 and the neighbour
                    // to its starting bounds.
                    await _newView.LayoutTo(_newViewBounds, 150, Easing.SinIn);
                    _newView.FadeOut();
                }
            }
            else
            {
                await SetActiveTab(_newIndex, _currentIndex, true);
            }

            // Clearing the direction lets the next drag choose its neighbour afresh.
            _isDirectionDetermined = false;
            _newIndex = 0;
            _switching = false;
        }

        /// <summary>
        /// A Completed update counts only after a Running one; all other statuses are ignored.
        /// </summary>
        private void PanRecognizerOnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (_switching)
                return;
            if (e.StatusType == GestureStatus.Running)
            {
                _gestureStatus = GestureStatus.Running;
                TrackTabs(e.TotalX);
            }
            else if (e.StatusType == GestureStatus.Completed && _gestureStatus == GestureStatus.Running)
            {
                _gestureStatus = GestureStatus.Completed;
                CompleteTrackTabs();
            }
        }

        /// <summary>
        /// A tap while a drag is marked running ends the drag the same way a Completed pan does.
        /// </summary>
        private void TapRecognizerOnTapped(object sender, EventArgs eventArgs)
        {
            if (_switching)
                return;
            if (_gestureStatus == GestureStatus.Running)
            {
                _gestureStatus = GestureStatus.Completed;
                CompleteTrackTabs();
            }
        }

        public bool Reload
        {
            get => (bool) GetValue(ReloadProperty);
            set => SetValue(ReloadProperty, value);
        }

        /// <summary>
        /// Setting ClassId to an index other than the current one switches to that tab without
        /// animation.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Turns every loaded page except the current one back into a spinner placeholder, so
            // SetActiveTab rebuilds it from its template on the next visit.
            if (propertyName == nameof(Reload) && Reload)
            {
                for (var i = 0; i < _tabs.Count; i++)
                {
                    var tab = _tabs[i];
                    if (tab != _currentTab && tab.ClassId != "dimmer")
                    {
                        tab.Content = GetPlaceholderContent(true);
                        tab.ClassId = "dimmer";
                    }
                }

                // Resetting the flag calls this method again, which then does nothing because
                // Reload is false.
                Reload = false;
            }
            else if (propertyName == ClassIdProperty.PropertyName && int.TryParse(ClassId, out var i) && i != _currentIndex)
                SetActiveTab(i, _currentIndex, false, false);
        }

        public void Dispose()
        {
            if (_buttonsPanel != null)
            {
                // Unhooks the tap handler before the views are handed to ViewPage.DisposeView and
                // the references are dropped.
                _buttonsPanel.TabButtons.ButtonTapped -= ButtonsPanelOnButtonTapped;
                ViewPage.DisposeView(_buttonsPanel.TabButtons);
                _buttonsPanel.Content = null;
                _buttonsPanel = null;
            }
            
            if (_tabs != null)
            {
                foreach (var tab in _tabs)
                {
                    ViewPage.DisposeView(tab.Value);
                }
                _tabs.Clear();
            }

            if (_currentTab != null)
            {
                ViewPage.DisposeView(_currentTab);
                _currentTab = null;
            }
            
            ViewPage.DisposeView(_container);
            
            ViewPage.DisposeView(_newView);
            _newView = null;
        }
    }
}
