// The stand-in for the app's backend: provisioning and the Bois sync routes under /api/Sync.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using Velvobex.Portable.Serialization;
using Velvobex.Portable.Synchronization;

namespace Velvobex.Server
{
    public class SyncApi
    {
        private const string Version = "V2";
        private const int BatchRows = 100;
        private readonly Store _store;
        private readonly ConcurrentDictionary<Guid, List<EntityStub[]>> _downloads = new ConcurrentDictionary<Guid, List<EntityStub[]>>();
        private readonly ConcurrentDictionary<string, SortedDictionary<int, EntityStub[]>> _uploads = new ConcurrentDictionary<string, SortedDictionary<int, EntityStub[]>>();

        public SyncApi(Store store)
        {
            _store = store;
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/api/Sync/Provision", (HttpContext ctx, string reference) =>
                reference != null && reference.EndsWith("-Customers") ? Bois(ctx.Request.Host.Value) : Results.NotFound());
            Post<BaseDeviceInfo>(app, "Provision", Provision);
            Post<SyncDeviceInfo>(app, "GetDeviceFlags", (info, ctx) =>
            {
                var device = Device(info.DeviceIdentifier);
                return new SyncOptions { IsAuthorized = device != null && Equals(device.Values["IsAuthorised"], true), DeviceFlags = (DeviceFlags)Convert.ToInt32(device?.Values["Flags"] ?? 0) };
            });
            Post<SyncInfo>(app, "Schema", (info, ctx) => new SyncSchema { IsAuthorized = Device(info.DeviceIdentifier) != null, Tables = _store.Tables.Values.Select(t => t.Schema).ToList() });
            Post<SyncInfo>(app, "Started", (info, ctx) => { Stamp(info, "LastSyncBegin"); return new SyncOptions { IsAuthorized = true }; });
            Post<SyncInfo>(app, "Finished", (info, ctx) => { Stamp(info, "LastSyncEnd"); return new SyncResult(); });
            Post<SyncData>(app, "PrepareSyncV2", (data, ctx) => Prepare(data.Table, null, data.Info));
            Post<SyncData[]>(app, "PrepareSync", (data, ctx) => data.Select(d => Prepare(d.Table, null, d.Info)).ToArray());
            Post<SyncTempData[]>(app, "PrepareTempSync", (data, ctx) => data.Select(d => Prepare(new SyncTableData { TableName = d.Table?.TableName }, d.Filters, d.Info)).ToArray());
            Post<SyncData[]>(app, "GetTableState", (data, ctx) => data.Select(d => _store.Get(d.Table?.TableName)).Where(t => t != null)
                .Select(t => new SyncTableStatus { TableName = t.Schema.TableName, Inserted = t.MaxInserted, Updated = t.MaxUpdated, Deleted = t.MaxDeleted }).ToArray());
            app.MapGet("/api/Sync/GetBatch", (Guid identifier, int batch, string tableName) =>
            {
                if (!_downloads.TryGetValue(identifier, out var batches) || batch >= batches.Count)
                    return Results.NotFound();
                if (batch == batches.Count - 1)
                    _downloads.TryRemove(identifier, out _);
                var collection = new EntityCollection<EntityStub>();
                foreach (var entity in batches[batch])
                    collection.Add(entity);
                return Bois(collection);
            });
            Post<SyncBatch>(app, "ProcessChange", (batch, ctx) =>
            {
                var set = _uploads.GetOrAdd(batch.Identifier + "|" + batch.TableName, k => new SortedDictionary<int, EntityStub[]>());
                lock (set)
                    set[batch.BatchIndex] = batch.Entities ?? new EntityStub[0];
                return new SyncResult();
            });
            Post<SyncInfo>(app, "ProcessChangeFinished", (info, ctx) =>
            {
                if (_uploads.TryRemove(info.BatchId + "|" + info.TableName, out var set) && _store.Get(info.TableName) != null)
                    foreach (var entity in set.Values.SelectMany(b => b))
                        Apply(info.TableName, entity);
                return new SyncResult();
            });
            Post<SyncReset>(app, "GetResetState", (reset, ctx) =>
                (reset.Tables ?? new SyncResetData[0]).Select(t => new SyncResetState { TableName = t.TableName, Skip = true }).ToArray());
            Post<SyncDeviceFlags>(app, "ClearDeviceFlags", (flags, ctx) =>
            {
                var device = Device(flags.DeviceIdentifier);
                if (device != null)
                    SetDevice(device, "Flags", Convert.ToInt32(device.Values["Flags"] ?? 0) & ~(int)flags.Flags);
                return new SyncResult();
            });
            Post<SyncSubscription>(app, "SubscribeForPushNotifications", (subscription, ctx) =>
            {
                var device = Device(subscription.DeviceIdentifier);
                if (device != null)
                    device.Values["PushToken"] = subscription.PushToken;
                return device != null;
            });
        }

