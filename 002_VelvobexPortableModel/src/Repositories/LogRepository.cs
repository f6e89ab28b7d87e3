/*
 * Writes log entries into velvobex_Log through an in-memory queue. Each call enqueues its entry
 * and then drains the queue, inserting the entries one at a time. If the table is missing, the
 * entries stay queued for a later call. If an insert throws, the failing entry is put back and
 * draining stops. Whether ExceptionType is written is decided once per process by a lazy schema
 * check.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.Model.Repositories
{
    public class LogRepository : ILogRepository
    {
        private readonly IDatabaseFactory _databaseFactory;
        /// <summary>
        /// Holds entries that could not be written yet; the queue is concurrent because several
        /// callers may enqueue and drain at the same time.
        /// </summary>
        private readonly ConcurrentQueue<LogEntry> _logQueue = new ConcurrentQueue<LogEntry>();

        public LogRepository(IDatabaseFactory databaseFactory)
        {
            _databaseFactory = databaseFactory;
        }

        /// <summary>
        /// Static and lazy: the schema is asked only once, on the first insert, and the answer is
        /// kept for the life of the process.
        /// </summary>
        private static readonly Lazy<bool> ExceptionTypeSupported = new Lazy<bool>(() => Bootstrapper.Resolve<ISchemaService>().SupportsColumn("velvobex_Log", "ExceptionType"));

        public void WriteLogEntry(LogEntry entry)
        {
            if (entry == null)
                return;

            // The entry is queued before the table check, so an early return leaves it waiting
            // instead of dropping it.
            _logQueue.Enqueue(entry);
            using (var connection = _databaseFactory.GetConnection())
            {
                if (!connection.TableExists("velvobex_Log"))
                    return;

                // Reuses the entry parameter as the loop variable, so entries queued by earlier
                // calls are written here as well.
                while (_logQueue.TryDequeue(out entry))
                {
                    // Parameters bind by position: @p1 to @p10 take Id through CustomerId. @p11
                    // appears only when the column exists, though ExceptionType is always passed
                    // as the eleventh value.
                    var strBuilder =
                        new StringBuilder("INSERT INTO [velvobex_Log] ([Id],[Date],[Thread],[Level],[Logger],[Message],[Exception],[DeviceIdentifier],[UserId],[CustomerId]");
                    if (ExceptionTypeSupported.Value)
                    {
                        strBuilder.Append(",[ExceptionType]");
                    }
                    strBuilder.Append(") VALUES (@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10");
                    if (ExceptionTypeSupported.Value)
                    {
                        strBuilder.Append(",@p11");
                    }
                    strBuilder.Append(")");
                    try
                    {
                        
                        connection.ExecuteWithoutWaitAndRetry(new DBCommand(strBuilder.ToString(),
                    entry.Id,
                    entry.Date,
                    entry.Thread,
                    entry.Level,
                    entry.Logger,
                    entry.Message,
                    entry.Exception,
                    entry.DeviceIdentifier,
                    entry.UserId,
                    entry.CustomerId,
                    entry.ExceptionType));
                    }
                    catch (Exception)
                    {
                        // The failed entry goes to the tail, behind any entries still waiting, and
                        // the rest stay queued for the next call.
                        _logQueue.Enqueue(entry);
                        return;
                    }
                }
            }
        }
    }
}
