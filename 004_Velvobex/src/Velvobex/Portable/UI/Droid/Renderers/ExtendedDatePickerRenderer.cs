/*
 * Styles NullableDatePicker on Android. A ClassId of "Borderless" shrinks the padding and hides
 * the background. SetColor shows text in the placeholder colour while ShowingPlaceholder is true
 * and in black otherwise, and it is reapplied whenever that property changes.
 */
using System.ComponentModel;
using Android.Graphics;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(NullableDatePicker), typeof(ExtendedDatePickerRenderer))]
namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class ExtendedDatePickerRenderer : DatePickerRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<DatePicker> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null && Control != null)
            {
                if (e.NewElement.ClassId == "Borderless")
                {
                    Control.SetPadding(1, 1, 1, 1);
                    // Src mode with transparent replaces every background pixel with transparent,
                    // so the drawable's underline no longer shows.
                    Control.Background.SetColorFilter(Color.Transparent, PorterDuff.Mode.Src);
                }

                SetColor(e.NewElement as NullableDatePicker);
            }
        }

        private void SetColor(NullableDatePicker dp)
        {
            // A plain DatePicker, or a sender that is not a NullableDatePicker, arrives here as
            // null, and the text colour is left as it is.
            if (dp != null)
            {
                Control.SetTextColor(dp.ShowingPlaceholder ? dp.PlaceholderColor.ToAndroid() : Color.Black);
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == "ShowingPlaceholder")
            {
                var dp = sender as NullableDatePicker;
                SetColor(dp);
            }
        }
    }
}
