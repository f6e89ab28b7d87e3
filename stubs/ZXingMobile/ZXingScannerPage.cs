// Stands in for ZXing.Net.Mobile.Forms (ZXingScannerPage): a scanner page whose camera frames are decoded by ZXing.Net.
using System.IO;
using SkiaSharp;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        private readonly MobileBarcodeScanningOptions _options;

        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            _options = options ?? new MobileBarcodeScanningOptions();
            // The camera: the path of an image file typed here is the frame the scanner sees.
            var camera = new Entry { Placeholder = "Image file" };
            camera.Completed += (s, e) => { if (File.Exists(camera.Text)) using (var frame = File.OpenRead(camera.Text)) ScanFrame(frame); };
            var grid = new Grid { Children = { camera } };
            if (customOverlay != null)
                grid.Children.Add(customOverlay);
            Content = grid;
        }

        public void ToggleTorch()
        {
        }

        public void AutoFocus()
        {
        }

        /// <summary>Decodes one camera frame (an encoded image) and reports a barcode found in it.</summary>
        public Result ScanFrame(Stream image)
        {
            // A frame with nothing readable in it is no barcode.
            using (var frame = SKBitmap.Decode(image))
            using (var bitmap = frame?.Copy(SKColorType.Bgra8888))
            {
                if (bitmap == null)
                    return null;
                var result = _options.BuildReader().Decode(new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
                if (result != null)
                    OnScanResult?.Invoke(result);
                return result;
            }
        }
    }
}
