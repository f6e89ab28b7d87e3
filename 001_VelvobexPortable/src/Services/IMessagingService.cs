/*
 * Declares queued email sending, either from a body with an optional single stream attachment or
 * from a report given by path or stream plus a data object, each with an optional due date.
 */
using System;
using System.IO;
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Services
{
    /// <summary>
    /// Numbering starts at None as 0, so Top through Fill are 1 to 5.
    /// </summary>
    public enum Direction { None = 0, Top, Right, Bottom, Left, Fill };

    public interface IMessagingService
    {
        void QueueEmail(string emailAddress, string subject, string body, bool isHtml = false, Stream attachmentStream = null, string attachmentName = null, string attachmentMimeType = null,
            DateTime? dueDate = null);

        void QueueEmailReport(string subject, Email emailAddress, string reportPath, object data, DateTime? dueDate = null);

        void QueueEmailReport(string subject, Email emailAddress, Stream reportStream, object data, DateTime? dueDate = null);
    }
}
