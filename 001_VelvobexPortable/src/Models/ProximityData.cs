/*
 * Holds one proximity record as text and encoding names, plus raw byte arrays for its id, type and
 * payload.
 */
using Velvobex.Portable.Serialization;

namespace Velvobex.Portable.Models
{
    public class ProximityData
    {
        public string Text { get; set; }
        public byte[] Id { get; set; }
        public string TextEncoding { get; set; }
        public byte[] Type { get; set; }
        public byte[] Payload { get; set; }
        public string TypeNameFormat { get; set; }
    }
}
