/*
 * A touch-driven image viewer that draws a decoded bitmap on a SkiaSharp canvas, fitted to the
 * surface and then zoomed and panned by the user, with coloured SVG marker icons from layered
 * point collections drawn on top. The Image bytes are recorded once into an SKPicture. Each paint
 * rebuilds the image-to-surface matrix and keeps it in fields, so the touch, pan and pinch
 * handlers can map screen input back into image coordinates through its inverse. A raw touch is
 * stored and hit-tested first; the tap, pan and pinch recognizers then act on that stored point,
 * selected marker or view offset, depending on Mode. Any change to the bound properties, to the
 * layer collection or to a layer's points only invalidates the surface, and the next paint redraws
 * everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Velvobex.Portable.UI.Controls.ImageViewer.Models;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Svg.Skia;

using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls.ImageViewer
{
    public class MobImageViewer : Frame
    {
        /// <summary>
        /// X and Y are the pan offset in surface pixels, applied after the fit and zoom scaling;
        /// changes only trigger a repaint.
        /// </summary>
        public static readonly BindableProperty XProperty = BindableProperty.Create("X", typeof(float), typeof(MobImageViewer), 0.0f, BindingMode.TwoWay, propertyChanged: OnPositionChanged);
        public static readonly BindableProperty YProperty = BindableProperty.Create("Y", typeof(float), typeof(MobImageViewer), 0.0f, BindingMode.TwoWay, propertyChanged: OnPositionChanged);
        public static readonly BindableProperty IconScaleProperty = BindableProperty.Create("IconScale", typeof(float), typeof(MobImageViewer), 0.5f, BindingMode.TwoWay, propertyChanged: OnIconScaleChanged);
        public static readonly BindableProperty AlternateIconScaleProperty = BindableProperty.Create("AlternateIconScale", typeof(float), typeof(MobImageViewer), 0.25f, BindingMode.TwoWay, propertyChanged: OnIconScaleChanged);
        /// <summary>
        /// User zoom multiplier on top of the fit-to-surface scale; 1 shows the whole image fitted
        /// and centred.
        /// </summary>
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create("Scale", typeof(float), typeof(MobImageViewer), 1.0f, BindingMode.TwoWay, propertyChanged: OnPositionChanged);
        public static readonly BindableProperty ScaleIconsProperty = BindableProperty.Create("ScaleIcons", typeof(bool), typeof(MobImageViewer), true, BindingMode.TwoWay, propertyChanged: OnPositionChanged);
        public static readonly BindableProperty ShowCrossHairsProperty = BindableProperty.Create("ShowCrossHairs", typeof(bool), typeof(MobImageViewer), true, BindingMode.TwoWay, propertyChanged: OnPositionChanged);
        /// <summary>
        /// A change only repaints; painting reads each layer's Visible flag, not this array.
        /// </summary>
        public static readonly BindableProperty ShowLayersProperty = BindableProperty.Create("ShowLayers", typeof(int[]), typeof(MobImageViewer), new int[] { }, BindingMode.TwoWay, propertyChanged: OnShowLayersChanged);
        /// <summary>
        /// Layer, Color, Icon and Mode have no change callback; they are read when a marker is
        /// added or a pan starts.
        /// </summary>
        public static readonly BindableProperty LayerProperty = BindableProperty.Create("Layer", typeof(int), typeof(MobImageViewer), 0, BindingMode.TwoWay);
        public static readonly BindableProperty ColorProperty = BindableProperty.Create("Color", typeof(string), typeof(MobImageViewer), "#000000", BindingMode.TwoWay);
        public static readonly BindableProperty IconProperty = BindableProperty.Create("Icon", typeof(string), typeof(MobImageViewer), "location-dot", BindingMode.TwoWay);
        public static readonly BindableProperty ModeProperty = BindableProperty.Create("Mode", typeof(Mode), typeof(MobImageViewer), Mode.Icon, BindingMode.TwoWay);
        public static readonly BindableProperty ImageProperty = BindableProperty.Create("Image", typeof(byte[]), typeof(MobImageViewer), null, BindingMode.TwoWay, null, OnImageChanged);
        /// <summary>
        /// defaultValueCreator gives each viewer its own collection, rather than one default shared
        /// by every instance.
        /// </summary>
        public static readonly BindableProperty LayersProperty = BindableProperty.Create("Layers", typeof(ImageLayerCollection), typeof(MobImageViewer), null, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnLayersCollectionChanged, defaultValueCreator: bindable => new ImageLayerCollection());


        public bool ScaleIcons
        {
            get => (bool)GetValue(ScaleIconsProperty);
            set => SetValue(ScaleIconsProperty, value);
        }

        public bool ShowCrossHairs
        {
            get => (bool)GetValue(ShowCrossHairsProperty);
            set => SetValue(ShowCrossHairsProperty, value);
        }

        public float X
        {
            get => (float)GetValue(XProperty);
            set => SetValue(XProperty, value);
        }

        public float Y

        {
            get => (float)GetValue(YProperty);
            set => SetValue(YProperty, value);
        }

        public float Scale
        {
            get => (float)GetValue(ScaleProperty);
            set => SetValue(ScaleProperty, value);
        }

        public float IconScale

        {
            get => (float)GetValue(IconScaleProperty);
            set => SetValue(IconScaleProperty, value);
        }

        public float AlternateIconScale
        {
            get => (float)GetValue(AlternateIconScaleProperty);
            set => SetValue(AlternateIconScaleProperty, value);
        }

        public string Icon
        {
            get => (string)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public string Color
        {
            get => (string)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public int Layer
        {
            get => (int)GetValue(LayerProperty);
            set => SetValue(LayerProperty, value);
        }

        public Mode Mode
        {
            get => (Mode)GetValue(ModeProperty);
            set => SetValue(ModeProperty, value);
        }

        public int[] ShowLayers
        {
            get => (int[])GetValue(ShowLayersProperty);
            set => SetValue(ShowLayersProperty, value);
        }

        public byte[] Image
        {
            get => (byte[])GetValue(ImageProperty);
            set => SetValue(ImageProperty, value);
        }

        public ImageLayerCollection Layers
        {
            get => (ImageLayerCollection)GetValue(LayersProperty);
            set => SetValue(LayersProperty, value);
        }

        /// <summary>
        /// _canvasView is the only content of the frame; all drawing and touch input go through it.
        /// </summary>
        private readonly SKCanvasView _canvasView = new SKCanvasView();

        private SKPicture _image;
        /// <summary>
        /// Set during paint to the image-to-surface transform without user zoom or pan; the pinch
        /// handler measures the pinch point against its translation.
        /// </summary>
        private SKMatrix _canvasTranslateMatrix;
        /// <summary>
        /// Full image-to-surface transform including zoom and pan, set during paint; its inverse
        /// maps touches and drags into image units.
        /// </summary>
        private SKMatrix _canvasTransformationMatrix;
        /// <summary>
        /// Gesture start values; their meaning depends on the mode (see MoveOrDraw).
        /// </summary>
        private float _xGestureStart;
        private float _yGestureStart;
        /// <summary>
        /// Last touch in image coordinates; SKPoint.Empty means the touch hit a marker and a tap
        /// must not add one.
        /// </summary>
        private SKPoint _clickedPoint;
        private ImagePoint _selectedPoint;
        /// <summary>
        /// Rendered icons keyed by sprite and symbol, so each SVG symbol is parsed once.
        /// </summary>
        private Dictionary<string, SKPicture> _iconCache = new Dictionary<string, SKPicture>();
        /// <summary>
        /// Freehand path in image coordinates; it is replaced on each new draw gesture and
        /// repainted until then.
        /// </summary>
        private SKPath path;


        public MobImageViewer()
        {
            Padding = 0d;
            Content = _canvasView;
            // Touch events must be enabled for StorePoint to receive raw touches, which give the
            // image-space location the gestures use.
            _canvasView.EnableTouchEvents = true;
            _canvasView.PaintSurface += CanvasViewOnPaintSurface;
            _canvasView.Touch += StorePoint;

            InitializeGestures();

            // The Layers default is created per viewer by the BindableProperty, so a viewer that
            // never sets Layers gets its own collection.
            Layers.CollectionChanged += OnLayersCollectionChanged;
            foreach (var layer in Layers)
            {
                layer.Points.CollectionChanged += OnPointsCollectionChanged;
            }
        }

        /// <summary>
        /// Moves the layer and per-layer point subscriptions from the old collection to the new
        /// one, so edits to a collection that was replaced no longer repaint this viewer.
        /// </summary>
        private static void OnLayersCollectionChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var oldCollection = oldValue as ImageLayerCollection;
            if (oldCollection != null)
            {
                oldCollection.CollectionChanged -= ((MobImageViewer)bindable).OnLayersCollectionChanged;
                foreach (var layer in oldCollection)
                {
                    layer.Points.CollectionChanged -= ((MobImageViewer)bindable).OnPointsCollectionChanged;
                }
            }

            var newCollection = newValue as ImageLayerCollection;
            if (newCollection != null)
            {
                newCollection.CollectionChanged += ((MobImageViewer)bindable).OnLayersCollectionChanged;
                foreach (var layer in newCollection)
                {
                    layer.Points.CollectionChanged += ((MobImageViewer)bindable).OnPointsCollectionChanged;
                }
            }

            ((MobImageViewer)bindable)?.Refresh();
        }
        /// <summary>
        /// Only Add and Remove change the per-layer point subscriptions; any other action just
        /// repaints.
        /// </summary>
        private void OnLayersCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Subscribe to the CollectionChanged event of the new layer's points collection
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (var newItem in e.NewItems)
                {
                    ((ImageLayer)newItem).Points.CollectionChanged += OnPointsCollectionChanged;
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (var oldItem in e.OldItems)
                {
                    ((ImageLayer)oldItem).Points.CollectionChanged -= OnPointsCollectionChanged;
                }
            }

            Refresh();
        }
        private void OnPointsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Refresh();
        }

        private static void OnShowLayersChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((MobImageViewer)bindable).Refresh();
        }
        private static void OnImageChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((MobImageViewer)bindable).LoadImage((byte[])newValue);
        }
        private static void OnPositionChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((MobImageViewer)bindable).Refresh();
        }

        /// <summary>
        /// Copies both scales into the layer collection so it holds the same values as the viewer,
        /// then repaints.
        /// </summary>
        private static void OnIconScaleChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var viewer = (MobImageViewer)bindable;
            viewer.Layers.IconScale = viewer.IconScale;
            viewer.Layers.AlternateIconScale = viewer.AlternateIconScale;
            viewer.Refresh();
        }

        private static void OnPointsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((MobImageViewer)bindable).Refresh();
        }

        /// <summary>
        /// Only schedules a repaint; PaintSurface does the actual drawing.
        /// </summary>
        private void Refresh()
        {
            _canvasView?.InvalidateSurface();
        }

        /// <summary>
        /// Bytes that are null or can't be decoded clear the image, and the next paint then draws
        /// nothing, markers included.
        /// </summary>
        private void LoadImage(byte[] image)
        {
            var bitmap = image == null ? null : SKBitmap.Decode(image);
            if (bitmap == null)
            {
                _image = null;
                Refresh();
                return;
            }


            // The bitmap is recorded into a picture whose cull rect is exactly the bitmap size;
            // painting uses that rect as the image dimensions.
            var recorder = new SKPictureRecorder();

            // everything is recorded to the 'canvas'
            var canvas = recorder.BeginRecording(new SKRect(0, 0, bitmap.Width, bitmap.Height));

            canvas.DrawBitmap(bitmap, 0, 0);


            // the picture recording is completed
            _image = recorder.EndRecording();

            Refresh();
        }

        /// <summary>
        /// With no visibility given the layer's flag is flipped; otherwise it is set to the given
        /// value.
        /// </summary>
        public void ToggleLayer(int index, bool? visibility = null)
        {
            Layers.GetLayer(index).Visible = visibility == null ? !Layers.GetLayer(index).Visible : (bool)visibility;
            Refresh();
        }

        public void ShowPopupMenu()
        {

        }

        /// <summary>
        /// Single tap adds a marker, double tap resets the view, pinch zooms and pan moves the
        /// view, moves the selected marker or draws.
        /// </summary>
        private void InitializeGestures()
        {
            var panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += MoveOrDraw;

            var zoomPinchGesture = new PinchGestureRecognizer();
            zoomPinchGesture.PinchUpdated += ZoomPicture;

            var clickGesture = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            clickGesture.Tapped += AddIcon;

            var doubleClickGesture = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
            doubleClickGesture.Tapped += ZoomToFit;

            _canvasView.GestureRecognizers.Add(zoomPinchGesture);
            _canvasView.GestureRecognizers.Add(doubleClickGesture);
            _canvasView.GestureRecognizers.Add(clickGesture);

            _canvasView.GestureRecognizers.Add(panGesture);
        }

        /// <summary>
        /// In Draw mode the drag extends a path. Otherwise it moves the selected marker if there is
        /// one, or else pans the view.
        /// </summary>
        private void MoveOrDraw(object sender, PanUpdatedEventArgs e)
        {
            if (Mode == Mode.Draw)
            {
                switch (e.StatusType)
                {
                    // _clickedPoint was already mapped into image units by StorePoint, so the path
                    // starts where the finger went down on the image.
                    case GestureStatus.Started:
                        // Gesture started, get the start point and begin creating the path
                        _xGestureStart = _clickedPoint.X;
                        _yGestureStart = _clickedPoint.Y;
                        path = new SKPath();
                        path.MoveTo(_clickedPoint.X, _clickedPoint.Y);
                        break;
                    case GestureStatus.Running:
                        // Gesture is running, update the path with new point and redraw the canvas
                        SKMatrix reverseTransformationMatrix;
                        if (!_canvasTransformationMatrix.TryInvert(out reverseTransformationMatrix)) return;
                        // The path extends from the touched image point by the drag, mapped into
                        // image units through the inverse matrix.
                        var drag = reverseTransformationMatrix.MapVector((float)e.TotalX, (float)e.TotalY);
                        // TotalX and TotalY are cumulative since the gesture started, so each
                        // point is the start point plus the whole drag so far.
                        path.LineTo(drag.X + _clickedPoint.X, drag.Y + _clickedPoint.Y);
                        _canvasView.InvalidateSurface();
                        break;
                    case GestureStatus.Completed:
                        break;
                }
            }
            else
            {
                switch (e.StatusType)
                {
                    case GestureStatus.Started:
                        // For a marker drag the start values hold the last seen drag total,
                        // beginning at zero; for a pan they hold the view offset at the start.
                        if (_selectedPoint != null)
                        {
                            _xGestureStart = 0;
                            _yGestureStart = 0;
                        }
                        else
                        {
                            _xGestureStart = X;
                            _yGestureStart = Y;
                        }
                        break;
                    case GestureStatus.Running:
                        if (_selectedPoint != null)
                        {
                            SKMatrix reverseTransformationMatrix;
                            if (!_canvasTransformationMatrix.TryInvert(out reverseTransformationMatrix)) return;
                            // Only the change since the last update is applied. For example,
                            // totals of 10 then 25 move the marker by 10 and then by 15 surface
                            // units, converted into image units.
                            var finalLocation = reverseTransformationMatrix.MapVector((float)e.TotalX - _xGestureStart, (float)e.TotalY - _yGestureStart);
                            _xGestureStart = (float)e.TotalX;
                            _yGestureStart = (float)e.TotalY;
                            UpdatePointProperties(_selectedPoint, finalLocation.X, finalLocation.Y);
                        }
                        else
                        {
                            // The pan is the offset at gesture start plus the total drag, so a
                            // drag of (30, -10) from X=100, Y=50 gives (130, 40).
                            UpdateImageProperties((float)e.TotalX + _xGestureStart, ((float)e.TotalY + _yGestureStart));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Each Running update multiplies Scale by e.Scale and shifts the offset so the image point
        /// under the pinch stays in place.
        /// </summary>
        private void ZoomPicture(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (e.Status == GestureStatus.Running)
            {
                // ScaleOrigin is a fraction of the view's size, so it is multiplied by Width and
                // Height to get a position.
                var pinchX = (float)(e.ScaleOrigin.X * Width);
                var pinchY = (float)(e.ScaleOrigin.Y * Height);
                var newScale = Scale * (float)e.Scale;

                // This always equals e.Scale; it is the zoom factor of this update alone.
                var scaleChange = newScale / Scale;

                var newX = (pinchX - _canvasTranslateMatrix.TransX);
                var newY = (pinchY - _canvasTranslateMatrix.TransY);

                // Keeps the pinch point fixed under the fingers: final = p - k*(p - X). For
                // example, p=100, X=20 and k=1.5 give 100 - 1.5*80 = -20.
                var finalX = newX - (scaleChange * (newX - X));
                var finalY = newY - (scaleChange * (newY - Y));

                UpdateImageProperties(finalX, finalY, newScale);
            }
        }

        /// <summary>
        /// Returns null when the sprite has no element whose id matches the symbol; such results
        /// are not cached, so the sprite is parsed again on every paint that needs that icon.
        /// </summary>
        private SKPicture GetSvgForIcon(string sprite, string symbol)
        {
            var key = sprite + "-" + symbol;

            if (_iconCache.ContainsKey(key))
            {
                return _iconCache[key];
            }

            using Stream stream = this.GetType().Assembly.GetManifestResourceStream($"Velvobex.Portable.UI.Controls.ImageViewer.sprites.{sprite}.svg");
            // The first child node of the matching element is taken as the icon's markup, then
            // wrapped in a bare svg root so Svg.Skia can render it on its own.
            var content = XDocument.Load(stream).Descendants()
                .FirstOrDefault(e => e.Attribute("id")?.Value == symbol)?.FirstNode.ToString();

            if (content == null) return null;

            content = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><svg xmlns=\"http://www.w3.org/2000/svg\">{content}</svg>";

            var icon = new SKSvg().FromSvg(content);


            // A second lookup under the lock returns the icon already stored if another call added
            // the same key first, so Add never meets a duplicate key.
            lock (_iconCache)
            {
                if (_iconCache.ContainsKey(key))
                {
                    return _iconCache[key];
                }
                _iconCache.Add(key, icon);
                return icon;
            }
        }

        /// <summary>
        /// Maps the raw touch into image coordinates and hit-tests the visible markers. If the
        /// transform can't be inverted, the raw surface location is kept.
        /// </summary>
        private void StorePoint(Object sender, SKTouchEventArgs args)
        {
            _clickedPoint = args.Location;

            SKMatrix reverseTransformationMatrix;

            if (!_canvasTransformationMatrix.TryInvert(out reverseTransformationMatrix)) return;
            _clickedPoint = reverseTransformationMatrix.MapPoint(_clickedPoint);


            // The radius is 256 image units divided by the zoom, so it stays about the same size
            // on screen; at Scale 2 it is 128.
            var closePoint = FindPointNear(ImagePoint.FromSKPoint(_clickedPoint), Layers.Where(l => l.Visible).SelectMany(l => l.Points), 256 / Scale);
            if (_selectedPoint != null)
            {
                // Touching the selected marker again clears the click point, so the following tap
                // adds nothing, and opens the popup menu.
                if (closePoint == _selectedPoint)
                {
                    _clickedPoint = SKPoint.Empty;
                    ShowPopupMenu();
                    return;
                }
                else
                {
                    // A touch away from the selected marker clears the selection before the hit
                    // result is applied.
                    _selectedPoint = null;
                    _canvasView?.InvalidateSurface();
                }
            }

            if (closePoint != null)
            {
                // Selecting a marker clears the click point so the tap that follows does not also
                // add a new marker.
                _clickedPoint = SKPoint.Empty;
                _selectedPoint = closePoint;
                _canvasView?.InvalidateSurface();
            }
        }

        /// <summary>
        /// Returns the first point, in layer order, whose distance is within the threshold; this is
        /// not necessarily the nearest point. It uses the main or the alternate coordinates,
        /// whichever are drawn in the current icon mode.
        /// </summary>
        private ImagePoint FindPointNear(ImagePoint targetPoint, IEnumerable<ImagePoint> pointList, float threshold)
        {
            foreach (var point in pointList)
            {
                float x = ScaleIcons ? point.X : point.AlternateX;
                float y = ScaleIcons ? point.Y : point.AlternateY;

                float distance = (float)Math.Sqrt(Math.Pow(targetPoint.X - x, 2) + Math.Pow(targetPoint.Y - y, 2));
                if (distance <= threshold)
                {
                    return point;
                }
            }
            return null;
        }

        private void AddIcon(object sender, EventArgs e)
        {
            // A cleared click point means the touch hit a marker. SKPoint.Empty is (0,0), so a
            // touch mapped exactly onto the image origin is skipped too.
            if (_clickedPoint == SKPoint.Empty) return;
            _selectedPoint = new ImagePoint(_clickedPoint.X, _clickedPoint.Y);
            _selectedPoint.Icon = Icon;
            _selectedPoint.Color = Color;
            _selectedPoint.Layer = Layer;
            // The marker records the zoom it was added at; painting divides IconScale by this
            // value.
            _selectedPoint.Scale = Scale;
            _selectedPoint.Text = $"Point: {_selectedPoint.GetHashCode()}";
            // Adding to Points raises CollectionChanged, which repaints; the new marker is also
            // left selected.
            Layers.GetLayer(Layer).Points.Add(_selectedPoint);
        }

        private void ZoomToFit(object sender, EventArgs e)
        {
            // Clears the pan and zoom, which shows the whole image fitted and centred.
            UpdateImageProperties(0, 0, 1);
        }

        /// <summary>
        /// Moves the coordinates that are currently displayed: the main ones when icons scale with
        /// the image, otherwise the alternate ones.
        /// </summary>
        private void UpdatePointProperties(ImagePoint point, float x, float y)
        {
            if (ScaleIcons)
            {
                point.X += x;
                point.Y += y;
            }
            else
            {
                point.AlternateX += x;
                point.AlternateY += y;
            }

            _canvasView.InvalidateSurface();
        }

        /// <summary>
        /// Each property setter already repaints through OnPositionChanged; the explicit invalidate
        /// covers the case where no value changed.
        /// </summary>
        private void UpdateImageProperties(float x, float y, float? newScale = null)
        {
            X = x;
            Y = y;
            Scale = newScale ?? Scale;
            _canvasView.InvalidateSurface();
        }

        /// <summary>
        /// Builds the transform in steps: centre of the surface, fit scale, image centre to the
        /// origin, then user zoom. The image and markers are then drawn in image units with the pan
        /// added.
        /// </summary>
        private void CanvasViewOnPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKCanvas canvas = args.Surface.Canvas;
            canvas.Clear();

            if (_image == null) return;

            var surfaceRect = args.Info;
            canvas.Translate(surfaceRect.Width / 2f, surfaceRect.Height / 2f);

            var imageRect = _image.CullRect;

            // Fit scale: the smaller of the width and height ratios, so the whole image fits. For
            // example, a 2000x1000 image on an 800x1200 surface gives 800/2000 = 0.4.
            var scaleH = Math.Min(surfaceRect.Width / imageRect.Width, surfaceRect.Height / imageRect.Height);
            canvas.Scale(scaleH);

            canvas.Translate(-imageRect.MidX, -imageRect.MidY);

            // The translate matrix is captured before user zoom, because the pinch handler
            // measures the pinch point against this unzoomed translation.
            _canvasTranslateMatrix = canvas.TotalMatrix;

            canvas.Scale(Scale);

            _canvasTransformationMatrix = canvas.TotalMatrix;

            // X and Y are surface pixels, so they are divided by the total scale to turn them into
            // image units for the picture translation.
            var scaleXFixTranslationX = X / canvas.TotalMatrix.ScaleX;
            var scaleYFixTranslationY = Y / canvas.TotalMatrix.ScaleY;

            var translateMx = SKMatrix.CreateTranslation(scaleXFixTranslationX, scaleYFixTranslationY);


            // Adding (X, Y) after the scale gives the same result as the picture's image-unit
            // translation, so the inverse of this matrix maps touches onto picture coordinates.
            _canvasTransformationMatrix = _canvasTransformationMatrix.PostConcat(SKMatrix.CreateTranslation(X, Y));

            canvas.DrawPicture(_image, ref translateMx);


            //Draw the Point list
            foreach (var point in Layers.Where(l => l.Visible).SelectMany(l => l.Points))
            {
                // Scaled icons use IconScale divided by the zoom the marker was added at; for
                // example IconScale 0.5 and a marker Scale of 2 give 0.25. Unscaled icons use
                // AlternateIconScale divided by the device scaling factor.
                var scaleMatrixX = ScaleIcons ? IconScale / (point.Scale) : AlternateIconScale / (float)Device.Info.ScalingFactor;
                var scaleMatrixY = ScaleIcons ? IconScale / (point.Scale) : AlternateIconScale / (float)Device.Info.ScalingFactor;

                var iconPicture = GetSvgForIcon("solid", point.Icon);
                if (iconPicture == null) continue;

                // With scaled icons the offset is half the width and the full height, which puts
                // the bottom centre of the icon on the point; otherwise both offsets are half the
                // scaled width.
                var halfWidth = ScaleIcons ? iconPicture.CullRect.Width * scaleMatrixX / 2 : iconPicture.CullRect.Width * scaleMatrixX / 2;
                var halfHeight = ScaleIcons ? (iconPicture.CullRect.Height) * scaleMatrixY : iconPicture.CullRect.Width * scaleMatrixX / 2;

                var xCoord = ScaleIcons ? point.X : point.AlternateX;
                var yCoord = ScaleIcons ? point.Y : point.AlternateY;

                // Markers get the same image-unit pan as the picture, so they move with it.
                var targetPoint = new SKPoint(xCoord + translateMx.TransX, yCoord + translateMx.TransY);

                var transVector = SKMatrix.CreateTranslation(targetPoint.X - halfWidth, targetPoint.Y - halfHeight);
                var scaleIcon = SKMatrix.CreateScale(scaleMatrixX, scaleMatrixY);

                // Concat(translate, scale) applies the scale first, so the icon is sized around
                // its own origin and then placed at the offset position.
                var initialMatrixForTheIcon = SKMatrix.Concat(transVector, scaleIcon);


                using var paint = new SKPaint();
                var color = SKColors.Black;
                SKColor.TryParse(point.Color, out color);

                if (_selectedPoint == point)
                {
                    // SrcIn keeps the icon's shape and fills it with one colour: dark green for
                    // the selected marker, otherwise the marker's parsed colour.
                    paint.ColorFilter = SKColorFilter.CreateBlendMode(SKColors.DarkGreen, SKBlendMode.SrcIn);
                }
                else
                {
                    paint.ColorFilter = SKColorFilter.CreateBlendMode(color, SKBlendMode.SrcIn);
                }

                if (_selectedPoint == point && ShowCrossHairs)
                {
                    // Stroke width 25/Scale stays the same on screen at any zoom, because the
                    // canvas already includes the zoom.
                    var crossHairsPainter = new SKPaint { Style = SKPaintStyle.StrokeAndFill, Color = SKColors.Red, StrokeWidth = 25 / Scale };
                    using (var line = crossHairsPainter)
                    {
                        // TransY + halfHeight and TransX + halfWidth are the marker's own
                        // coordinates, so the red lines cross at the point; the very long extents
                        // span the whole view.
                        canvas.DrawLine(-100000, initialMatrixForTheIcon.TransY + halfHeight, 200000, initialMatrixForTheIcon.TransY + halfHeight, line);
                        canvas.DrawLine(initialMatrixForTheIcon.TransX + halfWidth, -100000, initialMatrixForTheIcon.TransX + halfWidth, 200000, line);
                    }
                }



                // When icons don't scale, the icon sits at the alternate position. A green line
                // joins it to the main position, and the marker's text is drawn beneath it.
                if (!ScaleIcons)
                {
                    var linePainter = new SKPaint { Style = SKPaintStyle.StrokeAndFill, Color = SKColors.Green };
                    linePainter.StrokeCap = SKStrokeCap.Round;
                    linePainter.StrokeWidth = 20 * AlternateIconScale;
                    using (var line = linePainter)
                    {
                        canvas.DrawLine(point.AlternateX + translateMx.TransX, point.AlternateY + translateMx.TransY, point.X + translateMx.TransX, point.Y + translateMx.TransY, line);
                    }

                    var textPainter = new SKPaint { Style = SKPaintStyle.StrokeAndFill, Color = SKColors.Black, StrokeWidth = 20 * AlternateIconScale, TextSize = 250 * AlternateIconScale };
                    textPainter.TextAlign = SKTextAlign.Center;
                    using (var text = textPainter)
                    {
                        // The text is centred horizontally on the icon and placed three offsets
                        // below the alternate position.
                        canvas.DrawText(point.Text, point.AlternateX + translateMx.TransX + halfWidth, point.AlternateY + translateMx.TransY + halfHeight * 3, text);
                    }

                }


                // The icon is drawn after the crosshairs and leader line, so it is on top of them.
                canvas.DrawPicture(iconPicture, ref initialMatrixForTheIcon, paint);
            }
            if (path != null)
            {
                using var drawPainter = new SKPaint
                {
                    Style = SKPaintStyle.Stroke,
                    Color = SKColors.Black,
                    StrokeWidth = 5,
                    TextSize = 10
                };
                // The path is drawn with the image transform, including the picture's pan, like
                // the markers.
                canvas.SetMatrix(_canvasTransformationMatrix);
                canvas.DrawPath(path, drawPainter);
            }
        }
    }
}
