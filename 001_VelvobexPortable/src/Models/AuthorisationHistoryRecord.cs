/*
 * Holds a display entry for authorisation history: a description, a date and comments.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class AuthorisationHistoryRecord
    {
        public string Description { get; set; }
        public DateTime Date { get; set; }
        public string Comments { get; set; }
    }
}
