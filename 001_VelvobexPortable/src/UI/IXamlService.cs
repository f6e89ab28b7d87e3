/*
 * Declares fetching XAML objects by template string and device type, by key or by page name,
 * reloading resource dictionaries, and checking whether a theme requires a restart.
 */
using Velvobex.Portable.Synchronization;
using System.Collections.Generic;

namespace Velvobex.Portable.UI
{
    public interface IXamlService
    {
        object GetXamlForString(string template, SyncDeviceType deviceType);

        object GetXamlForKey(string key);

        object GetXamlForPage(string pageName);

        void ReloadResources(IEnumerable<IDictionary<object, object>> resourceDictionaries);

        bool RequiresRestart(string requestedTheme);
    }
}
