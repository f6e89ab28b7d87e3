/*
 * Draws a pill-shaped count badge that is hidden when its text is empty and widens as the text
 * grows. A full-size rounded box supplies the outer colour, and two scaled inner boxes supply the
 * inner colour. The inner boxes are pushed apart horizontally whenever the width changes, so the
 * inner fill stretches with the pill. Two converters turn the Text value into the badge's width
 * and visibility.
 */
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    public class Badge : AbsoluteLayout
    {
        /// <summary>
        /// Children are added in field order, so the label draws above the inner boxes and the
        /// inner boxes draw above Box.
        /// </summary>
        protected RoundedBox Box;
        protected RoundedBox InnerBox;
        protected RoundedBox InnerBoxStart;
        protected Label Label;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }
        public Color BoxColor
        {
            get => (Color)GetValue(BoxColorProperty);
            set => SetValue(BoxColorProperty, value);
        }
        public Color InnerColor
        {
            get => (Color)GetValue(InnerColorProperty);
            set => SetValue(InnerColorProperty, value);
        }

        public Badge() : this(null)
        {
        }

        /// <summary>
        /// The height is fixed at 24 and starts equal to the width, so the empty badge is a circle
        /// with corner radius 12.
        /// </summary>
        public Badge(
            Color? textColor = null,
            double fontSize = 14
            )
        {
            HeightRequest = 24;
            // This assignment fires OnPropertyChanged before InnerBox exists, which is why that
            // override checks InnerBox for null.
            WidthRequest = HeightRequest;

            Box = new RoundedBox
            {
                CornerRadius = HeightRequest / 2
            };

            Box.SetBinding(BackgroundColorProperty, new Binding("BoxColor", BindingMode.Default, source: this));

            Children.Add(Box, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            InnerBox = new RoundedBox
            {
                CornerRadius = HeightRequest / 2,
                BackgroundColor = InnerColor,
                HeightRequest = 20,
                Scale = 0.85
            };

            InnerBox.SetBinding(BackgroundColorProperty, new Binding("InnerColor", BindingMode.Default, source: this));

            Children.Add(InnerBox, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            InnerBoxStart = new RoundedBox
            {
                CornerRadius = HeightRequest / 2,
                BackgroundColor = InnerColor,
                HeightRequest = 20,
                Scale = 0.85
            };

            InnerBoxStart.SetBinding(BackgroundColorProperty, new Binding("InnerColor", BindingMode.Default, source: this));

            Children.Add(InnerBoxStart, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            Label = new Label
            {
                FontSize = fontSize,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            Label.SetBinding(Label.TextProperty, new Binding("Text", BindingMode.OneWay, source: this));

            if (textColor.HasValue)
            {
                Label.TextColor = textColor.Value;
            }
            else
            {
                // With no explicit colour, the text takes the outer box colour and shows against
                // the inner fill.
                Label.SetBinding(Label.TextColorProperty, new Binding("BoxColor", BindingMode.OneWay, source: this));
            }

            Children.Add(Label, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            // baseWidth is captured here as 24. Text "123" gives 24 × (1 + 0.33 × 2) = 39.84.
            SetBinding(WidthRequestProperty, new Binding(nameof(Text), BindingMode.OneWay, new BadgeWidthConverter(WidthRequest), source: this));
            SetBinding(IsVisibleProperty, new Binding(nameof(Text), BindingMode.OneWay, new BadgeVisibleValueConverter(), source: this));

            // Replaces the Color.Default declared on BoxColorProperty as the initial fill.
            BoxColor = Color.Red;
        }

        /// <summary>
        /// Shifts the two inner boxes apart in proportion to width over height. At a width of 24
        /// and height of 24, the shift is 24/24 × 1.2 − 1 = 0.2. At a width of 39.84, the boxes
        /// move to +0.992 and −0.992.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == "WidthRequest" && InnerBox != null && HeightRequest > 0 && WidthRequest > 0)
            {
                InnerBox.TranslationX = WidthRequest / HeightRequest * 1.2 - 1;
                InnerBoxStart.TranslationX = -InnerBox.TranslationX;
            }
        }

        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(
                "Text",
                typeof(string),
                typeof(Badge),
                string.Empty,
                BindingMode.OneWay
                );

        public static readonly BindableProperty BoxColorProperty =
            BindableProperty.Create(
                "BoxColor",
                typeof(Color),
                typeof(Badge),
                Color.Default,
                BindingMode.OneWay
                );

        public static readonly BindableProperty InnerColorProperty =
            BindableProperty.Create(
                "InnerColor",
                typeof(Color),
                typeof(Badge),
                Color.White,
                BindingMode.OneWay
                );
    }

    class BadgeVisibleValueConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any non-string value, and null or empty text, hides the badge.
            return !string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both converters are used only in OneWay bindings, so ConvertBack is not reached from
            // Badge.
            throw new System.NotImplementedException();
        }
    }

    class BadgeWidthConverter : IValueConverter
    {
        private readonly double baseWidth;
        private const double widthRatio = 0.33;

        public BadgeWidthConverter(double baseWidth)
        {
            this.baseWidth = baseWidth;
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Each character beyond the first adds 33% of the base width, and text of zero or one
            // character keeps the base width.
            if (value is string s && s.Length > 1)
            {
                return baseWidth * (1 + widthRatio * (s.Length - 1));
            }

            return baseWidth;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
