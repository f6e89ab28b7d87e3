/*
 * Implements dialogs and popup navigation on top of the Xamarin.Forms main page. Most calls are
 * posted through DispatcherHelper to the UI thread. The callback versions report the button
 * pressed through a continuation on the DisplayAlert task, and the async versions return that
 * result. Titles come from the caption when one is given, otherwise from an app title that is read
 * once from the device service and cached.
 */
using System;
using System.Threading.Tasks;
using Velvobex.Portable.Exceptions;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI.Helpers;
using Velvobex.Portable.UI.Views;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.UI
{
    public abstract class PageServiceBase : IPageService
    {
        private string _appTitle;
        private readonly IDeviceService _deviceService;

        protected PageServiceBase(IDeviceService deviceService)
        {
            _deviceService = deviceService;
        }

        /// <summary>
        /// Every argument is ignored: it shows a not-supported notice and never calls the callback.
        /// </summary>
        public void Prompt(string title, string message, bool isPassword, Action<bool, string> callback)
        {
            DispatcherHelper.BeginInvoke(() =>
            {
                Application.Current.MainPage.DisplayAlert(AppTitle, "Sorry, this function is not supported on this device", "Ok");
            });
        }

        public void ShowMessage(string message, Action callback)
        {
            DispatcherHelper.BeginInvoke(() =>
            {
                var task = Application.Current.MainPage.DisplayAlert(AppTitle, message, "Ok");
                // The callback runs when the dialog is dismissed, not when this method returns.
                task.ContinueWith(o => callback?.Invoke());
            });
        }

        public Task ShowMessageAsync(string message)
        {
            return DispatcherHelper.BeginInvokeAsync(() => Application.Current.MainPage.DisplayAlert(AppTitle, message, "Ok"));
        }

        public void ShowMessage(string message, string caption, MessageBoxButton buttons, Action<bool> callback)
        {
            DispatcherHelper.BeginInvoke(() =>
            {
                // Button values not listed here show nothing and never call the callback.
                switch (buttons)
                {
                    case MessageBoxButton.OK:
                        var task = Application.Current.MainPage.DisplayAlert(caption ?? AppTitle, message, "OK");
                        // A single-button alert always reports true.
                        task.ContinueWith(o => callback?.Invoke(true));
                        break;
                    case MessageBoxButton.OKCancel:
                        var task1 = Application.Current.MainPage.DisplayAlert(caption ?? AppTitle, message, "OK", "Cancel");
                        // DisplayAlert returns true for the accept button, the first label, so OK
                        // gives true and Cancel gives false.
                        task1.ContinueWith(o => callback?.Invoke(o.Result));
                        break;
                    case MessageBoxButton.YesNo:
                    // YesNoCancel is shown with only Yes and No, so there is no Cancel choice.
                    case MessageBoxButton.YesNoCancel:
                        string yes = "YES";
                        string no = "NO";

                        // Labels are translated only when the current page's view model is a
                        // BaseViewModel; otherwise the plain YES/NO defaults stay.
                        if (ViewPage.Current.ViewModel is BaseViewModel baseViewModel)
                        {
                            yes = baseViewModel.T["Global_YesLabel|YES"];
                            no = baseViewModel.T["Global_NoLabel|NO"];
                        }

                        var task2 = Application.Current.MainPage.DisplayAlert(caption ?? AppTitle, message, yes, no);
                        task2.ContinueWith(o => callback?.Invoke(o.Result));
                        break;
                }
            });
        }

        public async Task<bool> ShowMessageAsync(string message, string caption, MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    await DispatcherHelper.BeginInvokeAsync(() => Application.Current.MainPage.DisplayAlert(caption ?? AppTitle, message, "OK"));
                    return true;
                case MessageBoxButton.OKCancel:
                    return await DispatcherHelper.BeginInvokeAsync(() => Application.Current.MainPage.DisplayAlert(caption ?? AppTitle, message, "OK", "Cancel"));
                case MessageBoxButton.YesNo:
                case MessageBoxButton.YesNoCancel:
                    string yes = "YES";
                    string no = "NO";

                    if (ViewPage.Current.ViewModel is BaseViewModel baseViewModel)
                    {
                        yes = baseViewModel.T["Global_YesLabel|YES"];
                        no = baseViewModel.T["Global_NoLabel|NO"];
                    }

                    return await DispatcherHelper.BeginInvokeAsync(() => Application.Current.MainPage.DisplayAlert(caption ?? AppTitle, message, yes, no));
                // Any other button value shows no dialog and returns true.
                default:
                    return true;
            }
        }

        public async Task<bool> ShowMessageAsync(string message, string caption, string falseButtonText, string trueButtonText)
        {
            // trueButtonText is passed as the accept button, so the result is true when that
            // button is pressed.
            return await DispatcherHelper.BeginInvokeAsync(() => Application.Current.MainPage.DisplayAlert(caption ?? AppTitle, message, trueButtonText, falseButtonText));
        }

        public void Unsnap()
        {
        }

        public void CreateTile(string tileId, string shortName, string displayName, string page, object[] arguments)
        {
        }

        public virtual void Terminate()
        {
            DispatcherHelper.BeginInvoke(() =>
            {
                var task = Application.Current.MainPage.DisplayAlert("Restart", "An application restart is required", "Ok");
                task.ContinueWith(o => Terminate());
            });
        }

        private string AppTitle
        {
            get
            {
                try
                {
                    // Cached after the first non-null read.
                    return _appTitle ?? (_appTitle = _deviceService.GetDeviceInfo().AppTitle);
                }
                catch (DatabaseConnectionDisabledException)
                {
                    // The Sites page blocks database connections; its messages show without a title.
                    return null;
                }
            }
        }

        public void ShowPopup(object page)
        {
            // Only Rg.Plugins.Popup PopupPage objects are shown; anything else is ignored.
            if (!(page is PopupPage popupPage)) return;
            DispatcherHelper.BeginInvoke(() => PopupNavigation.Instance.PushAsync(popupPage, true));
        }

        public void HidePopup()
        {
            DispatcherHelper.BeginInvoke(() => PopupNavigation.Instance.PopAsync());
        }

        public virtual bool CanNavigateBack()
        {
            return true;
        }

        public void SetFocus(string controlName)
        {
            // Pages that do not implement IFocusAware ignore the request.
            if (ViewPage.Current is IFocusAware focusAware)
                focusAware.SetFocus(controlName);
        }

        public virtual void Blur()
        {
        }
    }
}
