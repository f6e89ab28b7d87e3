/*
 * Draws a soft shadow strip under MobHeader after its children are drawn, each time DispatchDraw
 * runs.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Xamarin.Forms.Color;
[assembly: ExportRenderer(typeof(MobHeader), typeof(MobHeaderRenderer))]

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class MobHeaderRenderer : ViewRenderer
    {
        protected override void DispatchDraw(Canvas canvas)
        {
            base.DispatchDraw(canvas);

            // Converts 3 density-independent pixels to device pixels; on a display with density 2
            // this is 6.
            var height = TypedValue.ApplyDimension(ComplexUnitType.Dip, 3, Resources.DisplayMetrics);
            // The same grey at alpha 100 of 255, fading to alpha 10.
            var shadowColour = Color.FromRgba(96, 96, 96, 100).ToAndroid();
            var transparentColour = Color.FromRgba(96, 96, 96, 10).ToAndroid();

            using (var shadowGradient =
                new LinearGradient(0, 0, 0, height, shadowColour, transparentColour, Shader.TileMode.Mirror))
            using (var paint = new Paint() { Dither = true })
            using (var shadowBitmap = Bitmap.CreateBitmap(canvas.Width, (int)height, Bitmap.Config.Argb8888))
            using (var shadowCanvas = new Canvas(shadowBitmap))
            {
                paint.SetShader(shadowGradient);
                shadowCanvas.DrawRect(0, 0, shadowBitmap.Width, shadowBitmap.Height, paint);
                // The strip is built in its own bitmap as wide as the canvas, then drawn starting
                // at y = canvas.Height, directly below the header's own area.
                canvas.DrawBitmap(shadowBitmap, 0, canvas.Height, paint);
            }
        }
    }
}
