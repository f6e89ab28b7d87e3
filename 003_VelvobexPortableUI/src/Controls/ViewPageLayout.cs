/*
 * Exposes the popup layout's Content as a settable PageContent property.
 */
namespace Velvobex.Portable.UI.Controls
{
    using Xamarin.Forms;

	public class ViewPageLayout : XLabs.Forms.Controls.PopupLayout
	{
		public View PageContent
		{
			get { return this.Content; }
			set { this.Content = value; }
		}
	}
}
