/*
 * Looks up UI resources in velvobex_Resource and memoizes the lightweight stubs it reads. Stubs
 * found by path or by id share one dictionary keyed by the hash code of the path string or of the
 * Guid, and Reset empties it. Path lookups also try the path with a platform suffix, which is
 * chosen once from the device client type. Full resources with Contents are read from the database
 * on every call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Portable.Model.Repositories
{
    public class ResourceRepository : IResourceRepository, IResettable
    {
        private readonly IDatabaseFactory _databaseFactory;
        private readonly ISchemaService _schemaService;
        /// <summary>
        /// Keys are GetHashCode values of either a path string or a resource Guid; both kinds of
        /// lookup share this one plain dictionary.
        /// </summary>
        private readonly Dictionary<int, ResourceStub> _resourceCache = new Dictionary<int, ResourceStub>();

        /// <summary>
        /// Null means the suffix has not been computed yet; an empty string means the device uses
        /// no suffix.
        /// </summary>
        private string _resourceSuffix;

        public ResourceRepository(IDatabaseFactory databaseFactory, ISchemaService schemaService)
        {
            _databaseFactory = databaseFactory;
            _schemaService = schemaService;
        }

        /// <summary>
        /// Returns the ResourceId of the first Xaml resource with this title, or null when there is
        /// none. The result is not cached.
        /// </summary>
        public Guid? GetPageId(string pageName)
        {
            using (var connection = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectTopN(1)
                    .Field("ResourceId")
                    .From("velvobex_Resource")
                    .Where("Title", Compare.EqualTo, DBParam.ParamWithValue(pageName))
                    .AndWhere("Type", Compare.EqualTo, DBParam.ParamWithValue(ResourceType.Xaml));

                var existing = connection.ExecuteEntity(query);

                if (existing != null)
                {
                    return existing["ResourceId"] as Guid?;
                }
            }

            return null;
        }

        public ResourceStub GetResourceStubForPath(string path)
        {
            ResourceStub resourceStub;
            // Path results are cached even when null, so a missing path is not queried again until
            // Reset.
            if (_resourceCache.TryGetValue(path.GetHashCode(), out resourceStub))
            {
                return resourceStub;
            }
            using (var connection = _databaseFactory.GetConnection())
            {
                if (! connection.TableExists("velvobex_Resource"))
                {
                    // allow for web views to not have resources        
                    return null;
                }// order by lenght of path -- to prioritize android windows etc..
                // Computed on the first uncached path lookup. WindowsPhone and WindowsRT are
                // compared exactly, while X is tested as a flag bit, so any client type with that
                // bit set gets ".X".
                if (_resourceSuffix == null)
                {
                    var deviceInfo = Bootstrapper.Container.Resolve<IDeviceService>().GetDeviceInfo();
                    _resourceSuffix = string.Empty;
                    // WP8
                    if (deviceInfo.ClientType == SyncDeviceType.WindowsPhone)
                    {
                        _resourceSuffix = ".WP8";
                    }
                    // WinRT
                    else if (deviceInfo.ClientType == SyncDeviceType.WindowsRT)
                    {
                        _resourceSuffix = ".WinRT";
                    }
                    // Xam
                    else if ((deviceInfo.ClientType & SyncDeviceType.X) == SyncDeviceType.X)
                    {
                        _resourceSuffix = ".X";
                    }
                }


                // Matches the plain path or the suffixed path. Descending order puts the suffixed
                // row first, so with "Main" and "Main.X" both present, FirstOrDefault picks
                // "Main.X".
                var query = GetResourceQuery().
                        WhereAny(
                        DBComparison.Compare(DBField.Field("velvobex_Resource", "Path"), Compare.EqualTo,DBParam.ParamWithValue(path)),
                        DBComparison.Compare(DBField.Field("velvobex_Resource", "Path"), Compare.EqualTo,DBParam.ParamWithValue(path + _resourceSuffix))
                        )
                    .OrderBy("Path", Order.Descending);
                 // Code and Folder resources are excluded, so only displayable resource types are
                 // returned.
                 query.AndWhere("Type", Compare.NotEqualTo, DBParam.ParamWithValue(ResourceType.Code));
                 query.AndWhere("Type", Compare.NotEqualTo, DBParam.ParamWithValue(ResourceType.Folder));
                 resourceStub = connection.ExecuteEntities<ResourceStub>(query).FirstOrDefault();

                if (!_resourceCache.ContainsKey(path.GetHashCode()))
                {
                    _resourceCache.Add(path.GetHashCode(),resourceStub);
                }

                return resourceStub;
            }
        }

        public ResourceStub GetResourceStubForId(Guid resourceId)
        {
            using (var connection = _databaseFactory.GetConnection())
            {
                return GetResourceStubForId(connection, resourceId);
            }
        }

        private DBSelectQuery GetResourceQuery(params string[] extraFields)
        {
            // Config is added only when the schema has that column, so older databases still get a
            // valid select list.
            var fieldList = new List<string> { "ResourceId", "Title", "Type", "ParentId", "Path" };
            if (_schemaService.SupportsColumn("velvobex_Resource", "Config"))
            {
                fieldList.Add("Config");
            }
            if (extraFields != null)
            {
                fieldList.AddRange(extraFields);
            }
            return DBQuery.SelectTableFields("velvobex_Resource", fieldList.ToArray()).From("velvobex_Resource");
        }

        /// <summary>
        /// Unlike path lookups, a null result is not cached. SingleOrDefault throws if more than
        /// one row has the id.
        /// </summary>
        private ResourceStub GetResourceStubForId(IEntityConnection connection, Guid resourceId)
        {
            ResourceStub resourceStub;
            var hash = resourceId.GetHashCode();
            if (_resourceCache.TryGetValue(hash, out resourceStub))
            {
                return resourceStub;
            }
            var query = GetResourceQuery().Where("ResourceId", Compare.EqualTo, DBParam.ParamWithValue(resourceId));
            resourceStub = connection.ExecuteEntities<ResourceStub>(query).SingleOrDefault();

            if (resourceStub != null && !_resourceCache.ContainsKey(hash))
            {
                _resourceCache.Add(hash, resourceStub);
            }
            return resourceStub;
        }

        public Resource GetResourceForId(Guid resourceId)
        {
            return GetResourceForIdInternal(resourceId);
        }

        private Resource GetResourceForIdInternal(Guid resourceId)
        {
            // Adds Contents to the select list, reads it on every call and bypasses the stub
            // cache.
            var query = GetResourceQuery("Contents").Where("ResourceId", Compare.EqualTo, DBParam.ParamWithValue(resourceId));
           
            using (var connection = _databaseFactory.GetConnection())
            {
                return connection.ExecuteEntities<Resource>(query).SingleOrDefault();
            }
        }

        /// <summary>
        /// Clears every cached stub, including cached misses for paths. The platform suffix is
        /// kept.
        /// </summary>
        public void Reset()
        {
            _resourceCache.Clear();
        }
    }
}
