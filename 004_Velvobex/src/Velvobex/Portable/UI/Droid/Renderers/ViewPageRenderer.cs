/*
 * A page renderer that registers each instance with ReferenceCounter when it is built and clears
 * the translucent status bar flag on Android versions before Lollipop. It also swallows any
 * exception thrown by the base disposal.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Views;
using Xamarin.Forms.Platform.Android;
using Velvobex.Portable.Logging;

namespace Velvobex.Portable.UI.Droid.Renderers
{
    public class ViewPageRenderer : PageRenderer
    {

        public ViewPageRenderer(Context context) :base(context)
        {
            ReferenceCounter.Register(this);
        }
        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.Page> e)
        {
            base.OnElementChanged(e);
            var activity = (global::Android.App.Activity)Context;
            // Returns early when the activity or its window is null.
            if (activity?.Window==null)
            {
                return;
            }
            if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
            {
                activity.Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // An exception from the base disposal is ignored, so Dispose does not throw out of
                // this renderer.
                base.Dispose(disposing);
            }
            catch (Exception) 
            {
                //error dispossing platform elements
            } 
        }
    } 
}