        private object Provision(BaseDeviceInfo info, HttpContext ctx)
        {
            var customer = _store.Seed.GetProperty("Customer");
            var reference = ctx.Request.Query["reference"].ToString();
            var sites = customer.GetProperty("Sites");
            var siteReferences = sites.GetProperty("Sites").GetString().Split('|');
            if (string.Equals(reference, sites.GetProperty("Reference").GetString(), StringComparison.OrdinalIgnoreCase))
                return $"Sites={string.Join("|", siteReferences.Select(s => $"{s}%{ctx.Request.Host}%0"))};Alias={sites.GetProperty("Alias")};Icons={sites.GetProperty("Icons")};Description={sites.GetProperty("Description")}";
            if (!string.Equals(reference, customer.GetProperty("ProvisionReference").GetString(), StringComparison.OrdinalIgnoreCase)
                && !siteReferences.Contains(reference, StringComparer.OrdinalIgnoreCase))
                return Results.NotFound("Unknown provisioning reference.");
            var device = Device(info.Identifier);
            _store.Upsert("velvobex_Device", new Dictionary<string, object>
            {
                ["DeviceId"] = device?.Values["DeviceId"] ?? Guid.NewGuid(), ["Identifier"] = info.Identifier, ["Name"] = info.Name ?? "Device",
                ["ClientType"] = (int)info.ClientType, ["Version"] = info.Version, ["IsAuthorised"] = true, ["TrackDevice"] = true,
                ["Flags"] = 0, ["CustomerId"] = _store.CustomerId, ["IpAddress"] = ctx.Connection.RemoteIpAddress?.ToString()
            });
            var settings = customer.GetProperty("ProvisionSettings").EnumerateObject().Select(p => p.Name + "=" + p.Value.GetString());
            return string.Join(";", new[] { "CustomerId=" + _store.CustomerId }.Concat(settings));
        }

        public Row Device(Guid identifier) => _store.FindOne("velvobex_Device", "Identifier", identifier);

        /// <summary>
        /// Changes a device row so that the device downloads it again.
        /// </summary>
        public void SetDevice(Row device, string column, object value)
        {
            var values = new Dictionary<string, object>(device.Values) { [column] = value };
            _store.Upsert("velvobex_Device", values);
        }

        private void Stamp(SyncInfo info, string column)
        {
            var device = Device(info.DeviceIdentifier);
            if (device != null)
                device.Values[column] = DateTime.UtcNow;
        }

