/*
 * Exception that keeps a technical message separate from a message fit to show the user; the
 * single-argument constructor uses the user message for both, and sets no inner exception.
 */
using System;

namespace Velvobex.Portable.Model.Exceptions
{
    public class UserReportableException : ApplicationException
    {
        public string UserMessage { get; }

        public UserReportableException(string message, string userMessage, Exception ex)
            : base(message, ex)
        {
            UserMessage = userMessage;
        }

        public UserReportableException(string message, string userMessage)
            : this(message, userMessage, null)
        {
        }

        public UserReportableException(string userMessage)
            : this(userMessage, userMessage, null)
        {
        }
    }
}
