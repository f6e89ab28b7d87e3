/*
 * A ScrollView that fills horizontally and exposes its Content as TabButtons, or null when the
 * content is anything else.
 */
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
	public class TabButtonsScrollView : ScrollView
	{
		public TabButtonsScrollView()
		{
			HorizontalOptions = LayoutOptions.FillAndExpand;
			
		}

		public TabButtons TabButtons
		{
			get { return Content as TabButtons; }
		}
	}
}
