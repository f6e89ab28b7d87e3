/*
 * Declares app navigation to pages, forms, URLs, documents and maps, plus back navigation, stack
 * reset (optionally with a stopping callback), suspend and resume, and Navigating and Navigated
 * events. It also checks whether a resource exists and returns the current page model.
 */
using Velvobex.Portable.Database;
using Velvobex.Portable.Views;
using System;

namespace Velvobex.Portable.UI
{
    public interface INavigationService
    {
        bool ResourceExists(string name);

        event EventHandler<NavigatingCancelEventArgs> Navigating;

        event EventHandler<NavigatedEventArgs> Navigated;

        void Suspend();

        void Resume(bool retryNavigation);

        bool CanGoBack { get; }

        void Navigate(PageRedirect pageRedirect);

        void Navigate(string pageName, params string[] args);

        void Navigate(Type pageType, string path, params string[] args);

        void NavigateToForm(Guid formId, params string[] args);

        void NavigateToForm(string name, params string[] args);

        void NavigateToUrl(string url);

        void NavigateToDocument(string column, EntityStub entity);

        void NavigateToMap(double latitude, double longitude);

        void NavigateToMap(double latitude, double longitude, string name);

        /// <summary>
        /// Map overload that takes a free-text search query instead of coordinates.
        /// </summary>
        void NavigateToMap(string searchQuery);

        void GoBack();

        void Reset();

        /// <summary>
        /// Reset variant taking a callback that receives a view model and returns bool.
        /// </summary>
        void ResetWithCallback(Func<IViewModelBase, bool> stopResetCallback);

        IViewModelBase GetCurrentPageModel();
    }
}
