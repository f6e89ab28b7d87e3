// Stands in for the old Jint 0.9 API (Jint.Native.JSON); the work is handed to Newtonsoft.Json.
using Newtonsoft.Json;

namespace Jint.Native
{
    public static class JSON
    {
        public static string JsonEncode(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
