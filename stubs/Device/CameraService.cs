// Stand-in for the Android CameraService: the camera and the library are image files whose paths are typed on the
// screen; pictures and thumbnails are scaled and compressed with SkiaSharp as the device does with its bitmaps.
using System;
using System.IO;
using Plugin.Media;
using SkiaSharp;
using Velvobex.Portable.Database;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.UI.Services;

namespace Velvobex.Stubs.Device
{
    public class CameraService : CameraServiceBase
    {
        public CameraService(IConfigurationRepository configurationRepository) : base(configurationRepository)
        {
            if (CrossMedia.Current is CrossMedia media)
            {
                media.ImagePaths = async () =>
                {
                    var paths = await ScreenQuestion.Ask("Picture", "Image file(s), separated by ;", "Use");
                    return string.IsNullOrWhiteSpace(paths) ? new string[0] : paths.Split(';');
                };
            }
        }

        protected override bool SaveMetaData => true;

        protected override bool KeepThread => false;

        protected override Stream CreateThumbnail(Stream image, bool squareThumbnail)
        {
            image.Seek(0, SeekOrigin.Begin);
            using (var source = SKBitmap.Decode(image))
            {
                return Thumbnail(source, squareThumbnail);
            }
        }

        protected override PictureBinaryHolders CompressImage(Stream image, float maxWidth, float maxHeight, float compression, bool squareThumbnail)
        {
            image.Position = 0;
            using (var source = SKBitmap.Decode(image))
            {
                var scale = Math.Min(1, Math.Min(maxWidth / source.Width, maxHeight / source.Height));
                using (var scaled = Draw(source, (int)(source.Width * scale), (int)(source.Height * scale), 0, 0, source.Width, source.Height))
                using (var standard = Encode(scaled, compression))
                using (var thumbnail = Thumbnail(scaled, squareThumbnail))
                {
                    return new PictureBinaryHolders { PictureHolder = new EntityBinaryHolder(standard), ThumbnailHolder = new EntityBinaryHolder(thumbnail) };
                }
            }
        }

        /// <summary>200 x 200 from the centre when square, else the longest side 200, as JPEG at the thumbnail quality.</summary>
        private static Stream Thumbnail(SKBitmap source, bool square)
        {
            var side = Math.Min(source.Width, source.Height);
            using (var thumbnail = square
                ? Draw(source, ThumbnailSize, ThumbnailSize, (source.Width - side) / 2, (source.Height - side) / 2, side, side)
                : source.Width > source.Height
                    ? Draw(source, ThumbnailSize, source.Height * ThumbnailSize / source.Width, 0, 0, source.Width, source.Height)
                    : Draw(source, source.Width * ThumbnailSize / source.Height, ThumbnailSize, 0, 0, source.Width, source.Height))
            {
                return Encode(thumbnail, ThumbnailCompression);
            }
        }

        /// <summary>Draws part of the source onto a white bitmap of the given size.</summary>
        private static SKBitmap Draw(SKBitmap source, int width, int height, int x, int y, int sourceWidth, int sourceHeight)
        {
            var result = new SKBitmap(Math.Max(1, width), Math.Max(1, height));
            using (var canvas = new SKCanvas(result))
            using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High })
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(source, new SKRect(x, y, x + sourceWidth, y + sourceHeight), new SKRect(0, 0, result.Width, result.Height), paint);
            }

            return result;
        }

        private static Stream Encode(SKBitmap bitmap, float quality)
        {
            var stream = new MemoryStream();
            bitmap.Encode(stream, SKEncodedImageFormat.Jpeg, (int)(quality * 100));
            stream.Position = 0;
            return stream;
        }
    }
}
