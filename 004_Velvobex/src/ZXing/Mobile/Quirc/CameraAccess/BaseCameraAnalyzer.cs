/*
 * Connects an Android camera preview to a decoder that subclasses supply through InitBarcodeReader
 * and DecodeImage. The constructor builds an event listener, a CameraController driven by it, and
 * a Torch on the same controller. SetupCamera subscribes to preview frames and ShutdownCamera
 * unsubscribes, while PauseAnalysis and ResumeAnalysis only flip IsAnalyzing. Each frame must pass
 * CanAnalyzeFrame: analysis is on, no decode is running, and the configured delays have passed.
 * The frame is then decoded on a background task, which reads the preview size, lets the subclass
 * set up its reader and decode, disposes the frame and raises BarcodeFound on a hit.
 */
using System;
using System.Threading.Tasks;
using Android.Util;
using ApxLabs.FastAndroidCamera;
using ZXing.Mobile.CameraAccess;
using Camera = Android.Hardware.Camera;

namespace ZXing.Mobile.Quirc.CameraAccess
{
    public abstract class BaseCameraAnalyzer
    {
        private readonly CameraController _cameraController;
        private readonly MobileBarcodeScanningOptions _scanningOptions;
        private readonly CameraEventsListener _cameraEventListener;

        /// <summary>
        /// The running decode, if any; while it is unfinished, new frames are dropped, so at most
        /// one decode runs at a time.
        /// </summary>
        private Task _processingTask;
        /// <summary>
        /// Set after a successful decode and cleared when the next frame is accepted; together with
        /// _lastPreviewAnalysis it enforces DelayBetweenContinuousScans.
        /// </summary>
        private bool _wasScanned;
        private byte[] _matrix;
        private byte[] _rotatedMatrix;

        /// <summary>
        /// Raised from inside the background decode task, so handlers run off the UI thread.
        /// </summary>
        public event EventHandler<Result> BarcodeFound;

        public Torch Torch { get; private set; }
        /// <summary>
        /// Starts false, so frames are dropped after SetupCamera until ResumeAnalysis is called.
        /// </summary>
        public bool IsAnalyzing { get; private set; }

        protected MobileBarcodeScanningOptions ScanningOptions
        {
            get { return _scanningOptions; }
        }

        /// <summary>
        /// Called before every decode, so implementations return early once their reader exists.
        /// </summary>
        protected abstract void InitBarcodeReader(int width, int height);

        /// <summary>
        /// Returns null when nothing is found; the caller disposes fastArray right after this
        /// returns, so an implementation must not keep it.
        /// </summary>
        protected abstract Result DecodeImage(FastJavaByteArray fastArray, int width, int height, bool rotate);

        public BaseCameraAnalyzer(Android.Views.SurfaceView surfaceView, MobileBarcodeScanningOptions scanningOptions)
        {
            _scanningOptions = scanningOptions;
            _cameraEventListener = new CameraEventsListener();
            _cameraController = new CameraController(surfaceView, _cameraEventListener, scanningOptions);
            Torch = new Torch(_cameraController, surfaceView.Context);
        }

        public void PauseAnalysis()
        {
            IsAnalyzing = false;
        }

        public void ResumeAnalysis()
        {
            IsAnalyzing = true;
        }

        public void ShutdownCamera()
        {
            IsAnalyzing = false;

            // Unsubscribing before the camera stops means no new frame reaches the handler during
            // shutdown.
            _cameraEventListener.OnPreviewFrameReady -= HandleOnPreviewFrameReady;
            _cameraController.ShutdownCamera();
        }

        public void SetupCamera()
        {
            // Each call adds another subscription, so SetupCamera should not run twice without
            // ShutdownCamera in between.
            _cameraEventListener.OnPreviewFrameReady += HandleOnPreviewFrameReady;
            _cameraController.SetupCamera();
        }

        /// <summary>
        /// Camera errors during focus are swallowed, so callers never see a failure here.
        /// </summary>
        public void AutoFocus()
        {
            try
            {
                _cameraController.AutoFocus();
            }
            catch {
            }
        }

