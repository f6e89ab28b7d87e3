/*
 * Replaces the renderer for every Xamarin.Forms Image. Source changes are applied later through
 * DispatcherHelper.BeginInvoke rather than inside the property-change call, while every other
 * property goes straight to the base renderer.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Droid.Renderers;
using Velvobex.Portable.UI.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Image = Xamarin.Forms.Image;

[assembly: ExportRenderer(typeof(Image), typeof(DisposableInBackgroundImageRenderer))]

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class DisposableInBackgroundImageRenderer : ImageRenderer
    {
        private bool _disposed;

        public DisposableInBackgroundImageRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Image.SourceProperty.PropertyName)
            {
                DispatcherHelper.BeginInvoke(() =>
                {
                    // By the time the queued work runs, the element may have been detached or the
                    // renderer disposed, and either case drops the update.
                    if (Element == null || _disposed)
                    {
                        return;
                    }

                    try
                    {
                        // Any exception from the base Source handling is swallowed and not logged.
                        base.OnElementPropertyChanged(sender, e);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            else
            {
                base.OnElementPropertyChanged(sender, e);
            }
        }

        protected override void Dispose(bool disposing)
        {
            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
