/*
 * Loads script and XAML resources from the velvobex_Resource table and turns them into a cached
 * script engine and a set of UI resource dictionaries. LoadScript builds one script text from
 * every matching "code" row, and GetScriptEngine, GetScriptEngineForResource and GetScript all run
 * or return that text. EnsureLoaded and EnsureResourcesLoaded parse the "xaml" rows and hand them
 * to the XAML service. Reset drops the cached engine and parsed resources so that the next call
 * reads them again. _resourceLock guards the cached engine and resource state in Reset and
 * GetScriptEngine.
 */
using Autofac;
using Velvobex.Portable.Model.Helpers;
using Velvobex.Portable.Database;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Script;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Velvobex.Portable.Model.Repositories
{
    public class SnippetRepository : ISnippetRepository, IResettable
    {
        private readonly object _resourceLock = new object();
        /// <summary>
        /// Set only after a full load, or on a SurveyBuilder device. An early return in
        /// EnsureResourcesLoaded leaves it false, so the next EnsureLoaded tries again.
        /// </summary>
        private bool _resourcesLoaded;

        private readonly ILifetimeScope _lifetime;
        private readonly IDatabaseFactory _databaseFactory;
        private IScriptEngine _scriptEngine;
        /// <summary>
        /// Parsed XAML dictionaries that are passed to IXamlService.ReloadResources. Reset and
        /// EnsureResourcesLoaded replace the list with a new empty one.
        /// </summary>
        private List<IDictionary<object, object>> _resources;
        private IRepositoryContext _context;
        private ISyncEngine _syncEngine;

        private static readonly Logger _logger = Logger.GetLogger(typeof(SnippetRepository));

        public SnippetRepository(ILifetimeScope lifetime, IDatabaseFactory databaseFactory, IRepositoryContext context, ISyncEngine syncEngine)
        {
            _databaseFactory = databaseFactory;
            _context = context;
            _syncEngine = syncEngine;
            _lifetime = lifetime;
        }

        public bool IsWeb { get; set; }

        public event EventHandler<EventArgs> OnReset;

        /// <summary>
        /// Clears the cached state under the lock, so the next GetScriptEngine reruns the script
        /// and the next EnsureLoaded reloads the XAML. OnReset is raised after the lock is
        /// released.
        /// </summary>
        public void Reset()
        {
            lock (_resourceLock)
            {
                _resourcesLoaded = false;
                _resources = new List<IDictionary<object, object>>();
                _scriptEngine = null;

                var dispatcherService = _lifetime.Resolve<IDispatcherService>();
 
                _lifetime.TryResolve<IXamlService>(out _);

                // The timers are cleared through the dispatcher's BeginInvoke, not on the calling
                // thread.
                dispatcherService.BeginInvoke(() =>
                {
                    dispatcherService.ClearTimers();
                });
            }
            OnReset?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the cached engine if there is one. Otherwise it resolves a new engine, runs the
        /// full script in it and caches it.
        /// </summary>
        public IScriptEngine GetScriptEngine()
        {
            lock (_resourceLock)
            {
                if (_scriptEngine != null)
                {
                    return _scriptEngine;
                }

                try
                {
                    var script = LoadScript(null);
                    // If there is no script, a fresh engine is resolved but not cached, so every
                    // call returns a new instance until script rows exist.
                    if ((script == null || script.Length == 0))
                    {
                        return _lifetime.Resolve<IScriptEngine>();
                    }

                    // The engine is cached before Run. If Run throws a non-reset error, the method
                    // still returns this engine.
                    _scriptEngine = _lifetime.Resolve<IScriptEngine>();
                    _scriptEngine.Run(script);
                }
                catch (Exception ex)
                {
                    // A "Resetting database" error clears the cache and is rethrown to the caller.
                    // Any other error is logged, starts a system sync and is not rethrown.
                    if (ex.Message.Contains("Resetting database"))
                    {
                        _scriptEngine = null;
                        throw;
                    }

                    _logger.Error(ex, "Exception retrieving ScriptEngine instance.");
                    _syncEngine.BeginSystemSynchronize();
                }

                return _scriptEngine;
            }
        }

        /// <summary>
        /// Builds a new, uncached engine that runs only the code resources whose Path equals one of
        /// paths. A null or empty array runs every code resource instead. Errors are logged and
        /// start a sync, and the engine is returned anyway.
        /// </summary>
        public IScriptEngine GetScriptEngineForResource(string[] paths)
        {
            var scriptEngine = _lifetime.Resolve<IScriptEngine>();
            try
            {
                scriptEngine.Run(LoadScript(paths));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception retrieving ScriptEngine instance.");
                _syncEngine.BeginSystemSynchronize();
            }

            return scriptEngine;
        }

        public void EnsureLoaded()
        {
            if (_resourcesLoaded)
            {
                return;
            }
            EnsureResourcesLoaded();
        }

        public string GetScript()
        {
            // Returns the same combined text that GetScriptEngine runs, or an empty string if the
            // resource table does not exist.
            return new string(LoadScript(null));
        }

        /// <summary>
        /// Joins the contents of every "xaml" row with a blank line between them, with no trailing
        /// separator. No customer filter is applied here.
        /// </summary>
        public string GetUI()
        {
            var resourceFilter = DBQuery.SelectTableFields("velvobex_Resource", new[] { "ResourceId", "Contents", "Type", "ParentId", "Title" })
                .From("velvobex_Resource")
                .Where("Type", Compare.Equal, DBParam.ParamWithValue("xaml"));

            using (var connection = _databaseFactory.GetConnection())
            {
                var results = connection.ExecuteEntities<Resource>(resourceFilter);

                if (!results.Any())
                {
                    return string.Empty;
                }


                return string.Join("\r\n\r\n", results.Select(r => r.Contents).ToArray());
            }
        }

        /// <summary>
        /// Each non-blank "code" row is appended and followed by "\r\n\r\n". Rows "a" and "b" give
        /// "a\r\n\r\nb\r\n\r\n".
        /// </summary>
        private char[] LoadScript(string[] paths)
        {
            var script = new StringBuilder();
            EntityCollection<Resource> results;

            using (var connection = _databaseFactory.GetConnection())
            {
                if (!connection.TableExists("velvobex_Resource"))
                {
                    return new char[0];
                }

                // Selects code resources but leaves out any Path that starts with "WebContent" or
                // "WebViews". Contents is added to the select list further down.
                var resourceFilter = DBQuery.SelectTableFields("velvobex_Resource", new[] { "ResourceId", "Type", "ParentId", "Title" })
                    .From("velvobex_Resource")
                    .Where("Type", Compare.Equal, DBParam.ParamWithValue("code"))
                        .AndWhereNone(
                            DBComparison.Compare(DBField.Field("Path"), Compare.Like, DBParam.ParamWithValue("WebContent%")),
                             DBComparison.Compare(DBField.Field("Path"), Compare.Like, DBParam.ParamWithValue("WebViews%")));

                // The optional path list is combined with OR, so a row matches if its Path equals
                // any of the given paths.
                if(paths != null && paths.Length > 0)
                {
                    var comparisons = new List<DBComparison>();
                    foreach (var path in paths)
                    {
                        comparisons.Add(DBComparison.Compare(DBField.Field("Path"), Compare.Equal, DBParam.ParamWithValue(path)));
                    }

                    resourceFilter.AndWhereAny(DBComparison.Any(comparisons.ToArray()));
                }

                if (_context.CustomerIdRequired())
                {
                    var id = _context.GetCustomerId();
                    if (id != Guid.Empty)
                    {
                        // When a customer id is set, Contents is taken from the
                        // velvobex_ConvertCustomerXaml database function. A null CustomerId is
                        // treated as equal to the id, so the query keeps shared rows plus that
                        // customer's own rows.
                        resourceFilter
                            .SelectRaw($"[dbo].velvobex_ConvertCustomerXaml(Contents, [Type], [Title], '{id}', 1)").As("Contents")
                            .AndWhere(DBFunction.IsNull("velvobex_Resource", "CustomerId", DBParam.ParamWithValue(id)), Compare.Equal, DBParam.ParamWithValue(id));
                    }
                    else
                    {
                        resourceFilter.Select("Contents");
                    }
                }
                else
                {
                    resourceFilter.Select("Contents");
                }

                results = connection.ExecuteEntities<Resource>(resourceFilter);
            }

            foreach (var result in results)
            {
                var content = result.Contents;
                if (!string.IsNullOrWhiteSpace(content))
                {
                    // Script text that names the fully qualified ICustomerRepository interface is
                    // rewritten to use IClientCustomerRepository.
                    if (content.IndexOf("ICustomerRepository", StringComparison.InvariantCulture) >= 0)
                    {
                        content = content.Replace("Velvobex.Portable.Repositories.ICustomerRepository", "Velvobex.Portable.Repositories.IClientCustomerRepository");
                    }
                    script.Append(content).Append("\r\n\r\n");
                }
            }

            // Copies the builder into a char array one character at a time.
            var scriptChars = new char[script.Length];

            for (var x = 0; x < script.Length; x++)
            {
                scriptChars[x] = script[x];
            }

            return scriptChars;
        }

        private void EnsureResourcesLoaded()
        {
            var deviceInfo = _lifetime.Resolve<IDeviceService>().GetDeviceInfo();
            // SurveyBuilder devices mark the resources as loaded without reading or parsing any
            // XAML.
            if ((deviceInfo.ClientType & SyncDeviceType.SurveyBuilder) == SyncDeviceType.SurveyBuilder)
            {
                _resourcesLoaded = true;
                return;
            }

            EntityCollection<Resource> results;
            using (var connection = _databaseFactory.GetConnection())
            {
                // Returns without setting _resourcesLoaded, so a missing table is checked again on
                // the next call.
                if (!connection.TableExists("velvobex_Resource") || _resourcesLoaded)
                {
                    return;
                }


                _resources = new List<IDictionary<object, object>>();

                // Without velvobex_ResourceRaw, the cached script engine is dropped and the
                // resource list stays empty. _resourcesLoaded stays false and ReloadResources is
                // not called.
                if (!connection.TableExists("velvobex_ResourceRaw"))
                {
                    _scriptEngine = null;
                    return;
                }

                var resourceFilter = DBQuery.SelectTableFields("velvobex_Resource", new[] { "ResourceId", "Contents", "Type", "ParentId", "Title" })
                    .From("velvobex_Resource")
                    .Where("Type", Compare.Equal, DBParam.ParamWithValue("xaml"));

  
                                if ((deviceInfo.ClientType & SyncDeviceType.SurveyBuilder) == SyncDeviceType.SurveyBuilder)
                                {
                                    resourceFilter.AndWhere("Title", Compare.Like, DBParam.ParamWithValue("%.X"));
                                }
                                else
                                {
                                   // Resources whose Title ends in ".X" are left out of this
                                   // query.
                                   resourceFilter.AndWhereNone(DBComparison.Compare(DBField.Field("Title"), Compare.Like, DBParam.ParamWithValue("%.X")));
                                }
   
                results = connection.ExecuteEntities<Resource>(resourceFilter);

                // With no XAML rows, the list stays empty, ReloadResources is skipped and the
                // loaded flag stays false.
                if (!results.Any())
                {
                    return;
                }
            }

            var xaml = _lifetime.Resolve<IXamlService>();
            foreach (var r in results)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(r.Contents))
                    {
                        // The service result is cast to a dictionary. A failed cast or parse is
                        // caught below, so one bad resource is logged and skipped and the rest
                        // still load.
                        var xamlForString = (IDictionary<object, object>)xaml.GetXamlForString(r.Contents, deviceInfo.ClientType);
                
                        if (xamlForString != null && xamlForString.Any())
                        {
                            _resources.Add(xamlForString);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to load XAML for resource id: {0} - {1}", r.ResourceId, r.Title);
                }
            }

            // Runs after the connection is disposed. Only dictionaries that parsed and were not
            // empty reach the XAML service.
            xaml.ReloadResources(_resources);
            _resourcesLoaded = true;
        }
    }
}
