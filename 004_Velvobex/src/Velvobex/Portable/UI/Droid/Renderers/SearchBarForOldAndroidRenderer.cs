using Android.Content;
using Android.Graphics;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Velvobex.Portable.UI.Droid.Renderers
{
    //Note: In Android 6 and lower Android do not support setting an icon color in
    //the styles, the icon color is exclusively set via a color filter
    //in the renderer.
    public class SearchBarForOldAndroidRenderer : SearchBarRenderer
    {
        public SearchBarForOldAndroidRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);

            // Only API 23 and below need this; newer versions return before any change is made.
            if ((int)global::Android.OS.Build.VERSION.SdkInt > 23)
                return;
            // Any failure, such as the system icon id not resolving, is swallowed so the search
            // bar still renders without the tint.
            try
            {
                (Control?.FindViewById(Context.Resources.GetIdentifier("android:id/search_mag_icon", null, null)) as
                    ImageView)
                ?.SetColorFilter(global::Android.Graphics.Color.Gray);

                Element.TextColor = System.Drawing.Color.Gray;
            }
            catch { }
        }
    }
}
