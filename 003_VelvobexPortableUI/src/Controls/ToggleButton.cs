/*
 * A button that swaps its text and background colours while IsToggled is true. It stores the
 * untoggled colours when its binding context changes, and each toggle or context change then
 * applies, through Bind, either those colours or their opaque swap.
 */
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    public class ToggleButton : Button
    {
        /// <summary>
        /// Every change reapplies the colours through Bind.
        /// </summary>
        public static readonly BindableProperty IsToggledProperty = BindableProperty.Create(
            nameof(IsToggled),
            typeof(bool),
            typeof(ToggleButton),
            false,
            BindingMode.TwoWay,
            propertyChanged: (bindable, value, newValue) =>
                ((ToggleButton) bindable).Bind());

        private Color _bgColour;
        private Color _textColor;

        private bool _initialised;

        public ToggleButton()
        {
            // Untoggled defaults are a fully transparent white background and black text.
            _bgColour = Color.White.MultiplyAlpha(0);
            _textColor = Color.Black;
            CornerRadius = 1;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Colours are captured the first time or while untoggled only, because while toggled
            // the current colours are already swapped and would overwrite the stored ones.
            if (!_initialised || !IsToggled)
            {
                _bgColour = BackgroundColor;
                _textColor = TextColor;
            }
            _initialised = true;
            Bind();
        }

        public bool IsToggled
        {
            get => (bool) GetValue(IsToggledProperty);
            set => SetValue(IsToggledProperty, value);
        }

        /// <summary>
        /// Does nothing until a binding context has been seen. When toggled, the border matches the
        /// new background; when untoggled, it matches the text.
        /// </summary>
        protected virtual void Bind()
        {
            if (BindingContext == null || !_initialised) return;
            TextColor = IsToggled ? RemoveTransparency(_bgColour) : _textColor;
            BackgroundColor = IsToggled ? RemoveTransparency(_textColor) : _bgColour;
            BorderColor = IsToggled ? BackgroundColor : TextColor;
        }

        /// <summary>
        /// Keeps the input's hue, saturation and luminosity and takes alpha 1 from FromRgb, so a
        /// half-transparent red becomes solid red.
        /// </summary>
        internal static Color RemoveTransparency(Color color)
        {
            var c = Color.FromRgb(color.R * 255, color.G * 255, color.B * 255);
            c = c.WithHue(color.Hue);
            c = c.WithLuminosity(color.Luminosity);
            return c.WithSaturation(color.Saturation);
        }
    }
}
