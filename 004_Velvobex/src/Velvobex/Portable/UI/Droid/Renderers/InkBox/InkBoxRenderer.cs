/*
 * Renders the InkBox control on Android as a SignaturePadView and puts two delegates on the
 * control: Clear, which empties the pad, and UnbindMethod, which turns the ink into compressed
 * image and thumbnail streams. The ink can be laid over a background image stream. Those streams
 * come from the camera service. Pen size and ink colour are copied to the pad when it is created
 * and again whenever either property changes. Detaching from an element resets both delegates,
 * while disposal resets only UnbindMethod. SignatureCanvasView and Stroke are small helpers: one
 * draws a single path, and the other keeps a path together with its paint.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Autofac;
using Velvobex.Model;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.UI.Droid.Renderers;
using Velvobex.Portable.UI.Droid.Services;
using Velvobex.Portable.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Xamarin.Forms.Color;

namespace Velvobex.Portable.UI.Droid.Renderers.InkBox
{
    using InkBox = Velvobex.Portable.UI.Controls.InkBox;

    /// <summary>
    /// Draws one path with one paint, both set through write-only properties, and draws nothing
    /// while the path is null or empty.
    /// </summary>
    class SignatureCanvasView : global::Android.Views.View
    {
        Path _currentPath;
        Paint _currentPaint;

        public SignatureCanvasView(Context context) : base(context)
        {
            Initialize();
        }

        public SignatureCanvasView(Context context, global::Android.Util.IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public SignatureCanvasView(Context context, global::Android.Util.IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        void Initialize()
        {
        }

        public Path Path
        {
            set { _currentPath = value; }
        }

        public Paint Paint
        {
            set { _currentPaint = value; }
        }

        protected override void OnDraw(Canvas canvas)
        {
            if (_currentPath == null || _currentPath.IsEmpty)
                return;
            canvas.DrawPath(_currentPath, _currentPaint);
        }

    }

    /// <summary>
    /// Copies the given path through the Path copy constructor and keeps the paint it should be
    /// drawn with.
    /// </summary>
    public class Stroke : Path
    {
        public Stroke(Path path, Paint paint) : base(path)
        {
            Paint = paint;
        }

        public Paint Paint { get; set; }
    }

    public class InkBoxRenderer : ViewRenderer
    {
        SignaturePadView _mainView;

        public InkBoxRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.View> e)
        {
            base.OnElementChanged(e);

            // Resetting the old element's delegates stops that control from reaching this
            // renderer's pad after the switch.
            if (e.OldElement != null)
            {
                var oldElement = (InkBox)e.OldElement;
                oldElement.UnbindMethod = default(Func<System.IO.Stream, Tuple<System.IO.Stream, System.IO.Stream>>);
                oldElement.Clear = default(Action);
            }

            if (e.NewElement == null)
                return;

            var inkBox = (InkBox)e.NewElement;
            // The pad fills its parent and takes its first stroke colour and width from the
            // control, and later changes arrive through OnElementPropertyChanged.
            _mainView = new SignaturePadView(Context)
            {
                LayoutParameters =
                    new global::Android.Widget.RelativeLayout.LayoutParams(LayoutParams.MatchParent,
                        LayoutParams.MatchParent),
                StrokeColor = inkBox.InkColor.ToAndroid(),
                StrokeWidth = Convert.ToSingle(inkBox.PenSize)
            };
            LayoutParameters = new global::Android.Widget.RelativeLayout.LayoutParams(LayoutParams.MatchParent,
                LayoutParams.MatchParent);

            // The closure reads the _mainView field when it runs, so it acts on whichever pad the
            // renderer holds at that moment.
            inkBox.Clear = (() =>
            {
                _mainView.Clear();
            });

            // Returns the file and thumbnail streams, and returns both as null when there is
            // neither ink nor a decodable background.
            Func<System.IO.Stream, Tuple<System.IO.Stream, System.IO.Stream>> unbindMethod = bg =>
            {
                // The camera service is resolved from the container each time the method runs.
                var cameraService = (CameraService)Bootstrapper.Container.Resolve<ICameraService>();

                // The ink is taken on a transparent background so it can sit over the background
                // image, and the bitmap is disposed when the using block ends.
                using (var bitmap = _mainView.GetImage(false, transparentBackground: true))
                {
                    // A decoded background decides the output size over the ink size; for example,
                    // ink of 800x600 on a 1600x1200 background gives 1600x1200.
                    Size bgSize = new Size();
                    if (bitmap != null)
                        bgSize = new Size(bitmap.Width, bitmap.Height);

                    Bitmap bgBitmap = null;
                    if (bg != null)
                    {
                        // Decoding starts at the stream's current position, so the stream is
                        // rewound in case it was read before.
                        bg.Position = 0;
                        bgBitmap = global::Android.Graphics.BitmapFactory.DecodeStream(bg);
                        if (bgBitmap != null)
                            bgSize = new Size(bgBitmap.Width, bgBitmap.Height);
                    }

                    if (bitmap == null && bgBitmap == null)
                        return new Tuple<System.IO.Stream, System.IO.Stream>(default(System.IO.Stream), default(System.IO.Stream));

                    System.IO.Stream file, thumbnail;
                    // With ink, bgBitmap is passed as the background layer under the ink. Without ink,
                    // the background alone becomes the image, and no separate background layer is
                    // passed. Quality is 0.8.
                    cameraService.CompressImageInternal(bitmap ?? bgBitmap, bitmap == null ? null : bgBitmap, (float)bgSize.Width, (float)bgSize.Height, 0.8f, inkBox.SquareThumbnail, out file, out thumbnail);

                    return new Tuple<System.IO.Stream, System.IO.Stream>(file, thumbnail);
                }
            };
            inkBox.UnbindMethod = unbindMethod;

            // Makes the pad the native view that this renderer shows.
            SetNativeControl(_mainView);
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Only PenSize and InkColor are passed on to the pad, and every other property change
            // is ignored here.
            if (e.PropertyName == nameof(InkBox.PenSize))
            {
                _mainView.StrokeWidth = Convert.ToSingle(((InkBox)Element).PenSize);
            }

            if (e.PropertyName == nameof(InkBox.InkColor))
            {
                _mainView.StrokeColor = ((InkBox)Element).InkColor.ToAndroid();
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing); 
            // Only UnbindMethod is reset here, while Clear stays on the element.
            if (disposing)
            {
                if (Element != null)
                {
                    var oldElement = (InkBox)Element;
                    oldElement.UnbindMethod = default(Func<System.IO.Stream, Tuple<System.IO.Stream, System.IO.Stream>>);
                }
                if (_mainView != null)
                {
                    _mainView.Dispose();
                }
            }
        }
    }
}
