/*
 * A horizontal strip that manages its TabButton children as a single-selection group. Adding or
 * removing a TabButton subscribes or unsubscribes its Tapped event. A tap deselects the previous
 * SelectedButton, selects the tapped one, scrolls it to the centre of an enclosing ScrollView and
 * raises ButtonTapped with both indices. Setting ForegroundColor pushes the colour to every
 * current TabButton child.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    public class TabButtons : StackLayout
    {
        public static BindableProperty ForegroundColorProperty = BindableProperty.Create(nameof(ForegroundColor), typeof(Color), typeof(TabButtons), 
			Color.White, BindingMode.TwoWay, propertyChanged: OnForegroundColorChanged);

	    public TabButtons()
        {
            Orientation = StackOrientation.Horizontal;
            BackgroundColor = Color.FromHex("#007080");
            Padding = new Thickness(10, 5, 10, 0);
            HorizontalOptions = LayoutOptions.FillAndExpand;
            Spacing = 15;
        }

        public event EventHandler<TabButtonTappedEventArgs> ButtonTapped;

        protected virtual void OnButtonTapped(TabButtonTappedEventArgs args)
        {
            ButtonTapped?.Invoke(this, args);
        }

        protected override void OnChildAdded(Element child)
        {
            base.OnChildAdded(child);

            // Children that are not TabButtons are laid out but never wired for selection.
            var button = child as TabButton;

            if (button == null)
                return;

            button.Tapped += ButtonOnTapped;
        }

        protected override void OnChildRemoved(Element child)
        {
            base.OnChildRemoved(child);

            var button = child as TabButton;

            if (button == null)
                return;

            button.Tapped -= ButtonOnTapped;
        }

        private void ButtonOnTapped(object sender, EventArgs eventArgs)
        {
            var button = (TabButton)sender;
            var index = Buttons.IndexOf(button);
            // Stays 0 when nothing was selected, so the first tap reports old index 0, just as a
            // tap after tab 0 would.
            var oldIndex = 0;

            if (SelectedButton != null)
            {
                SelectedButton.Selected = false;
                oldIndex = Buttons.IndexOf(SelectedButton);
            }

            SelectedButton = button;
            SelectedButton.Selected = true;

            ScrollToCenter(button);

            OnButtonTapped(new TabButtonTappedEventArgs(index, oldIndex, button));
        }

        /// <summary>
        /// Both scroll methods are async void and act only when the strip is the direct content of
        /// a ScrollView; callers cannot await the scroll.
        /// </summary>
        public async void ScrollTo(TabButton button)
        {
            var sv = Parent as ScrollView;

            if (sv == null)
                return;

            await sv.ScrollToAsync(button, ScrollToPosition.Start, true);
        }

        public async void ScrollToCenter(TabButton button)
        {
            var sv = Parent as ScrollView;
            if (sv == null)
                return;

            // Uses the width of the scroll view's View parent as the visible width, or the scroll
            // view's own width when its parent is not a View.
            var sr = sv.Parent as View;
            var visibleWidth = sr != null ? sr.Width : sv.Width;

            // Centres the button in the visible width. For example, X 300, width 80 and visible
            // width 200 give 300 - 100 + 40 = 240.
            _scrollPosition = button.X - (visibleWidth * (1/2.0)) + (button.Width * (1/2.0));

            if (_scrollPosition < 0)
                _scrollPosition = 0;

            // The upper clamp is the strip's width minus the scroll view's width; it runs after
            // the lower clamp, so it decides the result when the strip is narrower than the scroll
            // view.
            if (_scrollPosition > Width - sv.Width)
                _scrollPosition = Width - sv.Width;

            await sv.ScrollToAsync(_scrollPosition, 0, true);
        }

        private double _scrollPosition;

        private static void OnForegroundColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var item = (TabButtons)bindable;
            // Writes back the same value, so no further change is raised.
            item.ForegroundColor = (Color)newValue;

            foreach (var button in item.Children.OfType<TabButton>().ToList())
            {
                button.ForegroundColor = (Color)newValue;
                // Overrides the 60% alpha that the button's ForegroundColor handler has just set,
                // leaving unselected tabs at 30%; for example, white gives white at alpha 0.3.
                button.UnselectedForegroundColor = ((Color)newValue).MultiplyAlpha(0.3);
            }
        }

        public Color ForegroundColor
        {
            get => (Color) GetValue(ForegroundColorProperty);
            set => SetValue(ForegroundColorProperty, value);
        }

        /// <summary>
        /// A new list on every access, holding only TabButton children in child order; the indexes
        /// in tap events come from it.
        /// </summary>
        public IList<TabButton> Buttons => Children.OfType<TabButton>().ToList();

        /// <summary>
        /// Changed only by taps in this class; setting it directly does not change any button's
        /// Selected.
        /// </summary>
        public TabButton SelectedButton { get; set; }
    }
}
