/*
 * Declares a resettable logging service. Its level-named methods each take a logger name, a format
 * string and params arguments. SetUser attaches a user Guid, and GetLogFolder returns the log
 * folder.
 */
using System;
using Velvobex.Portable.Interfaces;

namespace Velvobex.Portable.Logging
{
    public interface ILoggingService : IResettable
    {
        void SetUser(Guid id);

        /// <summary>
        /// Custom takes the level as a free string instead of fixing it in the method name.
        /// </summary>
        void Custom(string level, string name, string format, params object[] args);

        void Trace(string name, string format, params object[] args);

        void Info(string name, string format, params object[] args);

        void Warn(string name, string format, params object[] args);

        /// <summary>
        /// Only Warn has overloads both with and without an Exception; Error and Fatal each take
        /// one.
        /// </summary>
        void Warn(string name, Exception ex, string format, params object[] args);

        void Debug(string name, string format, params object[] args);
        
        void Error(string name, Exception ex, string format, params object[] args);

        void Fatal(string name, Exception ex, string format, params object[] args);

        string GetLogFolder();
    }
}
