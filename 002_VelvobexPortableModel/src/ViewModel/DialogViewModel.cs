using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models;
using Velvobex.Portable.Model.Survey;
using Velvobex.Portable.Script;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI;
using Velvobex.Portable.Views;
using Jint;
using Jint.Native;

namespace Velvobex.Portable.Model.ViewModel
{
    /// <summary>
    /// Site dialog view model.
    /// </summary>
    public abstract class DialogViewModel : BaseViewModel
    {
        /// <summary>
        /// Static, so the alert throttle and pending-alert flag are shared by every dialog page.
        /// </summary>
        private static DateTime _lastAlert = DateTime.MinValue;
        private ResourceStub _resourceStub;
        private readonly IXamlService _xamlService;
        private static bool _hasAlerts;

        protected IXamlService XamlService
        {
            get { return _xamlService; }
        }

        protected Dictionary<string, Object> _pageConfig = new Dictionary<string, object>();

        protected DialogViewModel(ILifetimeScope lifetime)
            : base(lifetime.Resolve<IDispatcherService>(), lifetime)
        {
            _xamlService = lifetime.Resolve<IXamlService>();

            SearchBoxPlaceholder = T["Global_SearchBoxPlaceholder|Search"];
        }

        public IScriptEngine ScriptEngine => SnippetRepository.GetScriptEngine();

        public string SearchBoxPlaceholder { get; set; }

        public ResourceStub Resource
        {
            get
            {
                return _resourceStub;
            }
            set
            {
                if (!ReferenceEquals(_resourceStub, value))
                {
                    _resourceStub = value;
                    RaisePropertyChanged(() => Resource);
                }
            }
        }

        /// <summary>
        /// Name of the dialog, taken from the resource or else from the page title.
        /// </summary>
        public virtual string CodeFriendlyDialogName
        {
            get
            {
                if (Resource != null)
                {
                    return Resource.FriendlyName;
                }

                // Without a resource the page title with spaces removed is used, so "Job List"
                // gives "JobList".
                return PageTitle.Replace(" ", "");
            }
        }

        /// <summary>
        /// Name of the table specified in the menu configuration
        /// </summary>
        public virtual string CodeFriendlyTableName
        {
            get
            {
                return String.Empty;
            }
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Parameters[0] must be the resource GUID; it is stripped so subclasses see only their
            // own parameters from index 0.
            var resourceId = new Guid(Parameters[0]);
            Parameters = Parameters.Skip(1).ToArray();
            Resource = ResourceRepository.GetResourceStubForId(resourceId);

            // PageName becomes the prefix for every page script call, so it must be set before
            // Initialize is called.
            var pageName = Resource.FriendlyName ?? "Default";
            PageTitle = pageName;
            T.Context = pageName;
            PageName = pageName;

            CallFunction("Initialize", this);
        }

        protected override void OnDataBound()
        {
            // A ConfigurePage result replaces the whole page config; a non-object or null result
            // keeps the previous values.
            var config = CallFunction("ConfigurePage", this) as JsObject;
            if (config != null)
            {
                _pageConfig.Clear();

                foreach (var p in config)
                {
                    _pageConfig.Add(p.Key, p.Value);
                }
            }

            if (FunctionExists("DataBound"))
            {
                CallFunction("DataBound");
            }
        }

        protected override void OnConfigureMenu()
        {
            base.OnConfigureMenu();

            // stub configure menu - to be overridden for each script
            CallFunction("ConfigureMenu", menuItems);
        }

        /// <summary>
        /// Bindings to unknown properties resolve to a page script function first, then a global
        /// one, otherwise null.
        /// </summary>
        protected override object ReturnMissingProperty(string propertyName)
        {
            // See if there's a script function with the property name
            if (FunctionExists(propertyName))
            {
                return CallFunction(propertyName);
            }
            if (GlobalFunctionExists(propertyName))
            {
                return (CallGlobalFunction(propertyName));
            }

            return null;
        }

        protected override void OnPropertyBucketChanged(string propertyName, object oldValue, object newValue)
        {
            base.OnPropertyBucketChanged(propertyName, oldValue, newValue);
            CallFunction("OnPropertyChanged", propertyName, oldValue, newValue);
        }

        public override void OnLoad(NavigationDirection direction)
        {
            try
            {
                // Script errors are logged and swallowed so the base load still runs.
                CallFunction("Load", direction.ToString());
            }
            catch (Exception exc)
            {
                Log.Error(exc, "OnLoad");
            }

            base.OnLoad(direction);
        }

