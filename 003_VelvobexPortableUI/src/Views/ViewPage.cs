/*
 * Base page whose view model is resolved by name from the Autofac container and bound as the
 * page's BindingContext. SetParameters takes the navigation arguments, strips the trailing URL,
 * picks the model, lets it redirect, then initializes and binds it before LoadView may redirect as
 * well. A weakly held static Current page is used for back navigation. Dispose and the recursive
 * DisposeView tear a view tree down by disabling layout, clearing bindings, disposing controls and
 * emptying containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Model.Extensions;
using Velvobex.Portable.Model.Helpers;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.Models;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.Views;
using Autofac;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Views
{
    public abstract class ViewPage : ContentPage
    {
        /// <summary>
        /// Reflection handle to VisualElement's declared DisableLayout property; DisposeView sets
        /// it to true on each view before tearing it down.
        /// </summary>
        private static readonly PropertyInfo DisableViewLayout = typeof(VisualElement).GetTypeInfo().GetDeclaredProperty("DisableLayout");

        private string _modelName;

        /// <summary>
        /// Held weakly so a page assigned here can still be collected after it leaves the screen.
        /// </summary>
        private static WeakReference<ViewPage> _currentPage;

        public virtual bool AnimateNavigation => true;
        public bool IsPortrait { get; private set; }
        public string Url { get; private set; }

        private bool IsProvisioned => Bootstrapper.Container.Resolve<IProvisioningService>().IsProvisioned();

        public static ViewPage Current
        {
            get
            {
                // When no page was set or it has been collected, the getter falls back to the
                // current page of MainPage, which it casts to NavigationPage.
                if (_currentPage != null && _currentPage.TryGetTarget(out var page))
                {
                    return page;
                }

                return ((NavigationPage)Application.Current.MainPage).CurrentPage as ViewPage;
            }
            set => _currentPage = value is null ? null : new WeakReference<ViewPage>(value);
        }
        /// <summary>
        /// Starts as an empty array rather than null; SetParameters replaces it with the raw
        /// arguments, URL included.
        /// </summary>
        protected string[] Parameters = new string[0];

        protected ViewPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            if (Application.Current.Resources != null && Application.Current.Resources.TryGetValue("DefaultPageStyle", out var x))
            {
                Style = (Style) x;
            }

            ReferenceCounter.Register(this);
        }

        public async Task<PageRedirect> SetParameters(List<string> arguments)
        {
            // arguments must hold at least a model name and a trailing URL. Example: ["Customer",
            // "id", "null", "/customer"] gives Url "/customer", _modelName "CustomerViewModel" and
            // parms ["id", null], since the literal text null becomes a null entry.
            Parameters = arguments.ToArray();
            string[] parms = Parameters;
            Url = parms.Last();
            parms = parms.Select(s => s == "null" ? null : s).ToArray();
            Array.Resize(ref parms, parms.Length - 1);

            string modelName = parms[0];
            parms = parms.Skip(1).ToArray();
            _modelName = modelName + "ViewModel";
            if (_modelName == "MobSignaturePadPageViewModel")
            {
                _modelName = "BasicDialogViewModel";
            }
            // An existing BindingContext is reused, and then the template lookup below is skipped;
            // the flag is captured before anything changes it.
            bool bindingContextWasNull = BindingContext == null;
            var model = (IViewModelBase)BindingContext ?? Bootstrapper.Container.ResolveKeyed<IViewModelBase>(_modelName);

            try
            {
                // When the first remaining parameter is a GUID and the device is provisioned, the
                // matching resource's friendly name with spaces removed becomes PageName, e.g.
                // "Site Survey" gives "SiteSurvey"; a null name gives "Default".
                if (bindingContextWasNull && parms.Length > 0 && IsProvisioned && Guid.TryParse(parms[0], out Guid templateId))
                {
                    ResourceStub resource = Bootstrapper.Container.Resolve<IResourceRepository>().GetResourceStubForId(templateId);
                    if (resource != null)
                    {
                        model.PageName = (resource.FriendlyName ?? "Default").Replace(" ", "");
                    }
                }
                // The model gets the parameters after the first, or null when none remain; a
                // non-null redirect returns before Initialize runs and before the model is bound.
                var redirect = await model.GetNextPage(NavigationDirection.Forward, (parms.Length > 0) ? parms.Skip(1).ToArray() : null);
                if (redirect != null)
                {
                    return redirect;
                }

                // Initialize, DataBound and ConfigureMenu run before the model becomes
                // BindingContext, and OnLoad with Initial runs last; the cast requires a
                // ViewModelBase.
                model.Initialize(parms);
                model.DataBound();
                model.ConfigureMenu();

                BindingContext = model;

                ((ViewModelBase)BindingContext).OnLoad(NavigationDirection.Initial);
            }
            catch (Exception ex)
            {
                // A failure in the lookup, the redirect check or initialization is logged with the
                // original arguments, shown to the user and turned into CancelNavigation.
                Logger.GetLogger(GetType()).Error(ex, $"Error calling SetParameters. Navigation cancelled. Args: {string.Join(", ", arguments)}");
                Bootstrapper.Container.Resolve<IPageService>().ShowMessage(
                    $"An error has occurred. If the error persists, please contact Velvobex Support Team.\n\nDetails: {ex.Message}",
                    "Oops!");
                return PageRedirect.CancelNavigation;
            }

            return LoadView();
        }

        public IViewModelBase ViewModel => BindingContext as IViewModelBase;

        public string ModelName => _modelName;

        /// <summary>
        /// A null result lets navigation go ahead; anything else is handed back by SetParameters as
        /// a redirect.
        /// </summary>
        protected virtual PageRedirect LoadView()
        {
            return null;
        }

        public virtual void Dispose()
        {
            BindingContext = null;
            DisposeView(Content);
            Content = null;
            if(Resources != null)
            {
                Resources.Clear();
            }
        }

        public static void DisposeView(View view)
        {
            if (view == null)
                return;

            DisableViewLayout.SetValue(view, true);

            view.BindingContext = null;

            // With SkipDisposal set, views only get layout disabled and their binding context
            // cleared; nothing is disposed or emptied.
            if (DeviceConfigurationHelper.SkipDisposal)
            {
                return;
            }

            // An IDisposable view does its own cleanup, so its children are not walked here.
            if (view is IDisposable disposable)
            {
                disposable.Dispose();
                return;
            }

            if (view is Layout<View> layout)
            {
                foreach (var child in layout.Children)
                    DisposeView(child);

                layout.Children.Clear();

                return;
            }

            if (view is TableView table)
            {
                foreach (var section in table.Root)
                {
                    // A disposable cell is disposed and its view not visited; other ViewCells have
                    // their View torn down recursively.
                    foreach (var cell in section)
                    {
                        if (cell is IDisposable dispose)
                        {
                            dispose.Dispose();
                            continue;
                        }

                        if (cell is ViewCell viewCell)
                        {
                            DisposeView(viewCell.View);
                        }
                    }

                    // On iOS, clearing sections and the root is posted to the main thread and
                    // happens after this method returns; elsewhere it runs at once. An exception
                    // is logged as non-fatal and teardown continues.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                section.Clear();
                            }
                            catch (Exception ex)
                            {
                                Logger.GetLogger(typeof(ViewPage)).Error(ex, "Non-fatal error clearing TableSection");
                            }
                        });
                    }
                    else
                    {
                        try
                        {
                            section.Clear();
                        }
                        catch (Exception ex)
                        {
                            Logger.GetLogger(typeof(ViewPage)).Error(ex, "Non-fatal error clearing TableSection");
                        }
                    }
                }

                if (Device.RuntimePlatform == Device.iOS)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            table.Root.Clear();
                        }
                        catch (Exception ex)
                        {
                            Logger.GetLogger(typeof(ViewPage)).Error(ex, "Non-fatal error clearing TableView.Root");
                        }
                    });
                }
                else
                {
                    try
                    {
                        table.Root.Clear();
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(typeof(ViewPage)).Error(ex, "Non-fatal error clearing TableView.Root");
                    }
                }

                return;
            }

            // Content is torn down now but detached later on the main thread, on every platform.
            // Views matching no branch end with only layout disabled and binding cleared.
            if (view is ContentView contentView)
            {
                DisposeView(contentView.Content);
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        contentView.Content = null;
                    }
                    catch (Exception ex)
                    {
                        Logger.GetLogger(typeof(ViewPage)).Error(ex, "Non-fatal error clearing ContentView.Content");
                    }
                });

                return;
            }
        }

        protected virtual bool TryHandleResource(string key, DataTemplate resource)
        {
            return true;
        }

        protected override bool OnBackButtonPressed()
        {
            // Checks the static Current page rather than this one. Returning true on every path
            // keeps the platform from navigating back itself, so going back happens only through
            // GoBackCommand when CanGoBack is true.
            if (Current?.ViewModel is BaseViewModel baseViewModel && baseViewModel.CanGoBack)
            {
                baseViewModel.GoBackCommand.Execute(null);
            }

            return true;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // A square allocation counts as landscape, since width must be strictly smaller than
            // height.
            IsPortrait = width < height;

            base.OnSizeAllocated(width, height);
        }
    }
}
