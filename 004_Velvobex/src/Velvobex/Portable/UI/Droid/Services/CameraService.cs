/*
 * Implements the Android side of the camera service's image hooks: correcting photo orientation
 * through the media plugin, and decoding, shrinking and re-encoding pictures as JPEG together with
 * a thumbnail. CompressImage decodes twice, once for bounds only and once with a sample size, and
 * CompressImageInternal draws a picture over an optional background before fitting it to a size.
 * Both paths end in CreateCompressedPictureStreams, which writes the full JPEG first and then
 * hands the same bitmap to CreateThumbnailStreamFromBitmap. CreateThumbnail also uses that method.
 * Every stream produced here is a MemoryStream rewound to position 0. Compression and
 * ThumbnailSize come from the base class.
 */
using Android.Content.Res;
using Android.Graphics;
using Android.Hardware;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Velvobex.Portable.Database;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.UI.Services;
using Plugin.Media;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Math = System.Math;

namespace Velvobex.Portable.UI.Droid.Services
{
    public class CameraService : CameraServiceBase
    {
        public CameraService(IConfigurationRepository configurationRepository)
            : base(configurationRepository)
        {
            
        }

        protected override async Task FixOrientation(FileResult picture, int maxWidthHeight)
        {
            // When the plugin's current implementation is not the Android MediaImplementation, the
            // picture is left as it is and the method returns without error.
            if (!(CrossMedia.Current is MediaImplementation mediaImplementation))
            {
                return;
            }

            var exifInterface = new ExifInterface(picture.FullPath);
            // Compression is a fraction that is scaled to a percentage quality, so 0.8 becomes 80.
            // The EXIF data read from the same path is passed along so the plugin can rotate the
            // image.
            var cameraOptions = (new Plugin.Media.Abstractions.StoreCameraMediaOptions() { RotateImage = true, MaxWidthHeight = maxWidthHeight, PhotoSize = Plugin.Media.Abstractions.PhotoSize.MaxWidthHeight, CompressionQuality = Convert.ToInt32(Compression * 100) });
            await mediaImplementation.FixOrientationAndResizeAsync(picture.FullPath, cameraOptions, exifInterface).ConfigureAwait(false);
        }

        protected override Stream CreateThumbnail(Stream image, bool isSquaredThumbnail)
        {
            OutputDiagnostics("bytes received for thumbnail", image.Length);
            using (BitmapFactory.Options options = new BitmapFactory.Options())
            {
                // A sample size of 1 decodes at full resolution, because the thumbnail is scaled
                // afterwards and not during decoding.
                options.InSampleSize = 1;
                options.InJustDecodeBounds = false;

                // Decoding starts at the stream's current position, so the stream is rewound to
                // make sure the whole image is read.
                image.Seek(0, SeekOrigin.Begin);
                using (Bitmap sourceImage = BitmapFactory.DecodeStream(image, null, options))
                {
                    // The returned stream is a separate MemoryStream, so it stays usable after the
                    // source bitmap is disposed at the end of this block.
                    var thumbnailStream = CreateThumbnailStreamFromBitmap(sourceImage, isSquaredThumbnail);
                    OutputDiagnostics("bytes created after thumbnail", thumbnailStream.Length);

                    return thumbnailStream;
                }
            }
        }

        protected override PictureBinaryHolders CompressImage(Stream image, float maxWidth, float maxHeight, float compression, bool squareThumbnail)
        {
            var result = new PictureBinaryHolders();
            OutputDiagnostics("bytes received for recompress", image.Length);
            long length = 0;
            using (BitmapFactory.Options options = new BitmapFactory.Options())
            {
                // In a bounds-only pass the decoder only fills OutWidth and OutHeight and returns
                // no bitmap. A using on that null result is allowed.
                options.InJustDecodeBounds = true;
                image.Position = 0;
                using (Bitmap sourceImage = BitmapFactory.DecodeStream(image, null, options))
                {
                    // Gives the integer shrink factor that brings both sides within the limits.
                    // For example, 4000x3000 with limits of 1024x768 gives ratios of about 3.9 on
                    // each side, which round up to 4, so the image decodes at about 1000x750. The
                    // ratio is below 1 only when it is zero or negative, as when the bounds are
                    // not read, and that case falls back to 1.
                    double sampleContent = Math.Ceiling(Math.Max(options.OutWidth / maxWidth, options.OutHeight / maxHeight));
                    options.InSampleSize = sampleContent < 1 ? 1 : Convert.ToInt32(sampleContent);
                    options.InJustDecodeBounds = false;

                    // The bounds pass has already consumed the stream, so it is rewound before the
                    // real decode.
                    image.Seek(0, SeekOrigin.Begin);
                    using (Bitmap scaledImage = BitmapFactory.DecodeStream(image, null, options))
                    {
                        // The scaled bitmap is compressed as decoded. It is reduced only by the
                        // sample factor and is not resized to the exact limits.
                        CreateCompressedPictureStreams(scaledImage, out var standardImage, out var thumbnailImage, compression, squareThumbnail);

                        result.PictureHolder = new EntityBinaryHolder(standardImage);
                        // Each length is read before Dispose, because a disposed MemoryStream
                        // throws on Length.
                        length = standardImage.Length;
                        standardImage.Dispose();

                        result.ThumbnailHolder = new EntityBinaryHolder(thumbnailImage);
                        length += thumbnailImage.Length;
                        thumbnailImage.Dispose();

                    }
                }
            }
            // Reports the combined size of the picture and the thumbnail.
            OutputDiagnostics("bytes created after recompress", length);

            return result;
        }