        private SyncResponse Prepare(SyncTableData request, SyncFilter filter, SyncInfo info)
        {
            var table = _store.Get(request?.TableName);
            var response = new SyncResponse { Table = request?.TableName };
            if (table == null)
                return response;
            var changes = new List<EntityStub>();
            lock (_store)
            {
                // A device gets the alerts that name it.
                foreach (var row in table.Rows.Values.Where(r => (filter == null || Matches(filter, r) != false)
                    && (table.Schema.TableName != "velvobex_Alert" || Equals(r.Values.GetValueOrDefault("DeviceIdentifier"), info?.DeviceIdentifier))))
                {
                    if (row.Inserted > request.InsertVersion || filter != null)
                        changes.Add(Stub(table, row.Values, "I"));
                    else if (row.Updated > request.UpdateVersion)
                        changes.Add(Stub(table, row.Values, "U"));
                }
                if (filter == null)
                    changes.AddRange(table.Tombstones.Where(t => t.Deleted > request.DeleteVersion).Select(t => Stub(table, t.Key, "D")));
                response.InsertVersion = table.MaxInserted;
                response.UpdateVersion = table.MaxUpdated;
                response.DeleteVersion = table.MaxDeleted;
            }
            if (changes.Count > 0)
            {
                response.Identifier = Guid.NewGuid();
                var batches = changes.Chunk(BatchRows).ToList();
                _downloads[response.Identifier] = batches;
                response.TotalBatches = batches.Count;
            }
            return response;
        }

        private static EntityStub Stub(Table table, Dictionary<string, object> values, string operation)
        {
            var stub = new EntityStub(table.Schema.TableName);
            foreach (var pair in values)
                stub[pair.Key] = pair.Value;
            stub["SYS_CHANGE_OPERATION"] = operation;
            return stub;
        }

        private void Apply(string tableName, EntityStub entity)
        {
            var values = entity.GetProperties().Where(p => !p.StartsWith("SYS_CHANGE_")).ToDictionary(p => p, p => entity[p]);
            if (Convert.ToString(entity["SYS_CHANGE_OPERATION"]) == "D")
                _store.Delete(tableName, values);
            else
                _store.Upsert(tableName, values);
        }

        /// <summary>
        /// A node's own condition, then its child groups, each joined by the child's group operator; null when the node is empty.
        /// </summary>
        private static bool? Matches(SyncFilter filter, Row row)
        {
            bool? result = null;
            if (filter.ColumnName != null)
            {
                var value = row.Values.TryGetValue(filter.ColumnName, out var v) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
                var order = string.Compare(value, filter.Value, StringComparison.OrdinalIgnoreCase);
                result = filter.Operator switch
                {
                    SyncFilterOperator.Equal => order == 0,
                    SyncFilterOperator.NotEqual => order != 0,
                    SyncFilterOperator.GreaterThan => order > 0,
                    SyncFilterOperator.GreaterThanEqual => order >= 0,
                    SyncFilterOperator.LessThan => order < 0,
                    SyncFilterOperator.LessThanEqual => order <= 0,
                    SyncFilterOperator.Is => value == null == (filter.Value == null || filter.Value.Equals("null", StringComparison.OrdinalIgnoreCase)),
                    SyncFilterOperator.Like => value != null && Regex.IsMatch(value, "^" + Regex.Escape(filter.Value ?? "").Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase),
                    _ => true
                };
            }
            foreach (var child in filter.Filters ?? new List<SyncFilter>())
            {
                var match = Matches(child, row);
                if (match != null)
                    result = result == null ? match : child.GroupOperator == SyncFilterGroupOperator.Or ? result | match : result & match;
            }
            return result;
        }

        private static void Post<T>(WebApplication app, string name, Func<T, HttpContext, object> handler)
        {
            app.MapPost("/api/Sync/" + name, async (HttpContext ctx) =>
            {
                var body = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(body);
                body.Position = 0;
                var result = handler(new BoisSerializer(Version).Deserialize<T>(body), ctx);
                return result as IResult ?? Bois(result);
            });
        }

        public static IResult Bois(object value)
        {
            var ms = new MemoryStream();
            new BoisSerializer(Version).Serialize(value, ms);
            return Results.Bytes(ms.ToArray(), "application/velvobexV2");
        }
    }
}
