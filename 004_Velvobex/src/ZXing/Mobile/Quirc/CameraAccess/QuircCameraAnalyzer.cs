/*
 * Decodes QR codes with a native library called through P/Invoke. The native reader is created
 * once and sized to a fixed central crop of the preview. Each frame is cut to that crop, and the
 * crop, the JNI environment and the reader go to velvobex_quirc_process. A returned Java byte
 * array becomes text in an encoding guessed from the bytes. The rotate flag is not used.
 */
using System;
using ApxLabs.FastAndroidCamera;
using ZXing.Mobile.CameraAccess;
using Android.Runtime;
using System.Runtime.InteropServices;
using ZXing.Common;
using System.Text;

namespace ZXing.Mobile.Quirc.CameraAccess
{
    public class QuircCameraAnalyzer : BaseCameraAnalyzer
    {
        private IntPtr? _barcodeReader;

        public QuircCameraAnalyzer(Android.Views.SurfaceView surfaceView, MobileBarcodeScanningOptions scanningOptions) : base(surfaceView, scanningOptions)
        {
        }

        protected override void InitBarcodeReader(int width, int height)
        {
            // The handle is created only once; later calls keep the first size even if the preview
            // size changes.
            if (_barcodeReader != null)
                return;

            _barcodeReader = velvobex_quirc_new();

            // Example: a 1280x720 preview gives width_side 426 and height_side 180, so the reader
            // is sized 426x360. DecodeImage must crop to the same size.
            int height_side = height / 4;
            int width_side = width / 3;

            velvobex_quirc_resize(_barcodeReader.Value, width_side, height_side * 2);
        }

        protected override Result DecodeImage(FastJavaByteArray fastArray, int width, int height, bool rotate)
        {
            Result result = null;
            FastJavaByteArrayYUVLuminanceSource source =
                   new FastJavaByteArrayYUVLuminanceSource(fastArray, width, height, 0, 0, width, height);

            int height_side = height / 4;
            int width_side = width / 3;

            // Takes the middle third across and the middle half down: for 1280x720, a 426x360
            // region starting at (426, 180).
            var cropped = source.crop(width_side, height_side, width_side, height_side * 2);

            var results = velvobex_quirc_process(JNIEnv.Handle, _barcodeReader.Value, width_side, height_side * 2, cropped.Matrix);
            // A zero pointer means the native side decoded nothing, and the method returns null.
            if (results != IntPtr.Zero)
            {
                // TransferLocalRef passes ownership of the JNI local reference to this call.
                var array = (byte[])JNIEnv.GetArray(results, JniHandleOwnership.TransferLocalRef, typeof(byte));
                if (array != null && array.Length > 0)
                {
                    Encoding encoder;
                    try
                    {
                        encoder = Encoding.GetEncoding(StringUtils.guessEncoding(array, null));
                    }
                    catch
                    {
                        // An encoding name that cannot be guessed or resolved falls back to UTF-8.
                        encoder = Encoding.UTF8;
                    }
                    string text = encoder.GetString(array, 0, array.Length);
                    text = text.Replace("\0", "").Trim(); // The decoded text may carry null characters; remove them.
                    if (!string.IsNullOrWhiteSpace(text))
                        result = new Result(text, array, 8, new ResultPoint[0], BarcodeFormat.QR_CODE, DateTime.UtcNow.Ticks);
                }
            }

            return result;
        }


        [DllImport("Velvobex_Portable_Quirc_Droid.so")]
        extern static IntPtr velvobex_quirc_new();

        [DllImport("Velvobex_Portable_Quirc_Droid.so")]
        extern static void velvobex_quirc_resize(IntPtr qr, int width, int height);

        [DllImport("Velvobex_Portable_Quirc_Droid.so")]
        extern static void velvobex_quirc_destroy(IntPtr qr);

        [DllImport("Velvobex_Portable_Quirc_Droid.so")]
        extern static IntPtr velvobex_quirc_process(IntPtr jniEnv, IntPtr qr, int width, int height, byte[] data);
    }
}
