/*
 * Draws a RoundedBox as an anti-aliased rounded rectangle filled with its background colour, and
 * redraws it when the corner radius changes.
 */
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Velvobex.Portable.UI.Controls;

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class RoundedBoxRenderer : BoxRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<BoxView> e)
        {
            base.OnElementChanged(e);

            // A ViewGroup skips its own drawing while WillNotDraw is set, so clearing it lets the
            // Draw override run.
            SetWillNotDraw(false);
            Invalidate();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == RoundedBox.CornerRadiusProperty.PropertyName)
                Invalidate();
        }

        public override void Draw(Canvas canvas)
        {
            var boxView = Element as RoundedBox;

            Rect bounds = new Rect();
            Paint paint = new Paint
            {
                Color = boxView.BackgroundColor.ToAndroid(),
                AntiAlias = true
            };

            GetDrawingRect(bounds);

            // The radius is scaled from element units to pixels; for example, bounds 300 px wide,
            // Width 100 and CornerRadius 10 give 30 px.
            float circleCorner = (float) ((bounds.Width() / boxView.Width) * boxView.CornerRadius);
            canvas.DrawRoundRect(new RectF(bounds), circleCorner, circleCorner, paint);
        }
    }
}
