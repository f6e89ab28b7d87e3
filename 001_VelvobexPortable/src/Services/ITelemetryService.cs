/*
 * Declares telemetry start, per-action recording and enable checks, error submission, and
 * memory-usage recording with reporting.
 */
namespace Velvobex.Portable.Services
{
    public interface ITelemetryService
    {
        void Start();

        void RecordTelemetry(string action, string message);

        bool IsEnabled(string action);

        void SubmitError(string errorType, string comments);

        void StartMemoryUsageRecording();
        
        void ReportMemoryUsage();

        bool MemoryUsageRecording();
    }
}
