/*
 * Describes where a stored document lives (provider, region, bucket) and turns itself into
 * indented JSON that leaves out null properties, so unset fields never appear in the stored text.
 */
using Newtonsoft.Json;


namespace Velvobex.Portable.Services
{
    public class DocumentMetadata
    {
        static readonly JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented, _jsonSerializerSettings);
        }

        public string Provider { get; set; }
        public string Region { get; set; }
        public string Bucket { get; set; }
    }
}
