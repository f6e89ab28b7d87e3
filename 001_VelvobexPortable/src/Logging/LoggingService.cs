/*
 * Writes log events through NLog and builds the NLog configuration itself on first use. Each write
 * runs EnsureInitialised, checks that the named logger is enabled for the level, and logs an event
 * tagged with the device identifier and current user id. Events from the configured minimum level
 * up to Fatal go to a LogRepositoryTarget, and Fatal events also go to a crash log file. The
 * minimum level comes from the "log" setting, default ERROR, and Reset makes the next write
 * re-read it.
 */
using System;
using System.Globalization;
using System.IO;
using Autofac;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace Velvobex.Portable.Logging
{
  public class LoggingService : ILoggingService, IResettable
  {
    public LoggingService(ISettingRepository settingRepository)
    {
      _settingRepository = settingRepository;
    }

    private readonly ISettingRepository _settingRepository;
    /// <summary>
    /// Null until SetUser is called, so earlier events carry a null UserId.
    /// </summary>
    private Guid? _userId;

    public void SetUser(Guid id)
    {
      _userId = id;
    }

    /// <summary>
    /// Resolved through the container on the first write and then cached.
    /// </summary>
    private readonly Lazy<Guid> _deviceIdentifier =
        new Lazy<Guid>(() => Bootstrapper.Container.Resolve<IDeviceService>().GetDeviceInfo().Identifier);

    public void Custom(string level, string name, string format, params object[] args)
    {
      WriteLog(name, level, null, format, args);
    }

    public void Trace(string name, string format, params object[] args)
    {
      WriteLog(name, "TRACE", null, format, args);
    }

    public void Info(string name, string format, params object[] args)
    {
      WriteLog(name, "INFO", null, format, args);
    }

    public void Warn(string name, string format, params object[] args)
    {
      WriteLog(name, "WARN", null, format, args);
    }

    public void Warn(string name, Exception ex, string format, params object[] args)
    {
      WriteLog(name, "WARN", ex, format, args);
    }

    public void Debug(string name, string format, params object[] args)
    {
      WriteLog(name, "DEBUG", null, format, args);
    }

    public void Error(string name, Exception ex, string format, params object[] args)
    {
      WriteLog(name, "ERROR", ex, format, args);
    }

    public void Fatal(string name, Exception ex, string format, params object[] args)
    {
      WriteLog(name, "FATAL", ex, format, args);
    }

    public string GetLogFolder()
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "logs");
    }

    private void WriteLog(string logger, string logLevel, Exception ex, string format, params object[] args)
    {
      EnsureInitialised();
      NLog.Logger log = LogManager.GetLogger(logger);
      LogLevel level = GetLogLevel(logLevel);
      if (!log.IsEnabled(level))
      {
        return;
      }

      // The invariant culture makes numbers and dates in the arguments render the same on every
      // device.
      LogEventInfo logEvent = new LogEventInfo(level, logger, CultureInfo.InvariantCulture, format, args, ex);
      logEvent.Properties["DeviceIdentifier"] = _deviceIdentifier.Value;
      logEvent.Properties["UserId"] = _userId;
      log.Log(logEvent);
    }

    private static LogLevel GetLogLevel(string logType)
    {
      // 5 Levels: DEBUG, ERROR, FATAL, TRACE, WARN
      switch (logType.ToUpperInvariant())
      {
        case "TRACE":
          return LogLevel.Trace;
        case "WARN":
          return LogLevel.Warn;
        case "DEBUG":
          return LogLevel.Debug;
        case "ERROR":
          return LogLevel.Error;
        case "FATAL":
          return LogLevel.Fatal;
        default:
          // INFO and any unrecognised name, such as a "log" setting of "verbose", map to Info.
          return LogLevel.Info;
      }
    }

    public void Reset()
    {
      // Only the level flag is cleared; the targets stay configured, and the next write compares
      // the "log" setting against the current level.
      _initialisedLogLevel = false;
    }

    private bool _initialisedLogLevel;
    private bool _initialisedLoggers;
    private LogLevel _defaultLogLevel;

    private void EnsureInitialised()
    {
      if (!_initialisedLoggers)
      {
        // Skipped when the current configuration already has a target with this name; both flags
        // then stay false, so this check runs again on every write.
        if (LogManager.Configuration?.FindTargetByName(TableLoggerTargetName) == null)
        {
          LoggingConfiguration configuration = new LoggingConfiguration();
          configuration.AddTarget(TableLoggerTargetName, new LogRepositoryTarget());
          // The crash file gets Fatal events only, has the date down to seconds in its name, and
          // is archived every minute.
          configuration.AddTarget(
              "Crashlog",
              new FileTarget("Crashlog")
              {
                FileName = Path.Combine(GetLogFolder(), "crashlog-${date:format=yyyy-MM-dd HH-mm-ss}.log"),
                ArchiveFileName = Path.Combine(GetLogFolder(), "crashlog-archive-${date:format=yyyy-MM-dd HH-mm-ss}.{#}.log"),
                ArchiveEvery = FileArchivePeriod.Minute,
                Layout = new SimpleLayout("${longdate}|${logger}|${message}")
              });
          configuration.AddRule(LogLevel.Fatal, LogLevel.Fatal, "Crashlog");

          _defaultLogLevel = GetLogLevel(_settingRepository.GetSetting("log", "ERROR"));
          // Covers all loggers from the configured level up to Fatal; a "log" setting of "warn"
          // gives Warn, Error and Fatal. The rule is named so it can be found and adjusted later.
          LoggingRule rule = new LoggingRule("*", _defaultLogLevel, LogLevel.Fatal, configuration.FindTargetByName(TableLoggerTargetName)) { RuleName = TableLoggerRuleName };
          configuration.LoggingRules.Add(rule);
          LogManager.Setup().LoadConfiguration(configuration);

          _initialisedLogLevel = true;
          _initialisedLoggers = true;
        }
      }

      if (_initialisedLogLevel) return;

      LogLevel requiredLogLevel = GetLogLevel(_settingRepository.GetSetting("log", "ERROR"));
      // The setting has not changed since the rule was built or last adjusted, so nothing needs
      // reconfiguring.
      if (requiredLogLevel == _defaultLogLevel)
      {
        _initialisedLogLevel = true;
        return;
      }

      LoggingRule existingRule = LogManager.Configuration.FindRuleByName(TableLoggerRuleName);
      // Every level is disabled first because enabling only adds levels; moving from Debug to
      // Error would otherwise leave Debug and Info switched on.
      existingRule.DisableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);
      existingRule.EnableLoggingForLevels(requiredLogLevel, LogLevel.Fatal);
      // Applies the changed rule to loggers NLog has already handed out.
      LogManager.ReconfigExistingLoggers();

      _initialisedLogLevel = true;
      _defaultLogLevel = requiredLogLevel;
    }


    private const string TableLoggerRuleName = "velvobex_Log rule";
    private const string TableLoggerTargetName = "velvobex_Log";
  }
}
