/*
 * Holds one step of an authorisation record for a customer's item: the state it moved from and to,
 * who referred it to whom with their roles, and optional comments. Most fields are nullable, so
 * code that reads them must handle missing dates, flags and user ids.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class AuthorisationChain
    {
        public Guid Id { get; set; }
        public DateTimeOffset? Date { get; set; }
        public bool? IsUnwind { get; set; }
        public bool? Unwound { get; set; }
        public Guid? ItemId { get; set; }
        public string PreviousState { get; set; }
        public string State { get; set; }
        public Guid? ReferredBy { get; set; } // User Id.
        public string ReferredByRole { get; set; }
        public Guid? ReferredTo { get; set; } // User Id.
        public string ReferredToRole { get; set; }
        public Guid CustomerId { get; set; }
        public Guid? Processed { get; set; }
        public Guid? UpdateId { get; set; }
        public Guid? InsertId { get; set; }
        public string Comments { get; set; }
        public DateTimeOffset? __ProcessedDate { get; set; }

        public string AuthorisationType { get; set; }
        public string ItemType { get; set; }
    }
}
