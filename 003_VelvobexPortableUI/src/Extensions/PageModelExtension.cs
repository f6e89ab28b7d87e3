/*
 * Supplies the current page's view model to XAML, or null when no page is current.
 */
using System;
using Velvobex.Portable.UI.Views;
using Xamarin.Forms.Xaml;

namespace Velvobex.Portable.UI.Extensions
{
    public class PageModelExtension : IMarkupExtension
    {
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (ViewPage.Current == null)
            {
                return null;
            }

            return ViewPage.Current.ViewModel;
        }
    }
}
