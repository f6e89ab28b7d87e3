/*
 * Base for dialog pages. LoadView fetches a ResourceDictionary from IXamlService using the second
 * navigation parameter and offers each DataTemplate to TryHandleResource. It copies the rest into
 * a fresh Resources dictionary, or shows a message and navigates back if no dictionary is
 * returned. ActivityIndicatorColor supplies a spinner colour, cached statically once found.
 */
using System;
using System.Linq;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.Views;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Views
{
	public class DialogPageBase : ViewPage
    {
        /// <summary>
        /// Stays null until a colour is found, so a failed lookup is retried on the next read.
        /// </summary>
        private static Color? ForegroundBrandingColorDark;

        public static Color ActivityIndicatorColor
        {
            get
            {
                if (ForegroundBrandingColorDark != null)
                {
                    return ForegroundBrandingColorDark.Value;
                }

                // On iOS the ActivityIndicator default colour is cached and the
                // ForegroundBrandingColorDark resource is never consulted.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    ForegroundBrandingColorDark = (Color)ActivityIndicator.ColorProperty.DefaultValue;
                }
                else
                {
                    if (Application.Current == null ||
                        Application.Current.Resources == null ||
                        !Application.Current.Resources.Keys.Contains("ForegroundBrandingColorDark"))
                    {
                        // Returns the default without caching, so a later read after the resources
                        // are available can still pick up ForegroundBrandingColorDark.
                        return (Color)ActivityIndicator.ColorProperty.DefaultValue;
                    }
                    ForegroundBrandingColorDark = (Color)Application.Current.Resources["ForegroundBrandingColorDark"];
                }

                return ForegroundBrandingColorDark.Value;
            }
        }

        protected override PageRedirect LoadView()
        {
            // Parameters[1] is the second parameter, so at least two must be present. The direct
            // cast throws if the service returns something other than a ResourceDictionary, while
            // null passes through to the else branch.
            var dictionary = (ResourceDictionary)Bootstrapper.Container.Resolve<IXamlService>().GetXamlForKey(Parameters[1]);
            if (dictionary != null)
            {
                // Resources is replaced rather than merged, so earlier entries on the page are
                // dropped.
                Resources = new ResourceDictionary();
                foreach (var pair in dictionary)
                {
                    // Non-template values are always copied; templates are copied only when
                    // TryHandleResource returns true.
                    if(!(pair.Value is DataTemplate dataTemplate) || TryHandleResource(pair.Key, dataTemplate))
                    {
                        try
                        {
                            // Any exception from Add is swallowed, and that entry is skipped.
                            Resources.Add(pair.Key, pair.Value);
                        }
                        catch
                        {}
                    }
                }
            }
            else
            {
                Bootstrapper.Container.Resolve<IPageService>().ShowMessage("Sorry, we're currently under construction", "Coming Soon");
                return PageRedirect.NavigateBack;
            }

            return null;
        }

    }
}
