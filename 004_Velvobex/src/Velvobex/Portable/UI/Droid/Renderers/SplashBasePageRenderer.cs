/*
 * Sets the splash drawable as the page background and adds a translucent status bar flag to the
 * hosting activity's window, and sets the background again after a configuration change.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Velvobex.Portable.UI.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Velvobex.Portable.UI.Droid.Renderers
{
	public class SplashBasePageRenderer : PageRenderer
    {
        public SplashBasePageRenderer(Context context) : base(context)
        {
        }

		protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
		{
			base.OnElementChanged(e);

           ((global::Android.App.Activity)Context).Window.AddFlags(WindowManagerFlags.TranslucentStatus);
           // The cast above needs the renderer's context to be an Activity.
           SetBackgroundResource(Resource.Drawable.splash);
        }

        protected override void OnConfigurationChanged(global::Android.Content.Res.Configuration newConfig)
        {
            // The background is cleared to transparent before the splash drawable is set again.
            SetBackgroundColor(global::Android.Graphics.Color.Transparent);
            SetBackgroundResource(Resource.Drawable.splash);
        }
	}
}
