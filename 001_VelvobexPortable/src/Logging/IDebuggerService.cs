/*
 * Declares a debugger sink for messages; exceptions are passed as strings rather than Exception
 * objects.
 */
namespace Velvobex.Portable.Logging
{
    public interface IDebuggerService
    {
        void LogException(string message, string exception, string exceptionText);

        void LogMessage(string message);
    }
}
