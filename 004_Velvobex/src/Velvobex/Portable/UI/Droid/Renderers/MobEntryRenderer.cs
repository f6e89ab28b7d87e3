/*
 * Adds styling and guarded updates to MobEntry on top of the double-focus-preventing entry
 * renderer. On attach, ClassId "Borderless" removes the underline, and "Light" gives a dark grey
 * default placeholder and a black tint. Property changes are ignored after Dispose, and Text
 * changes are ignored while the element has no BindingContext.
 */
using System.ComponentModel;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Xamarin.Forms.Color;

[assembly: ExportRenderer(typeof(MobEntry), typeof(MobEntryRenderer))]

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class MobEntryRenderer : DoubleFocusPreventingEntryRenderer
    {
        private bool _disposed;

        public MobEntryRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            // Base runs first, so the native control exists and the base IsReadOnly
            // set-and-restore has finished before styling begins.
            base.OnElementChanged(e);

            if (Control == null || e.NewElement == null)
            {
                return;
            }

            if (e.NewElement.ClassId == "Borderless")
            {
                Control.SetPadding(1, 5, 1, 0);
                Control.Background.SetColorFilter(Android.Graphics.Color.Transparent, PorterDuff.Mode.Src);
            }

            if (e.NewElement.ClassId == "Light")
            {
                // Only a placeholder colour still equal to the property default is replaced, so a
                // colour the page set is kept.
                if (((MobEntry) Element).PlaceholderColor == (Xamarin.Forms.Color) Xamarin.Forms.Entry.PlaceholderColorProperty.DefaultValue)
                {
                    ((MobEntry) Element).PlaceholderColor = Color.DarkGray;
                }

                // BackgroundTintList is used from API 21; older versions get the same black look
                // through a SrcAtop colour filter on the background.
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

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_disposed || Control == null || Element == null)
            {
                return;
            }

            if (e.PropertyName == Entry.TextProperty.PropertyName)
            {
                // Without a binding context the Text change never reaches the native control, so
                // the shown text stays as it was.
                if (Element.BindingContext == null)
                {
                    return;
                }
            }

            base.OnElementPropertyChanged(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