        protected override bool SaveMetaData => true;
        protected override bool KeepThread => false;

        /// <summary>
        /// Draws sourceImage over bgImage on a white canvas and then compresses the result. When
        /// bgImage is present, its size sets the canvas size and the bitmap format.
        /// </summary>
        internal void CompressImageInternal(Bitmap sourceImage, Bitmap bgImage, float maxWidth, float maxHeight, float compression, bool squareThumbnail, out Stream standardImage, out Stream thumbnailImage)
        {
            System.Drawing.SizeF actualSize = bgImage is null ? new System.Drawing.SizeF(sourceImage.Width, sourceImage.Height) : new System.Drawing.SizeF(bgImage.Width, bgImage.Height);
            // A NaN limit means that axis is not constrained, so it takes the current size.
            if (float.IsNaN(maxWidth))
            {
                maxWidth = actualSize.Width;
            }
            if (float.IsNaN(maxHeight))
            {
                maxHeight = actualSize.Height;
            }
            // Height is fitted first and width second, and each step keeps the aspect ratio. For
            // example, 2000x1000 with maxWidth 800 and a NaN height skips the height step, and the
            // width step then gives 800x400. The width check runs after the height step because
            // that result can still be too wide.
            if (maxHeight < actualSize.Height)
            {
                actualSize.Width *= maxHeight / actualSize.Height;
                actualSize.Height = maxHeight;
            }
            if (maxWidth < actualSize.Width)
            {
                actualSize.Height *= maxWidth / actualSize.Width;
                actualSize.Width = maxWidth;
            }
            using (Bitmap.Config sourceConfig = bgImage is null ? sourceImage.GetConfig() : bgImage.GetConfig())
            using (Bitmap newImage = Bitmap.CreateBitmap((int)actualSize.Width, (int)actualSize.Height, sourceConfig))
            using (Canvas canvas = new Canvas(newImage))
            using (Paint paint = new Paint(PaintFlags.FilterBitmap))
            {
                Rect actualRect = new Rect(0, 0, (int)actualSize.Width, (int)actualSize.Height);
                // An opaque white fill means transparent areas come out white in the JPEG, since
                // JPEG has no alpha.
                canvas.DrawARGB(255, 255, 255, 255);
                if (bgImage != null)
                {
                    canvas.DrawBitmap(bgImage, null, actualRect, paint);
                }
                // Both bitmaps are stretched to fill the same rectangle, and the source is drawn
                // on top.
                canvas.DrawBitmap(sourceImage, null, actualRect, paint);

                CreateCompressedPictureStreams(newImage, out standardImage, out thumbnailImage, compression, squareThumbnail);
            }
        }


        private void CreateCompressedPictureStreams(Bitmap source, out Stream standardImage, out Stream thumbnailImage, double compression, bool isSquaredThumbnail = true)
        {
            standardImage = new MemoryStream();
            // The fraction is truncated to an integer quality, so 0.5 gives 50.
            source.Compress(Bitmap.CompressFormat.Jpeg, (int)(compression * 100), standardImage);
            standardImage.Position = 0;
            // The full image is compressed before the thumbnail is made, because a squared
            // thumbnail recycles the source bitmap.
            thumbnailImage = CreateThumbnailStreamFromBitmap(source, isSquaredThumbnail);
        }

        private Stream CreateThumbnailStreamFromBitmap(Bitmap source, bool isSquaredThumbnail)
        {
            System.Drawing.Size thumbnailSize = new System.Drawing.Size(ThumbnailSize, ThumbnailSize);
            if (!isSquaredThumbnail)
            {
                // Keeps the aspect ratio inside a box of ThumbnailSize. With a size of 200, a
                // 4000x3000 source gives 200x150 and a 3000x4000 source gives 150x200. Integer
                // division truncates the result.
                if (source.Width > source.Height)
                {
                    thumbnailSize.Height = source.Height * thumbnailSize.Width / source.Width;

                }
                else
                {
                    thumbnailSize.Width = source.Width * thumbnailSize.Height / source.Height;

                }
            }
            MemoryStream thumbnailStream = new MemoryStream();
            // A squared thumbnail is center-cropped by ExtractThumbnail, which recycles the input.
            // Otherwise the bitmap is scaled with filtering.
            using (Bitmap thumbnailMap = isSquaredThumbnail ? ThumbnailUtils.ExtractThumbnail(source, thumbnailSize.Width, thumbnailSize.Height, ThumnailExtractOptions.RecycleInput) : Bitmap.CreateScaledBitmap(source, thumbnailSize.Width, thumbnailSize.Height, true))
            {
                // Thumbnails always use quality 92, whatever compression value was passed in.
                thumbnailMap.Compress(Bitmap.CompressFormat.Jpeg, 92, thumbnailStream);
            }
            thumbnailStream.Position = 0;
            return thumbnailStream;
        }
    }
}
