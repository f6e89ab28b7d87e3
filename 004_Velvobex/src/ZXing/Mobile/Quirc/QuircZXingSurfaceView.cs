/*
 * An Android SurfaceView that shows the camera preview and runs scanning through IScannerView. It
 * registers itself for its surface's callbacks. Creating, changing and destroying the surface set
 * up, refresh and shut down the camera, each after the permission request task completes. The
 * analyzer is created on first use from the current ScanningOptions: ZBarCameraAnalyzer when
 * extended options ask for zbar, otherwise ZXingCameraAnalyzer. StartScanning forwards found
 * barcodes to a callback and resumes analysis.
 */
using System;

using Android.Content;
using Android.Views;
using Android.Graphics;

using ZXing.Mobile.Quirc.CameraAccess;
using ZXing.Net.Mobile.Android;
using Velvobex.Portable.UI.Services.ZXingOptions;

namespace ZXing.Mobile.Quirc
{
	public class QuircZXingSurfaceView : SurfaceView, ISurfaceHolderCallback, IScannerView
	{
		BaseCameraAnalyzer _cameraAnalyzer;
		Action<ZXing.Result> _scanResultCallback;
		bool _barcodeHandlerAttached;

		public QuircZXingSurfaceView(Context context, MobileBarcodeScanningOptions options) : base(context)
		{
			ScanningOptions = options ?? new MobileBarcodeScanningOptions();
			Init();
		}

		/// <summary>
		/// This constructor does not set ScanningOptions.
		/// </summary>
		protected QuircZXingSurfaceView(IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer): base(javaReference, transfer)
		{
			Init();
		}

		void Init()
		{
			Holder.AddCallback(this);
			Holder.SetType (SurfaceType.PushBuffers);
		}

		public async void SurfaceCreated(ISurfaceHolder holder)
		{
		    // Awaiting the permission task keeps the camera from being opened before the
		    // permission request finishes.
		    await PermissionsHandler.PermissionRequestTask;

            CameraAnalyzer.SetupCamera();
		}

		public async void SurfaceChanged(ISurfaceHolder holder, Format format, int wx, int hx)
		{
			await PermissionsHandler.PermissionRequestTask;

            CameraAnalyzer.RefreshCamera();
		}

		public async void SurfaceDestroyed(ISurfaceHolder holder)
		{
			await PermissionsHandler.PermissionRequestTask;

            CameraAnalyzer.ShutdownCamera();
		}

		/// <summary>
		/// Returning true on Down makes the view receive the matching Up, which focuses at the
		/// touch point.
		/// </summary>
		public override bool OnTouchEvent(MotionEvent e)
		{
		    bool result = base.OnTouchEvent(e);
                
			switch (e.Action)
			{
				case MotionEventActions.Down:
					return true;
				case MotionEventActions.Up:
					float x = e.GetX();
					float y = e.GetY();

                    // Focus
					this.AutoFocus((int)x, (int)y);
					break;
			}
			return result;
		}

		public void AutoFocus()
		{
			this.CameraAnalyzer.AutoFocus();
		}

		public void AutoFocus(int x, int y)
		{
			this.CameraAnalyzer.AutoFocus(x, y);
		}

		public void StartScanning(Action<ZXing.Result> scanResultCallback, MobileBarcodeScanningOptions options = null)
		{
			// The new options reach the analyzer only if it has not been created yet, because an
			// existing analyzer keeps the options object it was built with.
			ScanningOptions = options ?? MobileBarcodeScanningOptions.Default;
			_scanResultCallback = scanResultCallback;
			// The flag makes sure only one forwarding handler is attached. The handler reads
			// _scanResultCallback when the event fires, so a later StartScanning just changes the
			// target.
			if (!_barcodeHandlerAttached)
			{
				CameraAnalyzer.BarcodeFound += (object sender, Result result) =>
				{
					_scanResultCallback?.Invoke(result);
				};
				_barcodeHandlerAttached = true;
			}
			CameraAnalyzer.ResumeAnalysis();
		}



        public void StopScanning()
        {
            // This shuts the camera down and removes the frame subscription, unlike PauseAnalysis.
            CameraAnalyzer.ShutdownCamera();
        }

        public void PauseAnalysis()
        {
            CameraAnalyzer.PauseAnalysis();
        }

        public void ResumeAnalysis()
        {
            CameraAnalyzer.ResumeAnalysis();
        }

        public void Torch(bool on)
		{
			if (on)
				CameraAnalyzer.Torch.TurnOn();
			else
				CameraAnalyzer.Torch.TurnOff();
		}

        public void ToggleTorch()
        {
            CameraAnalyzer.Torch.Toggle();
        }


        public MobileBarcodeScanningOptions ScanningOptions { get; private set; }

        public bool IsTorchOn
        {
            get { return CameraAnalyzer.Torch.IsEnabled; }
        }

        public bool IsAnalyzing
        {
            get { return CameraAnalyzer.IsAnalyzing; }
        }

        /// <summary>
        /// Any member that uses CameraAnalyzer, including the surface callbacks, may create it, so
        /// the options in effect at that first use pick the analyzer type.
        /// </summary>
        BaseCameraAnalyzer CameraAnalyzer
        {
            get
            {
                if (_cameraAnalyzer == null)
                {
                    var analyzerType = typeof(ZXingCameraAnalyzer);

                    var extended = ScanningOptions as MobileBarcodeScanningOptionsEx;
                    if (extended != null && extended.UseZbar)
                    {
                        analyzerType = typeof(ZBarCameraAnalyzer);
                    }

                    // CreateInstance uses the constructor that takes this view and the options,
                    // which both analyzer types declare.
                    _cameraAnalyzer = (BaseCameraAnalyzer)Activator.CreateInstance(analyzerType, this, ScanningOptions);
                }

                return _cameraAnalyzer;
            }
        }

        public bool HasTorch
        {
            get
            {
                return CameraAnalyzer.Torch.IsSupported;
            }
        }
	}
}
