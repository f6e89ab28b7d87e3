/*
 * Gives ColourCorrectedButton a fixed look while disabled. When the element is attached, or when
 * IsEnabled changes, SetColour writes either the element's own TextColor or a half-transparent
 * white to the native button. A _disposed flag, set in Dispose, makes later property-change and
 * size calls return early instead of touching the native view.
 */
using System.ComponentModel;
using Android.Content;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AndroidColor = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(ColourCorrectedButton), typeof(ColourCorrectedButtonRenderer))]

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class ColourCorrectedButtonRenderer : ButtonRenderer
    {
        /// <summary>
        /// White with its alpha multiplied by 0.5, converted once and shared by every instance.
        /// </summary>
        private static readonly AndroidColor DisabledButtonTextColour = Color.White.MultiplyAlpha(0.5).ToAndroid();
        private bool _disposed;

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                return;
            }

            SetColour();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Checked before calling base, so after disposal, or while no native control exists,
            // the base handling is skipped too.
            if (_disposed || Control == null)
            {
                return;
            }

            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == VisualElement.IsEnabledProperty.PropertyName)
            {
                SetColour();
            }
        }

        private void SetColour()
        {
            Control.SetTextColor(Element.IsEnabled ? Element.TextColor.ToAndroid() : DisabledButtonTextColour);
        }

        protected override void Dispose(bool disposing)
        {
            _disposed = true;
            base.Dispose(disposing);
        }

        public override SizeRequest GetDesiredSize(int widthConstraint, int heightConstraint)
        {
            if (_disposed)
            {
                // After disposal a default SizeRequest, with zero width and height, is returned
                // without measuring.
                return default(SizeRequest);
            }

            return base.GetDesiredSize(widthConstraint, heightConstraint);
        }
    }
}
