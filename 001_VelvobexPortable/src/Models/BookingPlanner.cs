/*
 * Carries booking planner data: lookup items with integer ids, room resources grouped under
 * locations, booking events shown on the planner, and the filter used to select them. PlannerEvent
 * builds its own HTML tooltip from its fields.
 */
using System;
using System.Net;

namespace Velvobex.Portable.Models
{
    public class LookupItemInt
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Disabled { get; set; }
    }
    public class PlannerResource
    {
        public string LocationId { get; set; }
        public string LocationName { get; set; }
        public string RoomId { get; set; }
        public string RoomName { get; set; }
    }
    
    public class PlannerEvent
    {
        public int BookingId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int ResourceId { get; set; }
        public string MeetingTitle { get; set; }
        public int BusinessUnitId { get; set; }
        public string BusinessUnitName { get; set; }
        public int? Active { get; set; }
        public int CountryId { get; set; }
        public int? FloorId { get; set; }
        public string FloorName { get; set; }
        public string HostFullName { get; set; }
        public string RequestorFullName { get; set; }
        public string ColourName { get; set; }
        public string ColourValue { get; set; }

        public string Tooltip
        {
            get
            {
                // Builds an HTML fragment with one line per field, separated by <br/> tags. The
                // free-text title, host and requester are HTML-encoded, so any markup in them is
                // shown as text; for example, a title of "A&B" appears as "A&amp;B". The booking
                // id and dates are inserted as they are, with the dates formatted by the current
                // culture.
                return string.Format("Title: {0}<br/>Booking Ref: {1}<br/>From: {2}<br/>To: {3}<br/>Host: {4}<br/>Requester: {5}", 
                    WebUtility.HtmlEncode(MeetingTitle), BookingId, StartDate, EndDate,
                    WebUtility.HtmlEncode(HostFullName), WebUtility.HtmlEncode(RequestorFullName));
            }
        }
    }
    
    public class BookingFilter
    {
        public Guid UserId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int LocationId { get; set; }
        public int BusinessUnitId { get; set; }
        public int CountryId { get; set; }
        public int? FloorId { get; set; }
    }
}
