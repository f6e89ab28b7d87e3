/*
 * An NLog target that copies each log event, with the DeviceIdentifier and UserId properties
 * LoggingService attaches, into a new LogEntry with a fresh Guid and an empty Thread, and passes
 * it to ILogRepository.
 */
using System;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models;
using Velvobex.Portable.Repositories;
using NLog;
using NLog.Targets;

namespace Velvobex.Portable.Logging
{
  public class LogRepositoryTarget : TargetWithLayout
  {
    protected override void Write(LogEventInfo logEvent)
    {
      LogEntry logEntry = new LogEntry
      {
        Date = logEvent.TimeStamp,
        Id = Guid.NewGuid(),
        Level = logEvent.Level.Name,
        Logger = logEvent.LoggerName,
        Message = logEvent.FormattedMessage,
        Thread = string.Empty,
        Exception = logEvent.Exception?.ToString(),
        ExceptionType = logEvent.Exception?.GetType().FullName,
        DeviceIdentifier = logEvent.Properties["DeviceIdentifier"] as Guid?,
        UserId = logEvent.Properties["UserId"] as Guid?
      };
      _logRepository.Value.WriteLogEntry(logEntry);
    }

    /// <summary>
    /// Resolved from the container on the first write rather than at construction, so the container
    /// need only exist once something is logged.
    /// </summary>
    private readonly Lazy<ILogRepository> _logRepository =
        new Lazy<ILogRepository>(() => Bootstrapper.Container.Resolve<ILogRepository>());
  }
}
