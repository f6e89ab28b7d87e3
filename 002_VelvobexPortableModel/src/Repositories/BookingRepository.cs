/*
 * Reads booking lookup lists and planner data, with each method opening its own connection,
 * running one command and copying the rows into a list before the connection is disposed. The
 * country, business unit, site and floor lookups run plain SELECTs over the "Bookings" connection
 * string. Resources and events call stored procedures over the factory's default connection
 * instead. No state is kept between calls, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.Model.Repositories
{
    public class BookingRepository : IBookingRepository
    {
        private readonly IDatabaseFactory _databaseFactory;
        private readonly string _connectionString;

        public BookingRepository(IDatabaseFactory databaseFactory, IConnectionStringProvider connectionStringProvider)
        {
            _databaseFactory = databaseFactory;
            // Resolved once at construction, so a changed connection string only takes effect in a
            // new repository instance.
            _connectionString = connectionStringProvider.GetConnectionString("Bookings");
        }

        public IList<LookupItemInt> GetCountryLookup()
        {
            using (IEntityConnection conn = _databaseFactory.GetSqlConnection(_connectionString))
            {
                // The Id and Name aliases shape each row into a LookupItemInt. ToList materializes
                // the rows inside the using block, while the connection is still open.
                return conn.ExecuteEntities<LookupItemInt>(new DBCommand("SELECT DISTINCT pkCountryId AS [Id], countryName AS [Name] from [dbo].[tblTrustedCountry]")).ToList();
            }
        }

        public IList<LookupItemInt> GetBusinessUnits()
        {
            using (IEntityConnection conn = _databaseFactory.GetSqlConnection(_connectionString))
            {
                return conn.ExecuteEntities<LookupItemInt>(new DBCommand("SELECT DISTINCT pkBusinessUnitId AS [Id], businessUnitName AS [Name] from [dbo].[tblBusinessUnit]")).ToList();
            }
        }

        public IList<LookupItemInt> GetSites()
        {
            using (IEntityConnection conn = _databaseFactory.GetSqlConnection(_connectionString))
            {
                return conn.ExecuteEntities<LookupItemInt>(new DBCommand("SELECT DISTINCT pkLocationId AS [Id], locationName AS [Name] from [dbo].[tblLocation]")).ToList();
            }
        }

        public IList<LookupItemInt> GetFloors(int? locationId)
        {
            using (IEntityConnection conn = _databaseFactory.GetSqlConnection(_connectionString))
            {
                // The location test sits in the JOIN condition, so only floors belonging to the
                // given location come back. @p1 binds positionally to locationId.
                return conn.ExecuteEntities<LookupItemInt>(new DBCommand("SELECT DISTINCT FloorNum AS [Id], floorName AS [Name] FROM [dbo].[tblFloorNames] f JOIN [tblLocation] l ON f.fkLocationID = l.pkLocationID AND l.pkLocationID = @p1", locationId)).ToList();
            }
        }

        public IList<PlannerResource> GetResources(int? countryId, int? locationId, int? businessUnitId, string floors)
        {
            using (IEntityConnection conn = _databaseFactory.GetConnection())
            {
                // EXEC passes arguments by position, so the order here must follow the procedure's
                // parameter list, not this method's signature. Values bind by name from the
                // anonymous object.
                return conn.ExecuteEntities<PlannerResource>(new DBCommand("exec Booking_GetResources @countryId, @businessUnitId, @locationId, @floors",
                    new { countryId, businessUnitId, locationId, floors })).ToList();
            }
        }

        public IList<PlannerEvent> GetEvents(DateTime startDate, DateTime endDate, int? businessUnitId, int? locationId, int? countryId, string floors)
        {
            using (IEntityConnection conn = _databaseFactory.GetConnection())
            {
                // The same positional rule applies: the date range goes last here, although it
                // comes first in the method signature.
                return conn.ExecuteEntities<PlannerEvent>(new DBCommand("exec Booking_GetEvents @countryId, @businessUnitId, @locationId, @floors, @startDate, @endDate",
                    new { countryId, businessUnitId, locationId, floors, startDate, endDate })).ToList();
            }
        }
    }
}
