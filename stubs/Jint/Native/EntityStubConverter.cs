// Stands in for the old Jint 0.9 API (Jint.Native.EntityStubConverter); the work is handed to Newtonsoft.Json.
using System;
using Newtonsoft.Json;
using Velvobex.Portable.Database;

namespace Jint.Native
{
    /// <summary>
    /// Writes an entity as a JSON object of its column values.
    /// </summary>
    public class EntityStubConverter : JsonConverter
    {
        public override bool CanRead => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(EntityStub).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var entity = (EntityStub) value;
            writer.WriteStartObject();
            foreach (var name in entity.GetProperties())
            {
                writer.WritePropertyName(name);
                serializer.Serialize(writer, entity[name]);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
