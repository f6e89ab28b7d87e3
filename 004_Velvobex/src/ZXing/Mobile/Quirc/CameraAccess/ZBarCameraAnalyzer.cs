/*
 * Decodes barcodes through the zbar native library. InitBarcodeReader creates one scanner and one
 * greyscale image sized to the central crop, once. Each frame is cropped, the crop's bytes are
 * pinned and handed to the zbar image, the image is scanned, and only the first symbol's text
 * becomes the result. IsAnalyzing is checked between native steps, so a pause makes a running
 * decode return null early. The rotate flag is not used.
 */
using System;
using System.Runtime.InteropServices;

using ApxLabs.FastAndroidCamera;
using ZXing.Mobile.CameraAccess;
using ZXing.Common;
using System.Text;
using Android.Runtime;

namespace ZXing.Mobile.Quirc.CameraAccess
{
	public class ZBarCameraAnalyzer : BaseCameraAnalyzer
    {
        private readonly CameraController _cameraController;
        private readonly MobileBarcodeScanningOptions _scanningOptions;
        private readonly CameraEventsListener _cameraEventListener;

        private System.Threading.Tasks.Task _processingTask;
        private bool _wasScanned;

        private IntPtr? _barcodeReader;
        private IntPtr? _barcodeImage;

        private DateTime _lastPreviewAnalysis = DateTime.UtcNow;

		public ZBarCameraAnalyzer(Android.Views.SurfaceView surfaceView, MobileBarcodeScanningOptions scanningOptions) : base(surfaceView, scanningOptions)
        {
        }

        protected override void InitBarcodeReader(int width, int height)
        {
            if (_barcodeReader != null)
                return;

            _barcodeReader = zbar_image_scanner_create();
            zbar_image_scanner_set_config(_barcodeReader.Value, 0, 0, 0);
            zbar_image_scanner_set_config(_barcodeReader.Value, 64, 0, 1);

            _barcodeImage = zbar_image_create();
            // Y800 is the 8-bit single-plane grey format, matching the luminance-only crop.
            zbar_image_set_format(_barcodeImage.Value, fourcc('Y', '8', '0', '0'));

            int height_side = height / 4;
            int width_side = width / 3;
            // The image size is fixed here once; it must match the crop size that DecodeImage
            // computes, for example 426x360 for a 1280x720 preview.
            zbar_image_set_size(_barcodeImage.Value, width_side, height_side * 2);
        }

        protected override Result DecodeImage(FastJavaByteArray fastArray, int width, int height, bool rotate)
        {
            Result result = null;
            // Each IsAnalyzing check returns null without a result, so PauseAnalysis can stop the
            // work between native calls.
            if (!IsAnalyzing)
                return result;

            FastJavaByteArrayYUVLuminanceSource source =
                       new FastJavaByteArrayYUVLuminanceSource(fastArray, width, height, 0, 0, width, height);

            int height_side = height / 4;
            int width_side = width / 3;

            var cropped = source.crop(width_side, height_side, width_side, height_side * 2);

            var matrix = cropped.Matrix;
            // Pinning keeps the garbage collector from moving the array while zbar reads it
            // through a raw pointer; the finally block frees the pin.
            var pinnedCrop = GCHandle.Alloc(matrix, GCHandleType.Pinned);
            try
            {
            // Passing IntPtr.Zero as the cleanup handler gives zbar no callback for releasing the
            // buffer.
            zbar_image_set_data(_barcodeImage.Value, pinnedCrop.AddrOfPinnedObject(), matrix.Length, IntPtr.Zero);



            if (!IsAnalyzing)
                return result;

            // zbar_scan_image returns a negative value on error, and zero or the number of symbols
            // otherwise.
            if (zbar_scan_image(_barcodeReader.Value, _barcodeImage.Value) >= 0)
            {
                if (!IsAnalyzing)
                    return result;
                
                // When several symbols are found, only the first is used.
                var symbol = zbar_image_first_symbol(_barcodeImage.Value);
                if (symbol != IntPtr.Zero)
                {

                    if (!IsAnalyzing)
                        return result;
                    var data = zbar_symbol_get_data(symbol);
                    if (data != IntPtr.Zero)
                    {
                        if (!IsAnalyzing)
                            return result;

                        // Reads a null-terminated string from native memory owned by the zbar
                        // symbol.
                        var text = Marshal.PtrToStringAuto(data);
                        if (!string.IsNullOrWhiteSpace(text))
                            result = new Result(text, Encoding.UTF8.GetBytes(text), 8, new ResultPoint[0], BarcodeFormat.QR_CODE, DateTime.UtcNow.Ticks);
                    }
                }
            }
            }
            finally
            {
                pinnedCrop.Free();
            }
            return result;
        }

        /// <summary>
        /// Packs four characters with the first in the lowest byte: 'Y','8','0','0' gives 0x59 |
        /// 0x38&lt;&lt;8 | 0x30&lt;&lt;16 | 0x30&lt;&lt;24 = 0x30303859.
        /// </summary>
        private uint fourcc(char a, char b, char c, char d)
        {
            return ((uint)a) | ((uint)b) << 8 | ((uint)c) << 16 | ((uint)d) << 24;
        }

        [DllImport("zbarjni.so")]
        extern static IntPtr zbar_symbol_get_data(IntPtr ptr);

        [DllImport("zbarjni.so")]
        extern static IntPtr zbar_image_first_symbol(IntPtr ptr);

        [DllImport("zbarjni.so")]
        extern static IntPtr zbar_image_convert(IntPtr ptr, long format);

        [DllImport("zbarjni.so")]
        extern static int zbar_image_scanner_set_config(IntPtr ptr, int symbology, int config, int value);

        [DllImport("zbarjni.so")]
        extern static int zbar_image_destroy(IntPtr ptr);

        [DllImport("zbarjni.so")]
        extern static int zbar_image_scanner_destroy(IntPtr ptr);

        [DllImport("zbarjni.so")]
        extern static int zbar_scan_image(IntPtr scanner, IntPtr image);

        [DllImport("zbarjni.so")]
        extern static IntPtr zbar_image_scanner_create();

        [DllImport("zbarjni.so")]
        extern static IntPtr zbar_image_create();

        [DllImport("zbarjni.so")]
        extern static IntPtr zbar_image_set_format(IntPtr zbar, uint format);

        [DllImport("zbarjni.so")]
        extern static IntPtr zbar_image_set_size(IntPtr zbar, int width, int height);

        /// <summary>
        /// This overload marshals a managed array directly; DecodeImage uses the IntPtr overload
        /// below with the pinned address instead.
        /// </summary>
        [DllImport("zbarjni.so")]
        static extern IntPtr zbar_image_set_data(
           IntPtr zbar,
           [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U1, SizeParamIndex = 2)]
    byte[] data,
           Int64 data_byte_length,
           IntPtr cleanup_hndlr);

        [DllImport("zbarjni.so")]
        static extern IntPtr zbar_image_set_data(
           IntPtr zbar,
           IntPtr data,
           Int64 data_byte_length,
           IntPtr cleanup_hndlr);
    }
}
