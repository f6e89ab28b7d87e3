/*
 * Routes the app's page navigation through one Xamarin.Forms NavigationPage, which is taken lazily
 * from the application's main page. A path-based call first looks for a user form resource with
 * that path. If one is found, the snippet script engine picks which dialog page shows it;
 * otherwise the path maps by name to a page class. A forward navigation creates the page, lets it
 * bind its arguments on a background thread, and then follows any redirect it returns or pushes
 * it. Going back pops the page, unloads and later disposes it, and lets the revealed model
 * redirect or refresh. A shared _isNavigating flag blocks overlapping navigations, and pushed
 * pages raise Navigating, which can cancel and pop them, and then Navigated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Hardware;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Model.Helpers;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.Models;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Script;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI.Helpers;
using Velvobex.Portable.UI.UI;
using Velvobex.Portable.UI.Views;
using Velvobex.Portable.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.UI
{
    public class NavigationService : INavigationService
    {
        /// <summary>
        /// Paths in this set skip the form-resource lookup in Navigate, so a user form with one of
        /// these names cannot take the place of the built-in page.
        /// </summary>
        private static readonly HashSet<string> _builtInPages = new HashSet<string>
        {
            "Main",
            "Provision",
            "Sites",
            "InitialSync",
            "Login",
            "SignUp",
            "Register",
            "ConfirmRegister",
        };

        private readonly ILifetimeScope scope;
        private readonly IResourceRepository _resourceRepository;
        private readonly ISnippetRepository _snippetRepository;
        /// <summary>
        /// Holds the injected collector only when it is the concrete GarbageCollector, because the
        /// `as` cast gives null otherwise; in that case RunOnce is never set after a navigation.
        /// </summary>
        private readonly GarbageCollector _garbageCollector;
        private INativeService _nativeService;
        /// <summary>
        /// Cached by EnsureMainFrame on first use; all push and pop calls go through it.
        /// </summary>
        private NavigationPage _mainPage = null;
        private readonly IPageService _pageService;
        /// <summary>
        /// Guard against overlapping navigations. Navigate and GoBackInternal set it, CanGoBack
        /// reports false while it is set, and each completed, redirected or aborted pass clears it.
        /// </summary>
        private bool _isNavigating = false;
        private static DateTime _lastGC = DateTime.MinValue;

        /// <summary>
        /// True when the resource repository has a stub for the path, which is the same lookup
        /// Navigate uses to decide whether a path is a user form.
        /// </summary>
        public bool ResourceExists(string path)
        {
            return _resourceRepository.GetResourceStubForPath(path) != null;
        }

        public event EventHandler<NavigatingCancelEventArgs> Navigating;
        public event EventHandler<NavigatedEventArgs> Navigated;

        public NavigationService(ILifetimeScope scope, IResourceRepository resourceRepository, ISnippetRepository snippetRepository, IPageService pageService, IGarbageCollector garbageCollector, INativeService nativeService)
        {
            this.scope = scope;
            this._nativeService = nativeService;
            _resourceRepository = resourceRepository;
            _snippetRepository = snippetRepository;
            _pageService = pageService;
            _garbageCollector = garbageCollector as GarbageCollector;
        }

        /// <summary>
        /// The flags are checked in a fixed order: GoBack wins over Reset, and Reset wins over a
        /// normal navigation. A redirect with Cancel set and neither other flag does nothing.
        /// </summary>
        public void Navigate(PageRedirect pageRedirect)
        {
            if (pageRedirect.GoBack)
            {
                GoBack();
            }
            else if (pageRedirect.Reset)
            {
                Reset();
            }
            else if (!pageRedirect.Cancel)
            {
                Navigate(pageRedirect.Page, pageRedirect.Parameters);
            }
        }

        public void Navigate(string path, params string[] args)
        {
            // The page type is found by name convention, e.g. "Login" resolves to
            // Velvobex.Portable.UI.Views.LoginPage; Type.GetType returns null for an unknown name.
            Navigate(Type.GetType("Velvobex.Portable.UI.Views." + path + "Page"), path, args);
        }

        /// <summary>
        /// Forward navigation. A non-built-in path that matches a form resource is handed to
        /// NavigateToForm, which returns here with a dialog page type. Otherwise the page is
        /// created and its parameters are bound, and the page is pushed on the UI dispatcher.
        /// </summary>
        public void Navigate(Type pageType, string path, params string[] args)
        {
            BaseViewModel viewModel = null;
            ViewPage page = null;
            List<string> arguments = null;

            // This is a hack. If we are dealing with built-in pages (Main, Provision, etc) render them right away.
            // We need to whitelist this because users could have created forms called Main, Provision, etc.
            if (!_builtInPages.Contains(path))
            {
                var resource = _resourceRepository.GetResourceStubForPath(path);
                if (resource != null)
                {
                    NavigateToForm(resource.ResourceId, args);
                    return;
                }
            }

            // This check comes after the form lookup, so a form path reaches NavigateToForm even
            // while a navigation is running; the dialog navigation it starts is then dropped here.
            if (_isNavigating)
                return;

            _isNavigating = true;

            // Page parameters are the path, then the caller's args, then the URL. For example,
            // Navigate("Login", "x") gives ["Login", "x",
            // "/Views/Login.xaml?PageName=Login&arg1=x"].
            arguments = new List<string>();
            arguments.Add(path);
            if (args != null)
            {
                arguments.AddRange(args);
            }

            // Try to adjust the URL to reflect what args are actually being bound.
            arguments.Add(GetUrlForPage(path, args));

            // If no NavigationPage is the main page yet, the guard is released and nothing is
            // navigated.
            if (!EnsureMainFrame())
            {
                _isNavigating = false;
                return;
            }


            // Captures the outgoing page's model so it can be marked busy, released on a redirect,
            // and unloaded once the new page is pushed.
            viewModel = (ViewPage.Current == null) ? null : ViewPage.Current.ViewModel as BaseViewModel;
            try
            {
                // If the type cannot be created, the guard is released before rethrowing so later
                // navigations are not blocked. This includes a null type from an unmatched name in
                // Navigate(string).
                page = (ViewPage)Activator.CreateInstance(pageType);
            }
            catch
            {
                _isNavigating = false;
                throw;
            }

            DispatcherHelper.BeginInvoke(async () =>
            {
                try
                {
                    if (viewModel != null)
                    {
                        viewModel.IsWorking = true;
                    }

                    // We do the below on a background thread.
                    // All of this enables us to keep navigation responsive..
                    // If we map them to the actual navigation methods below, we would experience a massive performance hit.
                    ViewPage.Current = page;
                    // SetParameters returns a redirect when the page wants another destination
                    // instead of being shown.
                    PageRedirect redirect = await Task.Run(() => page.SetParameters(arguments));
                    ViewPage.Current = null;

                    // The guard is cleared before Navigate(redirect) because that call would
                    // otherwise return at the _isNavigating check; the old model's busy flag is
                    // cleared too, since it stays on screen.
                    if (redirect != null)
                    {
                        _isNavigating = false;
                        if (viewModel != null)
                        {
                            viewModel.IsWorking = false;
                        }
                        Navigate(redirect);
                        return;
                    }
                    else
                    {
                        // We call Blur to set IsWorking to false and allow the commands etc to work again.
                        _pageService.Blur();
                    }
                }
                catch (Exception ex)
                {
                    if (viewModel != null)
                    {
                        viewModel.IsWorking = false;
                    }

                    // Disregard model errors if we aren't in the page.
                    if (ViewPage.Current is SplashBasePage)
                    {
                        Logger.GetLogger(this.GetType()).Fatal(ex, "Error navigating to {0}.", page.Url);
                        _pageService.ShowMessage($"An error has occurred. Please restart Velvobex. If the error persists, please contact Velvobex Support Team.\n\nDetails: {ex.Message}", "Oops!");
                    }
                }

                // The push also runs after a caught exception, so a page whose parameters failed
                // to bind is still shown.
                await _mainPage.Navigation.PushAsync(page, page.AnimateNavigation);

                // Call optional OnUnload method on old page. This is often needed in apps.
                if (viewModel != null)
                {
                    try
                    {
                        viewModel.OnUnload();
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(this.GetType()).Error(ex, "Error calling OnUnload");
                    }
                }

                // The guard is cleared only after the push and the OnUnload call, so a navigation
                // requested during the animation is ignored.
                _isNavigating = false;
                if (_garbageCollector != null)
                    _garbageCollector.RunOnce = true;
            });
        }

        /// <summary>
        /// Pops to the root page, then loads Main through the built-in path, which skips the form
        /// lookup.
        /// </summary>
        public void Reset()
        {
            DispatcherHelper.BeginInvoke(async () =>
            {
                await _mainPage.PopToRootAsync(true);
                Navigate("Main");
            });
        }

        /// <summary>
        /// Steps back one page at a time until the callback returns true for the revealed page's
        /// model.
        /// </summary>
        public void ResetWithCallback(Func<IViewModelBase, bool> stopResetCallback)
        {
            GoBackInternal(stopResetCallback);
        }

        public IViewModelBase GetCurrentPageModel()
        {
            return ViewPage.Current?.ViewModel;
        }

        public void GoBack()
        {
            GoBackInternal(null);
        }

        /// <summary>
        /// Pops the current page and then handles the page beneath it. When redirectCallback
        /// returns false for the revealed model, the method calls itself and pops another page.
        /// </summary>
        private void GoBackInternal(Func<IViewModelBase, bool> redirectCallback)
        {
            if (!EnsureMainFrame() || !CanGoBack)
                return;

            // Set only after CanGoBack passed, because CanGoBack returns false while this flag is
            // set.
            _isNavigating = true;

            DispatcherHelper.BeginInvoke(async () =>
            {
                IViewModelBase oldModel = null;

                // The URL of the page being left is read before the pop and passed to the revealed
                // model's OnRefresh.
                string url = ViewPage.Current.Url;
                var poppedPage = await _mainPage.PopAsync(true);
                var oldViewPage = poppedPage as ViewPage;
                if (oldViewPage != null)
                {
                    oldModel = oldViewPage.ViewModel;
                }

                // Clearing the binding context detaches the popped page from its model before the
                // model is unloaded and cleaned up.
                poppedPage.BindingContext = null;

                // Unload, then dispose of the old page and model
                if (oldModel != null)
                {
                    // Unload and disposal run off the UI thread. Disposal waits two seconds and is
                    // skipped when DeviceConfigurationHelper.SkipDisposal is set; errors at either
                    // stage are only logged.
                    Task.Run(async () =>
                    {
                        try
                        {
                            oldModel.OnUnload();
                        }
                        catch (Exception ex)
                        {
                            Logger.GetLogger(this.GetType()).Error(ex, "Non-fatal error calling OnUnload.");
                        }

                        if (DeviceConfigurationHelper.SkipDisposal)
                        {
                            return;
                        }

                        // Give the view a little time to cleanup
                        await Task.Delay(2000);

                        try
                        {
                            oldViewPage.Dispose();
                            oldModel.Cleanup();
                        }
                        catch (Exception ex)
                        {
                            Logger.GetLogger(this.GetType()).Error(ex, "Non-fatal error disposing of old page and model.");
                        }
                    });
                }

                // After the pop, the last entry in the navigation stack is the page now shown;
                // this cast assumes it is a ViewPage.
                ViewPage pageInBackStack = (ViewPage) _mainPage.Navigation.NavigationStack.Last();

                var newModel = (BaseViewModel) pageInBackStack.ViewModel;
                if (newModel != null)
                {
                    // The callback returns false to keep stepping back; each step pops one more
                    // page. The current pass releases the guard and stops here.
                    if (redirectCallback != null && !redirectCallback(newModel))
                    {
                        _isNavigating = false;
                        GoBackInternal(redirectCallback);
                        return;
                    }

                    // The revealed model may send the user elsewhere instead of refreshing. A
                    // non-null redirect releases the guard and starts that navigation.
                    var redirect = await Task.Run(() => newModel.GetNextPage(NavigationDirection.NavigatedBack, new string[0]));
                    if (redirect != null)
                    {
                        _isNavigating = false;
                        Navigate(redirect);
                        return;
                    }
                    else
                    {
                        try
                        {
                            newModel.OnRefresh(NavigationDirection.NavigatedBack, url);
                        }
                        finally
                        {
                            // We release this after OnRefresh so that any commands that the user might fire can get queued properly.
                            newModel.IsWorking = false;
                        }
                    }
                }

                _isNavigating = false;
            });
        }

        /// <summary>
        /// Builds the XAML-style URL for a page by numbering the arguments from 1 and URL-encoding
        /// each one. For example, "Login" with ["a b", "x"] gives
        /// "/Views/Login.xaml?PageName=Login&amp;arg1=a+b&amp;arg2=x".
        /// </summary>
        private string GetUrlForPage(string path, string[] args)
        {
            var url = string.Format("/Views/{0}.xaml?PageName={0}", path);
            int ctr = 1;
            if (args != null)
            {
                foreach (var arg in args)
                {
                    url += "&arg" + ctr + "=" + WebUtility.UrlEncode(arg);
                    ctr++;
                }
            }
            return url;
        }

        public void NavigateToForm(Guid formId, params string[] args)
        {
            var formStub = _resourceRepository.GetResourceStubForId(formId);
            if (formStub == null)
                throw new InvalidOperationException($"Cannot find form with id {formId}");

            NavigateToForm(formStub, args);
        }

        public void NavigateToForm(string path, params string[] args)
        {
            var formStub = _resourceRepository.GetResourceStubForPath(path);
            if (formStub == null)
                throw new InvalidOperationException($"Cannot find form with path {path}");

            NavigateToForm(formStub, args);
        }

        public void NavigateToUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            if (!url.ToUpper().StartsWith("HTTP"))
            {
                url = "http://" + url;
            }

            Device.OpenUri(new Uri(url));
        }

        /// <summary>
        /// Reads the file name from the named column and the storage identifier from the column
        /// name plus "_Identifier". The storage service supplies a path and stream for the native
        /// opener, and the stream is disposed once OpenDocument returns.
        /// </summary>
        public void NavigateToDocument(string column, EntityStub entity)
        {
            string filename = entity[column]?.ToString();
            string extension = Path.GetExtension(filename);
            string identifier = entity[column + "_Identifier"]?.ToString();
            var storageService = scope.Resolve<IDocumentServicesFactory>().GetDocumentStorageService(scope);
            string tempDir = storageService.GetDocumentPathForIdentifier(Guid.Empty, identifier);
            using (Stream fileStream = storageService.GetDocumentStreamFromIdentifier(Guid.Empty, identifier))
            {
                _nativeService.OpenDocument(filename, tempDir, extension, fileStream);
            }
        }

        public void NavigateToMap(double latitude, double longitude, string name)
        {
            var formattedLocation = $"{latitude},{longitude}";

            // Device.OnPlatform picks the iOS, Android or third-platform value. On the third
            // platform the URI is null, so new Uri throws and the catch shows the message instead.
            var mapUri = Device.OnPlatform(
                $"http://maps.apple.com/?ll={formattedLocation}&q={Uri.EscapeUriString(name)}",
                $"geo:{latitude},{longitude}?z=16",
                null);

            try
            {
                Device.OpenUri(new Uri(mapUri));
            }
            catch
            {
                _pageService.ShowMessage("Cannot open Map application", "Oops!");
            }
        }

        /// <summary>
        /// With no place name, the formatted coordinates are used as the map label.
        /// </summary>
        public void NavigateToMap(double latitude, double longitude)
        {
            NavigateToMap(latitude, longitude, $"{latitude},{longitude}");
        }

        /// <summary>
        /// The query is escaped once and then inserted as the address on iOS or as the q parameter
        /// of a geo URI on Android.
        /// </summary>
        public void NavigateToMap(string searchQuery)
        {
            searchQuery = Uri.EscapeUriString(searchQuery);
            var mapUri = Device.OnPlatform(
                $"http://maps.apple.com/?address={searchQuery}",
                $"geo:0,0?z=16&q={searchQuery}",
                null);

            try
            {
                Device.OpenUri(new Uri(mapUri));
            }
            catch
            {
                _pageService.ShowMessage("Cannot open Map application", "Oops!");
            }
        }

        /// <summary>
        /// The page arguments start with the form's resource id, followed by the caller's args.
        /// Reports go to no page from this method and only get the id appended again; for any other
        /// type, the form script's GetFormType result picks the dialog page.
        /// </summary>
        private void NavigateToForm(ResourceStub formStub, string[] args)
        {
            List<string> arguments = new List<string>();
            arguments.Add(formStub.ResourceId.ToString());

            if (args != null)
            {
                arguments.AddRange(args);
            }

            IScriptEngine scriptEngine = _snippetRepository.GetScriptEngine();
            if (formStub.Type == "report")
            {
                arguments.Add(formStub.ResourceId.ToString());
            }
            else
            {
                // Calls the script function named after the form, such as MyForm.GetFormType. A
                // null or non-string result throws below.
                string formType = scriptEngine.CallFunction($"{formStub.FriendlyName}.GetFormType") as string;

                if (formType != null)
                {
                    //Navigating to ListDialog. Supports retaining selected elements for the list
                    if (formType == "ListDialog")
                    {
                        //This variable checks whether a list form retains selected elements.
                        var isRetained = scriptEngine.CallFunction($"{formStub.FriendlyName}.RetainListElement") as string;
                        var retainBooleanExists = !String.IsNullOrEmpty(isRetained);
                        bool retainList;
                        // The retained-list page is used only when RetainListElement returns text
                        // that Boolean.TryParse reads as true, such as "True". A null result, an
                        // empty string, "false" or an unparseable value gives the regular list
                        // page.
                        var tryParse = Boolean.TryParse(isRetained, out retainList);
                        if ((retainBooleanExists && tryParse) ? retainList : false)
                        {
                            //Navigates to the list with retained elements if the RetainListElement() function returns true
                            Navigate(typeof(ListDialogPageWithRetainedElement), "ListDialog", arguments.ToArray());
                        }
                        else
                        {
                            //Navigates to a regular list form if RetainListElement() is not set or false
                            Navigate(typeof(ListDialogPage), "ListDialog", arguments.ToArray());
                        }
                    }

                    // These checks are separate ifs, not else-ifs. A form type that matches none
                    // of the four names leads to no navigation and no exception.
                    if (formType == "DetailDialog")
                    {
                        Navigate(typeof(DetailDialogPage), "DetailDialog", arguments.ToArray());
                    }
                    if (formType == "BasicDialog")
                    {
                        Navigate(typeof(BasicDialogPage), "BasicDialog", arguments.ToArray());
                    }
                    if (formType == "MapDialog")
                    {
                        Navigate(typeof(MapDialogPage), "MapDialog", arguments.ToArray());
                    }
                }
                else
                {
                    throw new InvalidOperationException(
                        $"{formStub.FriendlyName}.GetFormType has not returned a valid form type (BasicDialog, DetailDialog, ListDialog).");
                }
            }

        }

        public void Suspend()
        {

        }

        public void Resume(bool retryNavigation)
        {
        }

        /// <summary>
        /// False while a navigation is in progress. Otherwise true when the current page is not a
        /// ViewPage or has no model, and in all other cases the model's CanGoBack decides.
        /// </summary>
        public bool CanGoBack
        {
            get
            {
                if (_isNavigating)
                    return false;

                EnsureMainFrame();

                var currentPage = _mainPage.CurrentPage as ViewPage;

                return currentPage == null || currentPage.ViewModel == null || currentPage.ViewModel.CanGoBack;
            }
        }

        public bool ResetModelCache { get; set; }

        /// <summary>
        /// Finds the NavigationPage once and caches it. Later calls return at the null check, so
        /// the Pushed and Popped handlers are subscribed only once. Returns false while the main
        /// page is not a NavigationPage.
        /// </summary>
        private bool EnsureMainFrame()
        {
            if (_mainPage != null)
                return true;

            _mainPage = Application.Current.MainPage as NavigationPage;
            if (_mainPage != null)
            {
                _mainPage.Pushed += MainPage_Pushed;
                _mainPage.Popped += MainPage_Popped;
            }

            return _mainPage != null;
        }

        private void MainPage_Popped(object sender, NavigationEventArgs e)
        {
        }

        /// <summary>
        /// Raised for every push on the main NavigationPage, including pushes from other code,
        /// except ListPickerDialog pages. Each push raises Navigating and then Navigated with the
        /// pushed page's model, which can be null.
        /// </summary>
        private async void MainPage_Pushed(object sender, NavigationEventArgs e)
        {
            if (e.Page is ListPickerDialog)
                return;

            IViewModelBase viewModel = null;
            if (e.Page is ViewPage && ((ViewPage) e.Page).ViewModel != null)
            {
                viewModel = ((ViewPage) e.Page).ViewModel;
            }

            if (Navigating != null)
            {
                var args = new NavigatingCancelEventArgs(false, viewModel);
                this.Navigating(sender, args);
                // A subscriber that sets Cancel undoes the push by popping the page, and Navigated
                // is not raised for it.
                if (args.Cancel)
                {
                    await _mainPage.PopAsync();
                    return;
                }
            }

            if (this.Navigated != null)
            {
                this.Navigated(sender, new NavigatedEventArgs(viewModel));
            }
        }
    }
}
