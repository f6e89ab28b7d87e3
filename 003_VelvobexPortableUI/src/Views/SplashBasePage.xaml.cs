/*
 * Provides a four-row star grid with a centred activity indicator for splash-style pages.
 * Subclasses add their controls by overriding GetContent, which the constructor calls, and the
 * result becomes the page content. An optional background image can be placed behind everything,
 * and the top row shrinks in landscape.
 */
namespace Velvobex.Portable.UI.Views
{
    using Xamarin.Forms;

    public abstract class SplashBasePage : ViewPage
    {

        private Image _background;
        protected Grid LayoutGrid;
        protected ActivityIndicator ActivityIndicator;

        public bool IsBackgroundSet => _background != null;
        public override bool AnimateNavigation => false;

        /// <summary>
        /// Kept as a field so OnSizeAllocated can resize this row after construction.
        /// </summary>
        private RowDefinition _topRowDefinition = new RowDefinition { Height = new GridLength(6, GridUnitType.Star) } ;

        protected SplashBasePage()
        {
            LayoutGrid = new Grid
            {
                RowDefinitions =
                {
                    _topRowDefinition,
                    new RowDefinition { Height = new GridLength(3, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(3, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength(2, GridUnitType.Star) }
                },
                Padding = new Thickness(0,0,0,20)
            };

            ActivityIndicator = new ActivityIndicator() { VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center, HeightRequest = 70, WidthRequest= 70, IsRunning = true, Color = DialogPageBase.ActivityIndicatorColor};
            ActivityIndicator.SetBinding(IsVisibleProperty, "IsWorking");

            LayoutGrid.Children.Add(ActivityIndicator, 0,2);

            // A virtual call from the constructor: subclass overrides run before their own
            // constructor bodies.
            Content = GetContent(LayoutGrid);
        }

        protected virtual View GetContent(View layout)
        {
            return layout;
        }

        public void SetBackground(ImageSource image)
        {
            _background = new Image
                {Source = image, Aspect = Aspect.AspectFit, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand};

            // Spans every column and row; a grid with no definitions is treated as having one.
            LayoutGrid.Children.Add(_background, 0, LayoutGrid.ColumnDefinitions.Count == 0 ? 1 : LayoutGrid.ColumnDefinitions.Count,
                0, LayoutGrid.RowDefinitions.Count == 0 ? 1 : LayoutGrid.RowDefinitions.Count);

            // Moves the image to the back so the other children draw over it.
            LayoutGrid.LowerChild(_background);
        }

        protected override void OnSizeAllocated(double width, double height)
        {

            // In landscape the top row gets 5 of 13 stars instead of 6 of 14, giving the lower
            // rows more height.
            if (width > height)
            {
                _topRowDefinition.Height = new GridLength(5, GridUnitType.Star);
            }
            else
            {
                _topRowDefinition.Height = new GridLength(6, GridUnitType.Star);
            }

            base.OnSizeAllocated(width, height);
        }
    }
}
