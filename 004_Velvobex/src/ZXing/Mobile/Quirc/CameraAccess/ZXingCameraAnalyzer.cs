/*
 * Decodes with the managed ZXing.Net BarcodeReaderGeneric. The reader is built once, taking
 * settings only from the scanning options that are set. Each frame is cut to the same central crop
 * as the other analyzers. When the base class asks for rotation, the crop is copied out, turned a
 * quarter turn into a reused buffer and decoded as a new source with width and height swapped.
 */
using System;
using System.Collections.Generic;
using ApxLabs.FastAndroidCamera;

namespace ZXing.Mobile.Quirc.CameraAccess
{
    public class ZXingCameraAnalyzer : BaseCameraAnalyzer
    {
        /// <summary>
        /// These buffers are kept between frames and reallocated only when the crop size changes.
        /// </summary>
        private byte[] _matrix;
        private byte[] _rotatedMatrix;
        private BarcodeReaderGeneric<FastJavaByteArrayYUVLuminanceSource> _barcodeReader;


        public ZXingCameraAnalyzer(Android.Views.SurfaceView surfaceView, MobileBarcodeScanningOptions scanningOptions) : base(surfaceView, scanningOptions)
        {

        }

        protected override void InitBarcodeReader(int width, int height)
        {
            if (_barcodeReader != null)
                return;
            _barcodeReader = new BarcodeReaderGeneric<FastJavaByteArrayYUVLuminanceSource>();

            // Only options that have a value override the reader's defaults.
            if (ScanningOptions.TryHarder.HasValue)
                _barcodeReader.Options.TryHarder = ScanningOptions.TryHarder.Value;
            if (ScanningOptions.PureBarcode.HasValue)
                _barcodeReader.Options.PureBarcode = ScanningOptions.PureBarcode.Value;
            if (!string.IsNullOrEmpty(ScanningOptions.CharacterSet))
                _barcodeReader.Options.CharacterSet = ScanningOptions.CharacterSet;
            if (ScanningOptions.TryInverted.HasValue)
                _barcodeReader.TryInverted = ScanningOptions.TryInverted.Value;
            if (ScanningOptions.UseCode39ExtendedMode.HasValue)
                _barcodeReader.Options.UseCode39ExtendedMode = ScanningOptions.UseCode39ExtendedMode.Value;
            // A null or empty list leaves the reader's default formats in place.
            if (ScanningOptions.PossibleFormats != null && ScanningOptions.PossibleFormats.Count > 0)
            {
                _barcodeReader.Options.PossibleFormats = new List<BarcodeFormat>();

                foreach (var pf in ScanningOptions.PossibleFormats)
                    _barcodeReader.Options.PossibleFormats.Add(pf);
            }
        }

        protected override Result DecodeImage(FastJavaByteArray fastArray, int width, int height, bool rotate)
        {
            FastJavaByteArrayYUVLuminanceSource source =
                   new FastJavaByteArrayYUVLuminanceSource(fastArray, width, height, 0, 0, width, height);

            int height_side = height / 4;
            int width_side = width / 3;

            var cropped = source.crop(width_side, height_side, width_side, height_side * 2);

            if (rotate)
            {
                ((FastJavaByteArrayYUVLuminanceSource)cropped).CopyMatrix(ref _matrix);
                RotateCounterClockwise(_matrix, ref _rotatedMatrix, width_side, height_side * 2);

                // Width and height are swapped: a 426x360 crop becomes a source 360 wide and 426
                // high.
                var rotatedSource = new PlanarYUVLuminanceSource(_rotatedMatrix, height_side * 2, width_side, 0, 0, height_side * 2, width_side, false);

                cropped = rotatedSource;
            }

            var result = _barcodeReader.Decode(cropped);
            return result;
        }

        /// <summary>
        /// Source pixel (x, y) goes to target row x, column height-1-y. Example with width 3 and
        /// height 2: source (0,0) lands at index 1, and source (2,1) at index 2*2+2-1-1 = 4.
        /// </summary>
        void RotateCounterClockwise(byte[] source, ref byte[] target, int width, int height)
        {
            // A null target gives -1 here, so it is allocated on first use and again whenever the
            // length differs.
            if (source.Length != (target?.Length ?? -1))
            {
                target = new byte[source.Length];
            }

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    target[x * height + height - y - 1] = source[x + y * width];
                }
            }
        }
    }
}
