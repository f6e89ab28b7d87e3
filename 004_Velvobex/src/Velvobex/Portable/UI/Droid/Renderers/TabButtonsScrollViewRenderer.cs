/*
 * Hides both scroll bars on the scroll view's first child at every size change, before the base
 * handles the new size.
 */
using Android.Views;
using Xamarin.Forms.Platform.Android;

namespace Velvobex.Portable.UI.Droid.Renderers
{
	internal class TabButtonsScrollViewRenderer : ScrollViewRenderer
	{
		protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
		{ 
			// Skipped while there is no element or no child view yet.
			if (Element != null && ChildCount > 0)
			{
				var hScroll = GetChildAt(0);
				hScroll.HorizontalScrollBarEnabled = false;
				hScroll.VerticalScrollBarEnabled = false;
			}

			base.OnSizeChanged(w, h, oldw, oldh);
		}
	}
}
