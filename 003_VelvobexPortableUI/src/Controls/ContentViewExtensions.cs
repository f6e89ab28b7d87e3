/*
 * Hides or shows a ContentView: on iOS by opacity, optionally animated linearly over 200 ms, and
 * elsewhere by setting IsVisible; neither path touches the other property.
 */
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls {
	public static class ContentViewExtensions {
		public static void FadeOut ( this ContentView view, bool animated = false ) {

			// The first action is the iOS one; the Android and WinPhone slots are null, so those
			// platforms fall to the last, default action.
			Device.OnPlatform (
							   () => {
								   if ( animated ) {
									   view.Animate ( "collapse",
													  d => view.Opacity = d,
													  start: 1.0,
													  end: 0.0,
													  easing: Easing.Linear,
													  length: 200
													  );
								   }
								   else {
									   view.Opacity = 0;
								   }
							   },
							   null,
							   null,
							   () => { view.IsVisible = false; }
							  );
		}
		public static void FadeIn ( this ContentView view, bool animated = false ) {

			Device.OnPlatform (
							   () => {
								   if ( animated ) {
									   view.Animate ( "show",
													  d => view.Opacity = d,
													  start: 0.0,
													  end: 1.0,
													  easing: Easing.Linear,
													  length: 200
													  );
								   }
								   else {
									   view.Opacity = 1;
								   }
							   },
							   null,
							   null,
							   () => { view.IsVisible = true; }
							  );
		}
	}
}