        public void AutoFocus(int x, int y)
        {
            try
            {
                _cameraController.AutoFocus(x, y);
            }
            catch
            {
            }
        }

        public void RefreshCamera()
        {
            try
            {
                _cameraController.RefreshCamera();
            }
            catch {
            }

        }

        /// <summary>
        /// Example: with DelayBetweenAnalyzingFrames at 150 and the last accepted frame 100 ms ago,
        /// the frame is dropped; if that frame found a code and DelayBetweenContinuousScans is
        /// 1000, frames keep being dropped until 1000 ms have passed since it was accepted.
        /// </summary>
        private bool CanAnalyzeFrame
        {
            get
            {
                //If we're not actively analyzing, don't process the frame
                if (!IsAnalyzing)
                    return false;

                //If we're already processing a frame, skip this one
                if (_processingTask != null && !_processingTask.IsCompleted)
                    return false;

                //Only look for a new barcode after the configured delay
                var msSinceLastPreview = DateTime.UtcNow - _lastPreviewAnalysis;

                if (msSinceLastPreview.TotalMilliseconds < _scanningOptions.DelayBetweenAnalyzingFrames)
                    return false;

                //Are we delaying between scans?
                if (_wasScanned && msSinceLastPreview.TotalMilliseconds < _scanningOptions.DelayBetweenContinuousScans)
                    return false;

                return true;
            }
        }

        
        private void HandleOnPreviewFrameReady (object sender, FastJavaByteArray fastArray)
        {
            if (!CanAnalyzeFrame)
                return;

            _wasScanned = false;
            // The time is taken when the frame is accepted, not when decoding ends, so both delays
            // count from the start of the previous decode.
            _lastPreviewAnalysis = DateTime.UtcNow;

            // Exceptions from DecodeFrame are written to the console inside the task; the
            // continuation logs only if the task itself ends faulted.
            _processingTask = Task.Run(() => {

                try
                {
					DecodeFrame(fastArray);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            })
            .ContinueWith((task) =>
            {

                if (task.IsFaulted)
                    Log.Debug (MobileBarcodeScanner.TAG, "DecodeFrame exception occurs");

            }, TaskContinuationOptions.OnlyOnFaulted);
        }


        /// <summary>
        /// Starts at construction time, so even the first frame waits DelayBetweenAnalyzingFrames
        /// from then.
        /// </summary>
        DateTime _lastPreviewAnalysis = DateTime.UtcNow;

        void DecodeFrame (FastJavaByteArray fastArray)
        {
            //Decode Frame
            var cameraParameters = _cameraController.Camera.GetParameters();
            // The preview size is read from the camera parameters on every frame rather than
            // cached.
            var width = cameraParameters.PreviewSize.Width;
            var height = cameraParameters.PreviewSize.Height;

            InitBarcodeReader(width, height);

                
            // Only a display orientation of 90 or 270 degrees asks the decoder to rotate; 0 and
            // 180 leave the frame as it is.
            var rotate = false;
            var degrees = _cameraController.LastCameraDisplayOrientationDegree;
            switch (degrees)
            {
                case 90:
                case 270:
                    rotate = true;
                    break;
            }

            Result result = null;

            var decodeTime = PerformanceCounter.Start();

            try
            {
                result = DecodeImage(fastArray, width, height, rotate);
            }
            finally
            {
                //Must do this to prevent lag after camera stops
                fastArray.Dispose();
                // The disposal in finally happens even when DecodeImage throws.
                fastArray = null;
            }

            PerformanceCounter.Stop(decodeTime, "Decode Time: {0} ms ("+ "width: " + width + ", height: " + height + ", degrees: " + degrees + ", rotate: " + rotate + ")");


            if (result != null)
            {
                Log.Debug(MobileBarcodeScanner.TAG, "Barcode Found: " + result.Text);
                _wasScanned = true;
                BarcodeFound?.Invoke(this, result);
            }
        }
    }
}
