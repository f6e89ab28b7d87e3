// Stands in for the old Jint 0.9 API (Jint.Native.ExpandoObjectConverter); the work is handed to Newtonsoft.Json.
namespace Jint.Native
{
    public class ExpandoObjectConverter : Newtonsoft.Json.Converters.ExpandoObjectConverter
    {
    }
}
