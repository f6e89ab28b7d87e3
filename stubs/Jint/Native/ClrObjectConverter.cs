// Stands in for the old Jint 0.9 API (Jint.Native.ClrObjectConverter); the work is handed to Newtonsoft.Json.
using System;
using Newtonsoft.Json;
using Velvobex.Portable;

namespace Jint.Native
{
    /// <summary>
    /// Writes a ClrObject as a JSON object of its keys and values.
    /// </summary>
    public class ClrObjectConverter : JsonConverter
    {
        public override bool CanRead => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(ClrObject).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var clrObject = (ClrObject) value;
            writer.WriteStartObject();
            foreach (var key in clrObject.AllKeys)
            {
                writer.WritePropertyName(key);
                serializer.Serialize(writer, clrObject[key]);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
