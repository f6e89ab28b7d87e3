/*
 * Declares a single sink that writes one LogEntry per call.
 */
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    public interface ILogRepository
    {
        void WriteLogEntry(LogEntry entry);
    }
}
