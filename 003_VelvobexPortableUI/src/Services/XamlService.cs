using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Velvobex.Portable.Model.Services;
using Velvobex.Portable.Models;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI.Extensions;
using Velvobex.Portable.UI.Views;

namespace Velvobex.Portable.UI.Services
{
    /// <summary>
    /// Retrieves the Xaml from the local Velvobex database.
    /// </summary>
    public class XamlService : XamlBaseService, IXamlService, IResettable
    {
        private readonly IResourceRepository _resourceRepository;

        /// <summary>
        /// Caches keyed by resource guid string and by page name. They are never invalidated except
        /// by ReloadResources or Reset.
        /// </summary>
        private Dictionary<string, ResourceDictionary> _pages = new Dictionary<string, ResourceDictionary>();
        private Dictionary<string, string> _pageIds = new Dictionary<string, string>();

        public XamlService(IResourceRepository resourceRepository)
        {
            _resourceRepository = resourceRepository;
        }

        /// <summary>
        /// Returns the xaml for the view specified.
        /// </summary>
        /// <param name="template">The template Xaml.</param>
        /// <param name="deviceType">The device type the server is expecting in the model.</param>
        /// <returns>The Xaml string for the template.</returns>
        public object GetXamlForString(string template, SyncDeviceType deviceType)
        {
            return null;
        }

        /// <summary>
        /// Used to get the namespace path for the Xaml sheet to be loaded, as well as the full qualified name of the view.
        /// </summary>
        /// <param name="name">The name of the view.</param>
        /// <returns>The namespace path.</returns>
        protected override string GetNamespacePath(string name)
        {
            return "http://tempuri.org/";
        }

        /// <summary>
        /// Returns the xaml for the view specified or null if it is not found or is a duplicate.
        /// </summary>
        /// <param name="key">The string guid for the view to find.</param>
        /// <returns>The Xaml string.</returns>
        public object GetXamlForKey(string key)
        {
            ResourceDictionary resources;
            // A cached null is returned as null without querying the store again.
            if (_pages.ContainsKey(key))
            {
                resources = _pages[key];
            }
            else
            {
                // Retrieve the resource stub and then the resource.
                Guid resourceKey = Guid.Parse(key);
                ResourceStub stub = _resourceRepository.GetResourceStubForId(resourceKey);
                // A null stub for the id is handled by the null check below.
                if (stub != null && !stub.Path.EndsWith(".X", StringComparison.OrdinalIgnoreCase))
                {
                    // Older format only holds the main page name, not the .X for Resources, but some pages will have one.
                    stub = _resourceRepository.GetResourceStubForPath(stub.Path + ".X");
                }

                if (stub == null)
                {
                    return null;
                }

                Resource resource = _resourceRepository.GetResourceForId(stub.ResourceId);

                if (resource == null)
                {
                    return null;
                }

                // Return the contents.
                var page = new ContentPage();
                if (resource.Contents != null)
                {
                    // Replaces XAML xml namespaces referring to XLabs.Forms or Xamarin.Behaviors with Velvobex.Portable.UI namespace.
                    resource.Contents = resource.Contents
                                        .Replace("assembly=XLabs.Forms", "assembly=Velvobex.Portable.UI")
                                        .Replace("assembly=Xamarin.Behaviors", "assembly=Velvobex.Portable.UI");
                }

                page.LoadFromXaml(resource.Contents);

                // Null if the page XAML has no element named "Resources"; that null is cached.
                resources = page.FindByName<ResourceDictionary>("Resources");
                _pages.Add(key, resources);
            }
            return resources;
        }

        /// <summary>
        /// Returns the xaml for the page specified.
        /// </summary>
        /// <param name="pageName">The Xaml page to get.</param>
        /// <returns>The Xaml string.</returns>
        public object GetXamlForPage(string pageName)
        {
            string id;
            if (!_pageIds.TryGetValue(pageName, out id))
            {
                // Retrieve the resource key for the page.
                Guid? pageId = _resourceRepository.GetPageId(pageName);

                if (pageId.HasValue)
                {
                    id = pageId.ToString();
                    // Page names that are not found are not cached, so every lookup for them
                    // queries the store again.
                    _pageIds.Add(pageName, id);
                }
            }

            // Empty or null means the page is unknown.
            if (!string.IsNullOrEmpty(id))
            {
                return GetXamlForKey(id);
            }
            return null;
        }

        /// <summary>
        /// The passed dictionaries are ignored; this only clears the caches.
        /// </summary>
        public void ReloadResources(IEnumerable<IDictionary<object, object>> resourceDictionaries)
        {
            _pages = new Dictionary<string, ResourceDictionary>();
            _pageIds = new Dictionary<string, string>();
        }

        /// <summary>
        /// Determines if a restart is required to implement the requested theme.
        /// </summary>
        /// <returns><c>true</c> if a restart is required; <c>false</c> otherwise.</returns>
        /// <param name="requestedTheme">The name of the requested theme.</param>
        public bool RequiresRestart(string requestedTheme)
        {
            return false;
        }

        public void Reset()
        {
            _pages.Clear();
            _pageIds.Clear();
        }
    }
}
