/*
 * A named logging facade: each call forwards the logger name, format and arguments to an
 * ILoggingService, which does the writing. GetLogger takes that service from the Bootstrapper
 * container when the container exists and has it registered; otherwise the Logger holds null and
 * every call does nothing. The service is captured once at creation, so a Logger made before the
 * container is ready stays silent for its whole lifetime.
 */
using System;
using Autofac;
using Velvobex.Portable.Infrastructure;

namespace Velvobex.Portable.Logging
{
  public class Logger
  {
    private readonly string _name;
    private readonly ILoggingService _loggingService;

    public Logger(string name, ILoggingService loggingService)
    {
      _name = name;
      _loggingService = loggingService;
    }

    /// <summary>
    /// Uses the type's full name, namespace included, as the logger name.
    /// </summary>
    public Logger(Type type, ILoggingService loggingService)
        : this(type.FullName, loggingService)
    {
    }

    public static Logger GetLogger(Type type)
    {
      // A null container and an unregistered service both give a null service instead of an
      // exception.
      ILoggingService loggingService = Bootstrapper.Container == null || !Bootstrapper.Container.IsRegistered<ILoggingService>()
          ? null
          : Bootstrapper.Container.Resolve<ILoggingService>();

      return new Logger(type.FullName, loggingService);
    }

    public static Logger GetLogger(string name)
    {
      return new Logger(
          name,
          Bootstrapper.Container == null || !Bootstrapper.Container.IsRegistered<ILoggingService>()
              ? null
              : Bootstrapper.Container.Resolve<ILoggingService>());
    }


    public void Log(string format, params object[] args)
    {
      Log("Info", format, args);
    }

    public void Log(string level, string format, params object[] args)
    {
      if (_loggingService == null) return;
      // Level matching ignores case, so Log("warn", "{0} left", 3) becomes WARN and goes to Warn.
      // ERROR and FATAL are logged with no exception attached. INFO, and any unknown name passed
      // on through Custom, both end up at Info level because LoggingService.GetLogLevel defaults
      // to Info.
      switch (level.ToUpperInvariant())
      {
        case "TRACE":
          Trace(format, args);
          break;
        case "INFO":
          Info(format, args);
          break;
        case "WARN":
          Warn(format, args);
          break;
        case "DEBUG":
          Debug(format, args);
          break;
        case "ERROR":
          Error(null, format, args);
          break;
        case "FATAL":
          Fatal(null, format, args);
          break;
        default:
          Custom(level, format, args);
          break;
      }
    }

    public void Info(string format, params object[] args)
    {
      _loggingService?.Info(_name, format, args);
    }

    public void Trace(string format, params object[] args)
    {
      _loggingService?.Trace(_name, format, args);
    }

    public void Warn(string format, params object[] args)
    {
      _loggingService?.Warn(_name, format, args);
    }

    public void Warn(Exception ex, string format, params object[] args)
    {
      _loggingService?.Warn(_name, ex, format, args);
    }

    public void Debug(string format, params object[] args)
    {
      _loggingService?.Debug(_name, format, args);
    }

    public void Error(Exception ex, string format, params object[] args)
    {
      _loggingService?.Error(_name, ex, format, args);
    }

    public void Fatal(Exception ex, string format, params object[] args)
    {
      _loggingService?.Fatal(_name, ex, format, args);
    }

    public void Custom(string level, string format, params object[] args)
    {
      _loggingService?.Custom(level, _name, format, args);
    }
  }
}
