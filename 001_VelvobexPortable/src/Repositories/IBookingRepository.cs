/*
 * Declares booking lookups. Countries, business units, sites and floors come back as int lookup
 * lists. Resources and events are filtered by nullable ids and a floors string.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    public interface IBookingRepository
    {
        IList<LookupItemInt> GetCountryLookup();

        IList<LookupItemInt> GetBusinessUnits();

        IList<LookupItemInt> GetSites();

        IList<LookupItemInt> GetFloors(int? locationId);

        /// <summary>
        /// The ids are nullable ints, and floors is passed as one string rather than a list.
        /// </summary>
        IList<PlannerResource> GetResources(int? countryId, int? locationId, int? businessUnitId, string floors);

        IList<PlannerEvent> GetEvents(DateTime startDate, DateTime endDate, int? businessUnitId, int? locationId, int? countryId, string floors);
    }
}
