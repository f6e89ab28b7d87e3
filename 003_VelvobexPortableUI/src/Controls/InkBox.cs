/*
 * Holds the settings for an ink drawing surface: two-way bindable ink colour (default black) and
 * pen size (default 1), plus delegate slots for a stream-splitting method and a clear action.
 * These slots stay null until other code assigns them, because the constructor sets nothing.
 */
using System;
using System.IO;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls {
    public class InkBox : ContentView {
        public static BindableProperty PenSizeProperty = BindableProperty.Create("PenSize", typeof(int), typeof(InkBox), 1, BindingMode.TwoWay);
        public static BindableProperty InkColorProperty = BindableProperty.Create("InkColor", typeof(Color), typeof(InkBox), Color.Black, BindingMode.TwoWay);

        public Color InkColor {
            get { return (Color)GetValue(InkColorProperty); }
            set { SetValue(InkColorProperty, value); }
        }

        public int PenSize {
            get { return (int)GetValue(PenSizeProperty); }
            set { SetValue(PenSizeProperty, value); }
        }

        public Func<Stream, Tuple<Stream, Stream>> UnbindMethod { get; set; }

        public Action Clear { get; set; }

        public bool SquareThumbnail { get; set; }

        public InkBox() {

        }
    }
}
