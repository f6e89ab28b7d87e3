/*
 * Resolves a XAML markup key of the form 'Page.Resource' to a value held in another page's
 * resource dictionary. That dictionary is fetched through the XAML service taken from the
 * application container.
 */
using System;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Velvobex.Portable.UI.Extensions
{
    [ContentProperty("Key")]
    public class GlobalResourceExtension : IMarkupExtension
    {
        IXamlService _xamlService;
        /// <summary>
        /// Resolved lazily from the container on first use, so the container must already be built
        /// before any XAML that uses this extension is loaded.
        /// </summary>
        IXamlService XamlService => _xamlService ?? (_xamlService = Bootstrapper.Container.Resolve<IXamlService>());

        public string Key { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Key == null)
            {
                return null;
            }
            string[] keys = Key.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (keys.Length < 2)
            {
                // Global resource keys must be prefixed with the page name e.g. 'DataEditor.Pictures'.
                throw new ArgumentException("Global resource '" + Key + "' does not contain page qualifier, e.g. 'DataEditor.PicturesTab'.", Key);
            }

            var resourceDictionary = XamlService.GetXamlForPage(keys[0]) as ResourceDictionary;
            if (resourceDictionary == null)
            {
                throw new ArgumentException("Page '" + keys[0] + "' not found.", Key);
            }

            // Tries the full dotted key first, then only the second segment. For
            // 'DataEditor.Pictures' it looks up 'DataEditor.Pictures' and then 'Pictures'. Any
            // segments after the second are ignored in the fallback.
            string resourceKey = Key;
            if (!resourceDictionary.ContainsKey(resourceKey) && keys.Length > 1)
                resourceKey = keys[1];
            if (!resourceDictionary.ContainsKey(resourceKey))
            {
                throw new ArgumentException("Resource '" + Key + "' not found on page '" + keys[0] + "'.", Key);
            }

            return resourceDictionary[resourceKey];
        }
    }
}