        public override Orientation GetOrientation()
        {
            var orientation = CallFunction("GetOrientation");
            if (orientation != null && !String.IsNullOrWhiteSpace(orientation.ToString()))
            {
                // The script's string is parsed case-insensitively; a name that is not an
                // Orientation member throws.
                return (Orientation)Enum.Parse(typeof(Orientation), orientation.ToString(), true);
            }

            return base.GetOrientation();
        }

        public override Task<PageRedirect> GetNextPage(NavigationDirection mode, string[] parameters)
        {
            if (FunctionExists("GetNextPage"))
            {
                return Task.FromResult((CallFunction("GetNextPage", mode.ToString(), parameters)) as PageRedirect);
            }

            return base.GetNextPage(mode, parameters);
        }

        protected override void OnSyncComplete(SyncResultEventArgs e)
        {
            // Page handler runs before the global handler, and both before the base, then alert
            // changes are checked.
            CallFunction("SyncComplete", e);

            CallGlobalFunction("GlobalEvents.SyncComplete", this, e);

            base.OnSyncComplete(e);

            var syncChanges = e.Changes.GetChangesForTable("velvobex_Alert");

            // Only inserted or updated alert rows flag new alerts; deletions alone do not.
            if (syncChanges == null || syncChanges.Inserted + syncChanges.Updated == 0)
            {
                return;
            }

            var notificationService = Bootstrapper.Resolve<INotificationService>();

            // In the background with push registered, the push notification covers the alert, so
            // no toast is queued.
            if (notificationService.IsInBackground && notificationService.RegisteredForPushNotifications)
            {
                // ignore new alerts
                logger.Info("{0} alert(s) arrived, ignoring them as in background and push registered", syncChanges);
                return;
            }

            _hasAlerts = true;
        }

        protected override void OnSyncFailure(SyncEngineFailureEventArgs e)
        {
            CallGlobalFunction("GlobalEvents.SyncFailure", this, e);
        }

        internal void ShowAlert()
        {
            var notificationService = Bootstrapper.Resolve<INotificationService>();

            // At most one toast every two seconds, and only when a sync flagged alerts or the
            // service reports some.
            if ((DateTime.Now.Subtract(_lastAlert).TotalSeconds < 2) || (!_hasAlerts && !notificationService.HasAlerts()))
            {
                return;
            }

            _lastAlert = DateTime.Now;

            var alert = notificationService.GetFirstAlert();
            // The flag is cleared only once no alert remains, so each call shows the next one.
            if (alert == null)
            {
                _hasAlerts = false;
                return;
            }

            logger.Info("Showing toast for alert {0}", alert.AlertId);

            // Missing alert fields default to sound "Sound07", vibrate on and a badge increment of
            // 1.
            notificationService.ShowToast(alert.Message, alert.Sound ?? "Sound07", alert.Vibrate ?? true, alert.BadgeIncrement ?? 1, alert.AlertId);
            notificationService.MarkAlertShown(alert.AlertId);
        }

        public override void OnRefresh(NavigationDirection direction, string previousPage)
        {
            try
            {
                CallFunction("Refresh", direction.ToString(), previousPage, this);
            }
            catch (Exception exc)
            {
                Log.Error(exc, "OnRefresh");
            }

            base.OnRefresh(direction, previousPage);
        }

        public override void OnUnload()
        {
            // stub unload - to be overridden for each script
            try
            {
                CallFunction("Unload");
            }
            catch (Exception exc)
            {
                Log.Error(exc, "OnUnload");
            }

            base.OnUnload();
        }

        /// <summary>
        /// Handles the clicked event on a menu item or toolbar item, passing the ItemName configuration as the clicked value.  
        /// Matches to the same method in the 'script' 
        /// </summary>
        public RelayCommand<String> MenuClickedCommand => new RelayCommand<string>(
            (string e) =>
            {
                if (e == null)
                {
                    return;
                }

                try
                {
                    // stub menuClicked - to be overridden for each script
                    CallFunction("MenuClicked", e);
                }
                catch (Exception exc)
                {
                    Log.Error(exc, "onMenuClicked");
                }
            });

        /// <summary>
        /// Check if a function exists in the script
        /// </summary>
        /// <param name="function"></param>
        /// <returns></returns>
        public bool FunctionExists(string function)
        {
            if (String.IsNullOrWhiteSpace(PageName))
            {
                return false;
            }
            // Page functions live under the page name, so "Load" on page "JobList" is looked up as
            // "JobList.Load".
            return ScriptEngine.HasFunction(PageName + "." + function);
        }

        /// <summary>
        /// Check if a global function exists in the script
        /// </summary>
        /// <param name="function"></param>
        /// <returns></returns>
        public bool GlobalFunctionExists(string function)
        {
            return ScriptEngine.HasFunction(function);
        }

