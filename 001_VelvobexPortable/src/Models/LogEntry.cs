/*
 * Holds one log record with optional device, user and customer ids, and provides HTML-ready copies
 * of its message and exception text.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class LogEntry
    {
        public Guid Id { get; set; }
        public DateTime Date { get; set; }
        public string Thread { get; set; }
        public string Level { get; set; }
        public string Logger { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
        public string ExceptionType { get; set; }
        public Guid? DeviceIdentifier { get; set; }
        public Guid? UserId { get; set; }
        public Guid? CustomerId { get; set; }

        public string MessageHtml
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Message))
                    return "";

                // Spaces become &ensp; and the < and > signs become entities before CRLF pairs are
                // turned into </br>, so the inserted tag is not escaped. For example, "a <b>\r\nc"
                // becomes "a&ensp;&lt;b&gt;</br>c". A lone \n is left unchanged.
                return Message.Replace(" ", "&ensp;").Replace(">", "&gt;").Replace("<", "&lt;").Replace("\r\n", "</br>");
            }
        }

        public string ExceptionHtml
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Exception))
                    return "";

                return Exception.Replace(" ", "&ensp;").Replace(">", "&gt;").Replace("<", "&lt;").Replace("\r\n", "</br>");
            }
        }
    }
}
