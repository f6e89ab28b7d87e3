// Stands in for the old Jint 0.9 API (debugger and visitor types that nothing uses); the work is handed to Jint 4.18.0.
namespace Jint.Debugger
{
    public class DebugInformation
    {
    }

    public class BreakPoint
    {
    }
}

namespace Jint.Expressions
{
    public interface IJintVisitor
    {
    }
}
