/*
 * Represents a point on the image viewer carrying its own icon, color, text, layer number and
 * scale. The constructor copies X and Y into AlternateX and AlternateY, so both coordinate pairs
 * start equal. Both factory methods simply forward to that constructor.
 */
using SkiaSharp;

namespace Velvobex.Portable.UI.Controls.ImageViewer.Models
{
    public class ImagePoint
    {
        public ImagePoint(float x, float y)
        {
            this.X = x;
            this.Y = y;

            // The alternate pair starts at the primary coordinates and can be changed
            // independently afterwards.
            this.AlternateX = x;
            this.AlternateY = y;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public float AlternateX { get; set; }

        public float AlternateY { get; set; }

        public string Icon { get; set; }

        public string Color { get; set; }

        public string Text { get; set; }

        public int Layer { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays 0 until assigned.
        /// </summary>
        public float Scale { get; set; }

        public static ImagePoint FromSKPoint(SKPoint point)
        {
            return new ImagePoint(point.X, point.Y);
        }

        public static ImagePoint FromPoint(float x, float y)
        {
            return new ImagePoint(x, y);
        }
    }
}
