// Stands in for SkiaSharp.Views.Forms (SKCanvasView): paints into an off-screen SkiaSharp surface of the view's size.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(SKPoint location)
        {
            Location = location;
        }

        public SKPoint Location { get; }
    }

    public class SKCanvasView : View
    {
        public bool EnableTouchEvents { get; set; }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
        public event EventHandler<SKTouchEventArgs> Touch;

        /// <summary>
        /// Paints at once into a throwaway surface; SkiaSharp's view only asks for a redraw that
        /// the platform paints later.
        /// </summary>
        public void InvalidateSurface()
        {
            var info = new SKImageInfo(Math.Max(1, (int) Width), Math.Max(1, (int) Height));
            using (var surface = SKSurface.Create(info))
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
        }
    }
}
