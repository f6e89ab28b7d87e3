/*
 * Reads and writes device rows in velvobex_Device and builds position summaries and tracks from
 * velvobex_GeoPosition, mostly scoped by customer id. Methods that touch the database open a
 * connection from the factory inside a using block. They run either raw SQL, whose @p1, @p2 and so
 * on placeholders bind to the trailing arguments in order, or a query built with DBQuery. The only
 * shared state is a lazily cached flag saying whether the device table has a CustomerId column.
 * That flag decides whether identifier lookups filter by customer and whether the name lookup
 * without a customer may run. The server's own device comes from the device service, not from the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Services;
using Velvobex.Portable.Query;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Gps;

namespace Velvobex.Portable.Model.Repositories
{
	public class DeviceRepository : IDeviceRepository
	{
		/// <summary>
		/// Used only to resolve the device service when building the server device.
		/// </summary>
		private readonly ILifetimeScope scope;
        private readonly IDatabaseFactory databaseFactory;

        /// <summary>
        /// Null until HasCustomerId is first read, then holds that schema check for the life of
        /// this instance.
        /// </summary>
        bool? hasCustomerId;
        
        /// <summary>
        /// The first read asks the connection for the table's column list and caches the result, so
        /// later reads never touch the database.
        /// </summary>
        bool HasCustomerId
        {
            get
            {
                if (!hasCustomerId.HasValue)
                {
                    hasCustomerId = databaseFactory.GetConnection().GetColumnsForTable("velvobex_Device").Contains("CustomerId");
                }

                return hasCustomerId.Value;
            }
        }

        public DeviceRepository(ILifetimeScope scope, IDatabaseFactory databaseFactory)
		{
            this.databaseFactory = databaseFactory;
            this.scope = scope;
		}

        /// <summary>
        /// Only the identifier selects the row; no customer filter is applied.
        /// </summary>
        public Guid? GetCustomerIdByIdentifier(Guid deviceIdentifier)
        {
            using (var c = databaseFactory.GetConnection())
            {
                // Get the customer id of the device record that matches the identifier.
                var query = new DBCommand("select CustomerId from velvobex_Device where Identifier = @p1", deviceIdentifier);

                return c.ExecuteScalar<Guid?>(query);
            }
        }

		/// <summary>
		/// Takes the device description from the device service, then forces it to the server
		/// client type, authorised, and a Velvobex device. GetDeviceById returns this for
		/// Guid.Empty.
		/// </summary>
		public DeviceInfo GetServerDevice()
		{
			var device = scope.Resolve<IDeviceService>().GetDeviceInfo();
			device.ClientType = SyncDeviceType.Server;
			device.IsAuthorised = true;
			device.IsVelvobexDevice = true;

			return device;
		}

        /// <summary>
        /// Only rows with TrackDevice = 1 for this customer are returned, sorted by name.
        /// </summary>
        public IEnumerable<DeviceInfo> GetAllDevices(Guid customerId)
        {
            using (var c = databaseFactory.GetConnection())
            {
                var query = new DBCommand("SELECT * FROM [velvobex_Device] WHERE [TrackDevice] = 1 AND [CustomerId] = @p1 ORDER BY [Name] ASC", customerId);

                return c.ExecuteEntities<DeviceInfo>(query);
            }
        }

        public IEnumerable<DeviceInfo> GetDevicesByRole(Guid customerId, Guid? roleId)
        {
            using (var c = databaseFactory.GetConnection())
            {
                var query = new DBCommand("SELECT d.* FROM [velvobex_Device] d INNER JOIN [velvobex_UserRole] ur ON d.LastLoginUserId = ur.UserId INNER JOIN [velvobex_Role] r ON r.RoleId = ur.RoleId WHERE ur.RoleId = @p1 AND d.TrackDevice = 1 AND d.CustomerId = @p2 ORDER BY d.Name ASC", roleId, customerId);

                return c.ExecuteEntities<DeviceInfo>(query);
            }
        }

        /// <summary>
        /// OR-ing the mask into Flags keeps bits that are already set. For example, stored 0b0010
        /// with flags 0b0101 becomes 0b0111.
        /// </summary>
        public void SetDeviceFlag(Guid customerId, Guid id, DeviceFlags flags, Guid? currentUserId)
        {
            using (var c = databaseFactory.GetConnection())
            {
                // Reads the client type with the same id and customer filter as the update, so the
                // check applies to the row that is about to change.
                var type = c.ExecuteScalarInt("SELECT [ClientType] FROM [velvobex_Device] WHERE [DeviceId] = @p1 AND [CustomerId] = @p2", id, customerId);

                // If client is legacy flash client, automatic server backups will cause a lot of sync errors
                // because of circular sync loops
                if (type == (int)SyncDeviceType.LegacyMobilyzer)
                {
                    // Removes only the auto-backup bit from the request, and the other requested
                    // bits are still applied. A bit already stored in the row stays set, because
                    // OR never clears anything.
                    flags &= ~DeviceFlags.EnableAutoBackup;
                }

                c.Execute(new DBCommand("UPDATE [velvobex_Device] WITH (ROWLOCK) SET [Flags] = [Flags] | @p3  WHERE [DeviceId] = @p1 AND [CustomerId] = @p2", id, customerId, flags));

                // The audit entry records the flags actually applied, after any auto-backup
                // removal. It is written as Updated whether or not a row matched, and the audit
                // repository comes from the static container rather than the injected scope.
                Bootstrapper.Container.Resolve<IAuditRepository>().WriteAudit(customerId, currentUserId, AuditEntryEventType.Updated, "velvobex_Device", "Flags", id, flags.ToString(), null);
            }
        }

        /// <summary>
        /// AND-ing with the complement clears only the given bits. For example, stored 0b0111 with
        /// flags 0b0101 becomes 0b0010. There is no client-type check here, and the audit event is
        /// Deleted.
        /// </summary>
        public void ClearDeviceFlag(Guid customerId, Guid id, DeviceFlags flags, Guid? currentUserId)
        {
            using (var c = databaseFactory.GetConnection())
            {
                c.Execute(new DBCommand("UPDATE [velvobex_Device] WITH (ROWLOCK) SET [Flags] = [Flags] & ~@p3  WHERE [DeviceId] = @p1 AND [CustomerId] = @p2", id, customerId, flags));

                Bootstrapper.Container.Resolve<IAuditRepository>().WriteAudit(customerId, currentUserId, AuditEntryEventType.Deleted, "velvobex_Device", "Flags", id, flags.ToString(), null);
            }
        }

        /// <summary>
        /// Returns the identifiers of devices this user last logged in on, plus every ClientType =
        /// 1 device of the customer. The parentheses make the customer filter apply to both
        /// branches, and DISTINCT drops repeats.
        /// </summary>
        public Guid[] GetDeviceIdentifiersByUserId(Guid customerId, Guid userId)
        {
            using (var c = databaseFactory.GetConnection())
            {
                var entities = c.ExecuteEntities(new DBCommand("SELECT DISTINCT([Identifier]) AS [Identifier] FROM [velvobex_Device] WHERE ([LastLoginUserId] = @p1 OR [ClientType] = 1) AND [CustomerId] = @p2", userId, customerId));

                // Rows come back untyped and are read by column name. The alias keeps the column
                // named Identifier after DISTINCT.
                var identifiers = entities.Select(e => (Guid)((EntityStub)e)["Identifier"]);

                return identifiers.ToArray();
            }
        }

        /// <summary>
        /// Matches on AutoLoginUserId rather than LastLoginUserId, and has no DISTINCT, so an
        /// identifier shared by several rows appears more than once.
        /// </summary>
        public Guid[] GetDeviceIdentifiersAssignedToUser(Guid customerId, Guid userId)
        {
            using (var c = databaseFactory.GetConnection())
            {
                var entities = c.ExecuteEntities(new DBCommand("SELECT [Identifier] FROM [velvobex_Device] WHERE [AutoLoginUserId] = @p1 AND [CustomerId] = @p2", userId, customerId));

                var identifiers = entities.Select(e => (Guid)((EntityStub)e)["Identifier"]);

                return identifiers.ToArray();
            }
        }

        /// <summary>
        /// Applies no customer and no TrackDevice filter, so it returns every device whose last
        /// login was this user.
        /// </summary>
        public IList<DeviceInfo> GetDevicesForUser(Guid userId)
        {
            using (var c = databaseFactory.GetConnection())
            {
                var query = new DBCommand("SELECT * FROM [velvobex_Device] WHERE [LastLoginUserId] = @p1", userId);

                return c.ExecuteEntities<DeviceInfo>(query);
            }
        }

        /// <summary>
        /// Works the same way as GetDeviceIdentifiersByUserId, except any member of the group
        /// counts, found through the velvobex_UserGroupUser subquery.
        /// </summary>
        public Guid[] GetDeviceIdentifiersByGroupId(Guid customerId, Guid groupId)
        {
            using (var c = databaseFactory.GetConnection())
            {
                var entities = c.ExecuteEntities(new DBCommand("SELECT DISTINCT([Identifier]) AS [Identifier]  FROM [velvobex_Device] WHERE ([LastLoginUserId] IN (SELECT [UserId] FROM [velvobex_UserGroupUser] WHERE [GroupId] = @p1) OR [ClientType] = 1) AND [CustomerId] = @p2", groupId, customerId));

                var identifiers = entities.Select(e => (Guid)((EntityStub)e)["Identifier"]);

                return identifiers.ToArray();
            }
        }

		public DeviceInfo RegisterWebClient(Guid customerId, Guid identifier, string name, string ipAddress)
        {
			using (var c = databaseFactory.GetConnection())
			{
                c.Execute(new DBCommand("insert into[velvobex_Device] ([DeviceId], [Identifier], [Name], [LastSyncBegin], [ClientType], [IsAuthorised], [CustomerId], [IpAddress]) values(@p2, @p2, @p3, getutcdate(), @p4, 0, @p1, @p5)", customerId, identifier, name, SyncDeviceType.Browser, ipAddress));
                return c.ExecuteEntities<DeviceInfo>(DBQuery.SelectAll().From("velvobex_Device").Where("Identifier", Compare.Equal, DBParam.ParamWithValue(identifier)).AndWhere(DBField.Field("velvobex_Device", "CustomerId"), Compare.Equal, DBParam.ParamWithValue(customerId))).SingleOrDefault();
            }
        }

        /// <summary>
        /// The stored procedure creates the row with a new random DeviceId and placeholder name and
        /// version. A separate update then sets LastLoginUserId on rows that match the customer and
        /// identifier.
        /// </summary>
        public void RegisterUnknownLoginDevice(Guid customerId, Guid identifier, Guid userId)
        {
            using (var c = databaseFactory.GetConnection())
            {
                c.Execute(new DBCommand("SchemaRetriever_CreateDevice", CommandType.StoredProcedure, new { DeviceId = Guid.NewGuid(), Identifier = identifier, Name = "New Device", ClientType = SyncDeviceType.MobileApi, Version = "Unknown", CustomerId = customerId, UserId = userId }));
                c.Execute(new DBCommand("update [velvobex_Device] with (rowlock) set LastLoginUserId = @p3 where CustomerId = @p1 and Identifier = @p2", customerId, identifier, userId));
            }
        }

        /// <summary>
        /// The start flag picks the timestamp column: true writes LastSyncBegin and false writes
        /// LastSyncEnd. Only that column name is formatted into the SQL, from two fixed literals,
        /// and IpAddress is updated in both cases.
        /// </summary>
        public void SetWebClientSyncTime(Guid customerId, Guid identifier, string ipAddress, bool start)
		{
			using (var c = this.databaseFactory.GetConnection())
			{
				c.Execute(new DBCommand(string.Format("update [velvobex_Device] with (rowlock) set {0} = getutcdate(), IpAddress = @p3 where CustomerId = @p1 and Identifier = @p2", start ? "LastSyncBegin" : "LastSyncEnd"), customerId, identifier, ipAddress));
			}
		}

        /// <summary>
        /// Guid.Empty returns the server device with no database call and no customer check.
        /// </summary>
        public DeviceInfo GetDeviceById(Guid customerId, Guid id)
        {
            if (id == Guid.Empty)
            {
                return GetServerDevice();
            }

            using (var c = this.databaseFactory.GetConnection())
            {
                // Get the device record that matches the id and the customer id.
                var query = DBQuery.SelectAll().From("velvobex_Device").Where("DeviceId", Compare.Equal, DBParam.ParamWithValue(id)).AndWhere(DBField.Field("velvobex_Device", "CustomerId"), Compare.Equal, DBParam.ParamWithValue(customerId));

                return c.ExecuteEntities<DeviceInfo>(query).SingleOrDefault();
            }
        }

        /// <summary>
        /// When the table has no CustomerId column, the identifier alone selects the row.
        /// </summary>
        public DeviceInfo GetDeviceByIdentifier(Guid customerId, Guid identifier)
        {
            using (var c = databaseFactory.GetConnection())
            {
                DBSelectQuery query = DBQuery.SelectAll().From("velvobex_Device").Where("Identifier", Compare.Equal, DBParam.ParamWithValue(identifier));

                // Get the device record that matches the identifier and, if using the multi-tenant master schema, the customer id.
                if (HasCustomerId)
                    query.AndWhere(DBField.Field("velvobex_Device", "CustomerId"), Compare.Equal, DBParam.ParamWithValue(customerId));

                return c.ExecuteEntities<DeviceInfo>(query).SingleOrDefault();
            }
        }

        /// <summary>
        /// Refuses to run once the column exists, because a name-only match could then return rows
        /// from several customers.
        /// </summary>
        public DeviceInfo GetDeviceByName(string name)
        {
            if (HasCustomerId)
                throw new InvalidOperationException("Client has customer id so please use override with cusatomerId");

            using (var c = databaseFactory.GetConnection())
            {
                return c.ExecuteEntities<DeviceInfo>(DBQuery.SelectAll().From("velvobex_Device").Where("Name", Compare.Equal, DBParam.ParamWithValue(name))).SingleOrDefault();
            }
        }

        /// <summary>
        /// Always filters by customer, whatever HasCustomerId says.
        /// </summary>
        public DeviceInfo GetDeviceByName(Guid customerId, string name)
        {
            using (var c = databaseFactory.GetConnection())
            {
                return c.ExecuteEntities<DeviceInfo>(DBQuery.SelectAll().From("velvobex_Device").Where("Name", Compare.Equal, DBParam.ParamWithValue(name)).AndWhere(DBField.Field("velvobex_Device", "CustomerId"), Compare.Equal, DBParam.ParamWithValue(customerId))).SingleOrDefault();
            }
        }

        /// <summary>
        /// Maps each tracked device of the customer to its most recent position, and devices with
        /// no position are left out. A deviceId takes precedence over roleId, and with neither,
        /// every tracked device of the customer is included.
        /// </summary>
        public Dictionary<DeviceInfo, GeoPosition> GetGeoPositionsForAllDevices(Guid customerId, Guid? roleId, Guid? deviceId)
        {
            var positions = new Dictionary<DeviceInfo, GeoPosition>();

            using (var c = databaseFactory.GetConnection())
            {
                // Selects only these columns, so the other DeviceInfo properties stay unset on the
                // returned keys.
                var deviceQuery = DBQuery.SelectTableFields("velvobex_Device", "DeviceId", "Name", "Identifier", "Version", "LastSyncBegin", "LastSyncEnd", "LastLoginUserId", "AutoLoginUserId", "ClientType", "IsAuthorised", "TrackDevice", "IpAddress").From("velvobex_Device");

                deviceQuery.Where(DBField.Field("velvobex_Device", "TrackDevice"), Compare.Equal, DBParam.ParamWithValue(1));
                deviceQuery.AndWhere(DBField.Field("velvobex_Device", "CustomerId"), Compare.Equal, DBParam.ParamWithValue(customerId));

                if (deviceId.HasValue)
                {
                    // Filter for specific device (usually managed by device login).
                    deviceQuery.AndWhere(DBField.Field("velvobex_Device", "DeviceId"), Compare.Equal, DBParam.ParamWithValue(deviceId));
                }
                else if (roleId.HasValue)
                {
                    // Filter to show devices only for users that have the role.
                    deviceQuery
                        .InnerJoin(
                            DBTable.Table("velvobex_User"),
                            DBField.Field("velvobex_Device", "LastLoginUserId"),
                            Compare.Equal,
                            DBField.Field("velvobex_User", "UserId"))
                        .InnerJoin(
                            DBTable.Table("velvobex_UserRole"),
                            DBField.Field("velvobex_UserRole", "UserId"),
                            Compare.Equal,
                            DBField.Field("velvobex_User", "UserId"))
                        .Where(DBField.Field("velvobex_UserRole", "RoleId"), Compare.Equal, DBParam.ParamWithValue(roleId.Value));
                }

                // Runs one position query per device, matched on the device identifier only, with
                // no customer filter on the position table.
                foreach (var device in c.ExecuteEntities<DeviceInfo>(deviceQuery))
                {
                    // TopN(1) with descending Timestamp returns at most the newest row, so
                    // SingleOrDefault gives that row or null.
                    var position = (from p in c.ExecuteEntities<GeoPosition>(DBQuery.SelectAll().From("velvobex_GeoPosition").TopN(1).Where("DeviceIdentifier", Compare.Equal, DBParam.ParamWithValue(device.Identifier)).OrderBy("Timestamp", Order.Descending)) select p).SingleOrDefault();

                    if (position != null)
                    {
                        positions.Add(device, position);
                    }
                }
            }

            return positions;
        }

        /// <summary>
        /// Returns null when GetDeviceById finds no device. MinDate and MaxDate are aggregated over
        /// the subquery named subq, which holds that device's timestamps within the customer.
        /// </summary>
        public GeoPositionDateRange GetDatesForDevicePositions(Guid customerId, Guid id)
        {
            using (var c = databaseFactory.GetConnection())
            {
                // GetDeviceById opens its own connection while c is still open.
                var device = this.GetDeviceById(customerId, id);

                if (device == null)
                    return null;

                // Min and max are taken over all of the device's timestamps.
                return c.ExecuteEntities<GeoPositionDateRange>(
                    DBQuery.Select().Min("TimeStamp").As("MinDate").Max("TimeStamp").As("MaxDate").From(
                    DBQuery.Select().Field("TimeStamp").From("velvobex_GeoPosition")
                    .Where(DBField.Field("DeviceIdentifier"), Compare.Equal, DBParam.ParamWithValue(device.Identifier))
                    .AndWhere(DBField.Field("CustomerId"), Compare.Equal, DBParam.ParamWithValue(customerId))).As("subq")).FirstOrDefault();
            }
        }

        /// <summary>
        /// Collects positions from start inclusive to end exclusive in ascending time, only for a
        /// tracked device of this customer, all into one segment. If no positions fall in the
        /// range, the track holds a single empty segment.
        /// </summary>
        public GpxTrack GetTrackForDevice(Guid customerId, Guid id, DateTime start, DateTime end)
        {
            // Get the device by matching the id and the customerid
            var device = GetDeviceById(customerId, id);

            if (device == null)
                return null;

            var track = new GpxTrack();
            track.Number = 1;

            EntityCollection<GeoPosition> positions;

            using (var c = databaseFactory.GetConnection())
            {
                // The join lets the TrackDevice and CustomerId conditions from the device row
                // restrict which positions are returned.
                positions = c.ExecuteEntities<GeoPosition>(
                    DBQuery.SelectAll().From("velvobex_GeoPosition")
                    .InnerJoin(DBTable.Table("velvobex_Device"), DBField.Field("velvobex_Device", "Identifier"), Compare.Equal, DBField.Field("velvobex_GeoPosition", "DeviceIdentifier"))
                    .Where(DBField.Field("velvobex_GeoPosition", "DeviceIdentifier"), Compare.Equal, DBParam.ParamWithValue(device.Identifier))
                    .AndWhere(DBField.Field("velvobex_GeoPosition", "Timestamp"), Compare.GreaterThanOrEqual, DBParam.ParamWithValue(start))
                    .AndWhere(DBField.Field("velvobex_GeoPosition", "Timestamp"), Compare.LessThan, DBParam.ParamWithValue(end))
                    .AndWhere(DBField.Field("velvobex_Device", "TrackDevice"), Compare.Equal, DBParam.ParamWithValue(1))
                    .AndWhere(DBField.Field("velvobex_Device", "CustomerId"), Compare.Equal, DBParam.ParamWithValue(customerId))
                    .OrderBy(DBField.Field("velvobex_GeoPosition", "Timestamp"), Order.Ascending));
            }

            var segment = new GpxTrackSegment();
            foreach (var gp in positions)
            {
                var tp = segment.TrackPoints;
                var trackPoint = new GpxTrackPoint();
                {
                    trackPoint.Time = gp.Timestamp;
                    // A missing altitude or speed becomes 0 rather than causing the point to be
                    // skipped.
                    trackPoint.Elevation = (gp.Altitude == null) ? 0 : gp.Altitude.Value;
                    trackPoint.Longitude = gp.Longitude;
                    trackPoint.Latitude = gp.Latitude;
                    trackPoint.Speed = gp.Speed == null ? 0 : gp.Speed.Value;
                }
                tp.Add(trackPoint);
            }
            track.Segments.Add(segment);
            return track;
        }
       
        /// <summary>
        /// Replaces each point's latitude, longitude and elevation with a weighted average of up to
        /// three neighbours on each side, and leaves time and speed alone. Points are updated in
        /// place, so later windows include earlier points that were already smoothed.
        /// </summary>
        private void SmoothTracks(GpxTrack track)
        {
            foreach (var ts in track.Segments)
            {
                var tps = ts.TrackPoints;
                var cnt = tps.Count;
                var rate = 3;
                for (var i = 0; i < cnt; i++)
                {
                    double dLat = 0, dLon = 0, eleSum=0;
                    int iWeight = 0;
                    // At the ends of the list the window is cut short. At i = 0 only weights 4, 3,
                    // 2 and 1 apply, which divides by 10.
                    for (var j = i - rate; j <= i + rate; j++)
                    {
                        if (0 <= j && j < cnt)
                        {
                            var tp = tps[j];
                            // With rate 3 the weights across the window are 1, 2, 3, 4, 3, 2, 1,
                            // summing to 16 when the window is full. A single point gets weight 4
                            // and keeps its value.
                            var weight = rate - Math.Abs(j - i) + 1;

                            dLat += tp.Latitude * weight;
                            dLon += tp.Longitude * weight;
                            eleSum += tp.Elevation * weight;
                            iWeight += weight;
                        }
                    }
                    var tpi = tps[i]; 
                    tpi.Latitude = dLat / iWeight;
                    tpi.Longitude = dLon / iWeight;
                    tpi.Elevation = eleSum / iWeight;
                }
            }
            
        }
        /// <summary>
        /// Uses the haversine formula for surface distance in km, then combines it with the
        /// elevation difference scaled by 0.001 as the other side of a right triangle. For example,
        /// the same coordinates with elevations 0 and 1000 give 1 km.
        /// </summary>
        private double CalcDistance(double lat1, double lon1, double ele1, double lat2, double lon2, double ele2)
      {
         double R = 6371; // Radius of the earth in km
            var dLat = deg2rad(lat2 - lat1);  // deg2rad below
            var dLon = deg2rad(lon2 - lon1); 
            var a = 
              Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0) +
              Math.Cos(deg2rad(lat1)) * Math.Cos(deg2rad(lat2)) * 
              Math.Sin(dLon / 2.0) * Math.Sin(dLon / 2.0); 
            // c is the central angle in radians. The atan2 form stays well behaved when a is near
            // 0 or 1.
            var c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a)); 
            var d = R * c; // Distance in km

         var dEle = Math.Abs(ele2 - ele1)*0.001;
         return Math.Sqrt(d * d + dEle * dEle);
      }

      /// <summary>
      /// Converts degrees to radians, so 180 gives π.
      /// </summary>
      private double deg2rad(double deg)
      {
         return deg * (Math.PI / 180.0);
      }

      /// <summary>
      /// Clears PushToken on every device row that holds this token, in every customer, because the
      /// match is on the token alone.
      /// </summary>
      public void ClearPushToken(string token)
      {
         using (var c = databaseFactory.GetConnection())
         {
            c.Execute(DBQuery.Update("velvobex_Device").Set("PushToken", DBParam.ParamWithValue(null)).Where(DBField.Field("PushToken"), Compare.Equal, DBParam.ParamWithValue(token)));
         }
      }
   }
}
