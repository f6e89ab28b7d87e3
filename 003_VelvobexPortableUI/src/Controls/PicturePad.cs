/*
 * Lets the user draw ink over an optional background picture and hands the drawing back through
 * bindings. Children are a background Image under an InkBox, and the InkBox is kept off the grid
 * while read-only. Assigning Picture opens a stream that the background image reads from and that
 * is kept in _stream. Assigning a command to UnbindComplete passes _stream to the ink box, writes
 * the returned data back to Picture and Thumbnail, then runs the command. When the background's
 * size changes, the pad resizes itself and may turn 90 degrees so the picture's orientation
 * matches the available space.
 */
using System;
using System.IO;
using System.Windows.Input;
using Velvobex.Portable.Database;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    public class PicturePad : Grid
    {
        public static BindableProperty PenSizeProperty =
            BindableProperty.Create("PenSize", typeof(int), typeof(PicturePad), 1, BindingMode.OneWay, propertyChanged: OnPenSizeChanged);

        public static BindableProperty ColorProperty =
            BindableProperty.Create("Color", typeof(Color), typeof(PicturePad), Color.Black, BindingMode.OneWay, propertyChanged: OnColorChanged);
        
        /// <summary>
        /// Two-way, so the result written during unbind reaches the bound source. The value may be
        /// a Stream or an EntityBinaryHolder.
        /// </summary>
        public static BindableProperty PictureProperty =
            BindableProperty.Create("Picture", typeof(object), typeof(PicturePad), null, BindingMode.TwoWay, propertyChanged:OnPictureChanged);

        public static BindableProperty ThumbnailProperty =
            BindableProperty.Create("Thumbnail", typeof(object), typeof(PicturePad), null, BindingMode.TwoWay);

        /// <summary>
        /// Assigning an ICommand here is the trigger that collects the drawing; the handler resets
        /// it to null when done.
        /// </summary>
        public static BindableProperty UnbindCompleteProperty =
            BindableProperty.Create("UnbindComplete", typeof(ICommand), typeof(PicturePad), null, BindingMode.OneWay, propertyChanged:OnUnbindChanged);

        /// <summary>
        /// Works as a one-shot trigger: setting it to true clears the ink and the handler puts it
        /// back to false.
        /// </summary>
        public static BindableProperty ClearProperty =
            BindableProperty.Create("Clear", typeof(bool), typeof(PicturePad), false, BindingMode.OneWay, propertyChanged: OnClearChanged);

        public static BindableProperty IsReadOnlyProperty =
            BindableProperty.Create("IsReadOnly", typeof(bool), typeof(PicturePad), false, BindingMode.OneWay, propertyChanged: OnIsReadOnlyChanged);

        public static BindableProperty SquareThumbnailProperty =
            BindableProperty.Create("SquareThumbnail", typeof(bool), typeof(PicturePad), true, BindingMode.OneWay, propertyChanged: OnSquareThumbnailPropertyChanged);

        private readonly InkBox _inkBox;

        private readonly Image _background;

        /// <summary>
        /// The stream behind the current Picture, owned by this control: it is disposed when
        /// Picture changes and is passed to the ink box on unbind.
        /// </summary>
        private Stream _stream;

        private static void OnSquareThumbnailPropertyChanged(
            BindableObject bindable, object oldValue, object newValue)
        {
            var picturePad = (PicturePad)bindable;
            // Kept as a guard because the ink box may not exist yet if this runs while the control
            // is still being built; a null new value falls back to true.
            if (picturePad._inkBox!=null)
                picturePad._inkBox.SquareThumbnail = (bool?)newValue??true;
        }
        
        public PicturePad()
        {
            BackgroundColor = Color.White;

            _background = new Image
                              {
                                  Aspect = Aspect.AspectFit, 
                                  HorizontalOptions = LayoutOptions.Center, 
                                  VerticalOptions = LayoutOptions.Center
                              };

            _background.SizeChanged += BgImageSizeChanged;

            // Touches must pass through the picture so the ink box above it gets them.
            _background.InputTransparent = true;

            Children.Add(_background);

            _inkBox = new InkBox()
                          {
                              HorizontalOptions = LayoutOptions.Start,
                              VerticalOptions = LayoutOptions.Start,
                              SquareThumbnail = SquareThumbnail
                          };

            // IsReadOnly still holds its default of false here, so the ink box is added; later
            // changes go through the IsReadOnly setter.
            if (!IsReadOnly)
                Children.Add(_inkBox);
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set
            {
                SetValue(IsReadOnlyProperty, value);
                // Adds or removes the ink box to match the flag, checking Contains first so
                // repeated values never duplicate or fail.
                if (value && Children.Contains(_inkBox))
                    Children.Remove(_inkBox);
                else if (!value && !Children.Contains(_inkBox))
                    Children.Add(_inkBox);
            }
        }

        public bool SquareThumbnail
        {
            get { return (bool)GetValue(SquareThumbnailProperty); }
            set { SetValue(SquareThumbnailProperty, value); }
        }

        static void OnIsReadOnlyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            PicturePad control = (PicturePad)bindable;
            // Routes bound changes through the setter so the child list is updated; the setter's
            // SetValue stores an equal value, which does not raise this handler again.
            control.IsReadOnly = (bool)newValue;
        }

        static void OnClearChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (!((bool?) newvalue ?? false))
                return;

            var picturePad = (PicturePad)bindable;
            // Clear is tested for null and then invoked, so it is a delegate on the ink box that
            // may be unassigned.
            if (picturePad._inkBox == null || picturePad._inkBox.Clear == null)
                return;

            picturePad._inkBox.Clear();
            // Resetting to false lets a later true count as a change; the nested call returns at
            // the first check.
            picturePad.SetValue(ClearProperty, false);
        }

        static void OnUnbindChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var picturePad = (PicturePad)bindable;

            if (!(newValue is ICommand command))
                return;
            // The tuple's first item becomes the picture and the second the thumbnail. A thumbnail
            // is only stored together with a picture.
            var result = picturePad._inkBox.UnbindMethod(picturePad._stream);
            
            picturePad.SetValue(PictureProperty, result.Item1 == null ? null : new EntityBinaryHolder(binaryData: result.Item1));
            picturePad.SetValue(ThumbnailProperty, result.Item1 == null || result.Item2 == null?null:new EntityBinaryHolder(binaryData: result.Item2));
            // Picture is written while UnbindComplete still holds the command, so OnPictureChanged
            // returns early and neither disposes _stream nor reloads the background. Clearing it
            // afterwards re-enters this handler, which returns because null is not an ICommand.
            picturePad.SetValue(UnbindCompleteProperty, null);
            command.Execute(null);
        }

        void BgImageSizeChanged(object sender, EventArgs e)
        {
            // Nothing is laid out until both the pad and the loaded image have a real size.
            if (Bounds.Width <= 0 || Bounds.Height <= 0 || _background.IsLoading)
                return;
            
            _inkBox.HorizontalOptions = LayoutOptions.Fill;
            _inkBox.VerticalOptions = LayoutOptions.Fill;

            if (Picture != null)
            {
                // Refits only when the picture does not already fill the pad and has a positive
                // size. Example: a 400×800 pad and a 600×300 image fit by width scale 0.667 into a
                // 400×200 strip starting 300 down.
                if ((_background.Height != Bounds.Height || _background.Width != Bounds.Width)
                    && _background.Height > 0 && _background.Width > 0)
                {
                    var isImageLandscape = _background.Width > _background.Height;
                    var isScreenLandscape = Bounds.Width > Bounds.Height;

                    // A landscape picture on a portrait pad, or the reverse, is turned a quarter
                    // turn.
                    var rotate = isImageLandscape != isScreenLandscape;

                    var imageWidth = _background.Width;
                    var imageHeight = _background.Height;
                    var heightScale = Bounds.Height / imageHeight;
                    var widthScale = Bounds.Width / imageWidth;

                    Rectangle coveredBoundsAfterPlacing;
                    if (heightScale < widthScale)
                        coveredBoundsAfterPlacing = new Rectangle((Bounds.Width - _background.Width * heightScale) / 2, 0, _background.Width * heightScale, Bounds.Height);
                    else
                        coveredBoundsAfterPlacing = new Rectangle(0, (Bounds.Height - _background.Height * widthScale) / 2, Bounds.Width, _background.Height * widthScale);

                    if (rotate)
                    {
                        Rotation = 90;
                        imageWidth = _background.Height;
                        imageHeight = _background.Width;
                        heightScale = Bounds.Height / imageHeight;
                        widthScale = Bounds.Width / imageWidth;

                        Rectangle coveredBoundsBeforePlacing;
                        if (heightScale < widthScale)
                            coveredBoundsBeforePlacing = new Rectangle((Bounds.Width - imageWidth * heightScale) / 2, 0, imageWidth * heightScale, Bounds.Height);
                        else
                            coveredBoundsBeforePlacing = new Rectangle(0, (Bounds.Height - imageHeight * widthScale) / 2, Bounds.Width, imageHeight * widthScale);

                        // Continuing the example: with the image's sides swapped, both scales are
                        // 1.333, giving a 400×800 area. Scale is 800/400 = 2, so the rotated
                        // 400-wide strip spans the 800-high pad.
                        Scale = coveredBoundsBeforePlacing.Height / coveredBoundsAfterPlacing.Width;
                    }
                    else
                    {
                        Rotation = 0;
                        Scale = 1;
                    }

                    // The image, the ink box and the pad all take the fitted size, so strokes line
                    // up with the picture.
                    _background.WidthRequest = coveredBoundsAfterPlacing.Width;
                    _background.HeightRequest = coveredBoundsAfterPlacing.Height;

                    _inkBox.WidthRequest = coveredBoundsAfterPlacing.Width ;
                    _inkBox.HeightRequest = coveredBoundsAfterPlacing.Height;
                    
                    HorizontalOptions = LayoutOptions.Center;
                    VerticalOptions = LayoutOptions.Center;
                    WidthRequest = coveredBoundsAfterPlacing.Width;
                    HeightRequest = coveredBoundsAfterPlacing.Height;
                }
                else if (_background.Width == Bounds.Width || _background.Height == Bounds.Height)
                {
                    if ((_background.Width <= _background.Height))
                    {
                        Rotation = 0;
                        Scale = 1;
                    }
                }
            }
            // Keeps the ink box above the background in z-order after any re-layout.
            LowerChild(_background);
            RaiseChild(_inkBox);
        }

        public Stream Picture
        {
            get
            {
                // Any stored value other than null, an EntityBinaryHolder or a Stream makes the
                // cast throw.
                var val = GetValue(PictureProperty);
                if (val == null)
                    return null;
                if (val is EntityBinaryHolder)
                    return ((EntityBinaryHolder)val).GetBinaryStream();
                return (Stream)val;
            }
            set
            {
                SetValue(PictureProperty, value);
            }
        }

        public static void OnColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            PicturePad control = (PicturePad)bindable;
            // Colour and pen size are only passed on once a binding context is set; values set
            // before that never reach the ink box.
            if (control.BindingContext == null)
                return;
            control._inkBox.InkColor = (Color)newValue;
        }

        static void OnPenSizeChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            PicturePad control = (PicturePad)bindable;

            if (control.BindingContext == null)
                return;

            control._inkBox.PenSize = (int)newvalue;
        }

        public static void OnPictureChanged(BindableObject bindable, object oldValue, object newValue)
        {
            PicturePad pad = (PicturePad)bindable;

            var comp = pad.GetValue(UnbindCompleteProperty);
            // A non-null UnbindComplete means the unbind handler is writing back its own result,
            // so the stream in use is left alone.
            if (comp != null)
                return;
            if (pad._stream!=null)
            {
                pad._stream.Dispose();
                pad._stream = null;
            }

            // A null picture only drops the old stream; the background source is not reassigned.
            if (newValue == null)
                return;
            
            pad._stream = newValue as Stream ?? ((EntityBinaryHolder)newValue).GetBinaryStream();
            // The factory rewinds the shared stream and copies all of it into a fresh MemoryStream
            // on every load. The reader is told to leave _stream open, and a length over
            // int.MaxValue makes Convert.ToInt32 throw.
            pad._background.Source = ImageSource.FromStream(()=>
                                                                               {
                                                                                   pad._stream.Position = 0;
                                                                                   using (var reader = new BinaryReader(pad._stream, System.Text.Encoding.UTF8, true))
                                                                                       return new MemoryStream(reader.ReadBytes(Convert.ToInt32(pad._stream.Length)));
                                                                               });
        }
    }
}