        /// <summary>
        /// Safe call of a script function
        /// </summary>
        /// <param name="function">Name of a function within the script</param>
        /// <param name="args">params arguments passing</param>
        public object CallFunction(string function, params object[] args)
        {
            // With no page name no script is run and null is returned.
            if (String.IsNullOrWhiteSpace(PageName))
            {
                return null;
            }

            return CallGlobalFunction(PageName + "." + function, args);
        }

        /// <summary>
        /// Safe call of a script function outside of a page (global)
        /// </summary>
        /// <param name="function">Name of a function within the script</param>
        /// <param name="args">params arguments passing</param>
        public object CallGlobalFunction(string function, params object[] args)
        {
            List<object> arguments = new List<object>(args);
            return ScriptEngine.CallFunction(function, arguments.ToArray());
        }

        /// <summary>
        /// Safe call of a script function
        /// </summary>
        /// <param name="function">Name of a function within the script</param>
        /// <param name="args">params arguments passing</param>
        public Task CallFunctionAsync(string function, params object[] args)
        {
            if (String.IsNullOrWhiteSpace(PageName))
            {
                return Task.FromResult((object)null);
            }

            return CallGlobalFunctionAsync(PageName + "." + function, args);
        }

        /// <summary>
        /// Safe call of a script function outside of a page (global)
        /// </summary>
        /// <param name="function">Name of a function within the script</param>
        /// <param name="args">params arguments passing</param>
        public Task CallGlobalFunctionAsync(string function, params object[] args)
        {
            List<object> arguments = new List<object>(args);

            // Unlike the synchronous call, a missing function gives a completed task instead of
            // calling the engine.
            return ScriptEngine.HasFunction(function) ? ScriptEngine.CallFunctionAsync(function, arguments.ToArray()) : Task.FromResult((object)null);
        }

        /// <summary>
        /// Overridable dialog validation -to be implemented by calling dialog.
        /// </summary>
        public string OnValidate(string property)
        {
            return CallFunction("OnValidate", property) as string;
        }

        public override void OnProximityScan(ProximityData[] proximityData)
        {
            // The script gets the first scan, or null when the array is empty, plus the full
            // array.
            CallFunction("OnProximityScan", proximityData.FirstOrDefault(), proximityData);
        }

        public override void OnBackKeyPress(CancelEventArgs cancelEventArgs)
        {
            base.OnBackKeyPress(cancelEventArgs);
            if (FunctionExists("OnBackKeyPress"))
            {
                // Defining OnBackKeyPress in the script always cancels the default back action;
                // the script decides what happens, without being awaited.
                cancelEventArgs.Cancel = true;
                CallFunctionAsync("OnBackKeyPress");
            }
        }

        #region Survey Model

        /// <summary>
        /// Creates a survey model.
        /// </summary>
        /// <param name="surveyHeaderId">The survey header identifier.</param>
        /// <param name="parentAnswerId">The parent answer identifier.</param>
        /// <param name="nfcQuestion">The NFC question.</param>
        /// <param name="nfcData">The NFC data.</param>
        /// <param name="configOverride">The configuration override.</param>
        /// <returns>SurveyModel.</returns>
        public SurveyModel CreateSurveyModel(string surveyHeaderId, string parentAnswerId, string nfcQuestion, string nfcData, JsObject configOverride)
        {
            var vm = new SurveyModel(lifetime);
            // An empty parent answer id becomes null; any other value must be a GUID string.
            vm.Load(new Guid(surveyHeaderId), String.IsNullOrEmpty(parentAnswerId) ? (Guid?)null : new Guid(parentAnswerId), nfcQuestion, nfcData, configOverride, false, false, null, this);
            return vm;
        }

        /// <summary>
        /// Creates a survey model  Extended supporting repeatable items
        /// </summary>
        /// <param name="surveyHeaderId">The survey header identifier.</param>
        /// <param name="parentAnswerId">The parent answer identifier.</param>
        /// <param name="nfcQuestion">The NFC question.</param>
        /// <param name="nfcData">The NFC data.</param>
        /// <param name="configOverride">The configuration override.</param>
        /// <param name="repeatableItemIndex">Optional formindex of the repeatable group (null if not a repeatable group).</param>
        /// <returns>SurveyModel.</returns>
        public SurveyModel CreateSurveyModelEx(string surveyHeaderId, string parentAnswerId, string nfcQuestion, string nfcData, JsObject configOverride, decimal? repeatableItemIndex)
        {
            var vm = new SurveyModel(lifetime);
            vm.Load(new Guid(surveyHeaderId), String.IsNullOrEmpty(parentAnswerId) ? (Guid?)null : new Guid(parentAnswerId), nfcQuestion, nfcData, configOverride, false, false, null, this, repeatableItemIndex);
            return vm;
        }

        #endregion
    }
}
