/*
 * Writes telemetry, errors and memory statistics through one logger, and decides whether an action
 * is enabled by reading its setting from the repository.
 */
using Velvobex.Portable.Logging;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.Services
{
    /// <summary>
    /// Records telemetry into the log. An action is enabled by the setting "Telemetry.{action}" = "true".
    /// </summary>
    public class TelemetryService : ITelemetryService
    {
        private readonly Logger _log;
        private readonly ISettingRepository _settingRepository;

        public TelemetryService(ILoggingService loggingService, ISettingRepository settingRepository)
        {
            _log = new Logger(typeof(TelemetryService), loggingService);
            _settingRepository = settingRepository;
        }

        public void Start()
        {
            _log.Info("Telemetry started.");
        }

        public void RecordTelemetry(string action, string message)
        {
            _log.Info("{0}: {1}", action, message);
        }

        public bool IsEnabled(string action)
        {
            // A missing setting defaults to "false", so an action stays off until its setting
            // reads "true" in any letter case; "TRUE" enables it, "yes" does not.
            return string.Equals(_settingRepository.GetSetting("Telemetry." + action, "false"), "true", System.StringComparison.OrdinalIgnoreCase);
        }

        public void SubmitError(string errorType, string comments)
        {
            // No exception object is passed, so only the formatted type and comments reach the
            // error log.
            _log.Error(null, "{0}: {1}", errorType, comments);
        }

        public void StartMemoryUsageRecording()
        {
            // The flag is static on ReferenceCounter and shared by the whole process; nothing in
            // this class clears it again.
            ReferenceCounter.RecordingRam = true;
        }

        public void ReportMemoryUsage()
        {
            // The statistics go in as a format argument, so braces inside them are not read as
            // placeholders.
            _log.Info("{0}", ReferenceCounter.Stats());
        }

        public bool MemoryUsageRecording()
        {
            return ReferenceCounter.RecordingRam;
        }
    }
}
