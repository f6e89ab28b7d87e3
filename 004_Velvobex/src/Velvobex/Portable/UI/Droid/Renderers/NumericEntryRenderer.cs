/*
 * Configures NumericEntry's native EditText when it is attached: select-all-on-focus, a signed
 * number keyboard when Minimum is negative, and the same "Borderless" and "Light" ClassId styles
 * as other entries. Later changes to SelectAllOnFocus are copied to the control after the base
 * handling.
 */
using System.ComponentModel;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Widget;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using EditText = Android.Widget.EditText;
using Color = Xamarin.Forms.Color;

[assembly: ExportRenderer(typeof(NumericEntry), typeof(NumericEntryRenderer))]

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class NumericEntryRenderer : DoubleFocusPreventingEntryRenderer
    {
        public NumericEntryRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null && Control != null)
            {
                var entry = (NumericEntry) e.NewElement;
                Control.SetSelectAllOnFocus(entry.SelectAllOnFocus);

                if (entry.Minimum < 0)
                {
                    // OR keeps the existing input type and adds the sign flag, so a Minimum of -5
                    // allows a minus sign and 0 does not. This is decided only on attach, so a
                    // later change to Minimum leaves the flag as it was.
                    Control.InputType |= Android.Text.InputTypes.NumberFlagSigned;
                }

                if (e.NewElement.ClassId == "Borderless")
                {
                    Control.SetPadding(1, 1, 1, 1);
                    Control.Background.SetColorFilter(Android.Graphics.Color.Transparent, PorterDuff.Mode.Src);
                }

                if (e.NewElement.ClassId == "Light")
                {
                    // Set unconditionally, replacing any placeholder colour the element already
                    // had.
                    Element.PlaceholderColor = Color.DarkGray;

                    // API 21 and later tint the background black; earlier versions use a SrcAtop
                    // colour filter.
                    if ((int) Android.OS.Build.VERSION.SdkInt >= 21)
                    {
                        Control.BackgroundTintList = ColorStateList.ValueOf(Android.Graphics.Color.Black);
                    }
                    else
                    {
                        Control.Background.SetColorFilter(Android.Graphics.Color.Black, PorterDuff.Mode.SrcAtop);
                    }
                }
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == "SelectAllOnFocus" && Element != null && Control != null)
            {
                var entry = (NumericEntry) Element;
                Control.SetSelectAllOnFocus(entry.SelectAllOnFocus);
            }
        }
    }
}
