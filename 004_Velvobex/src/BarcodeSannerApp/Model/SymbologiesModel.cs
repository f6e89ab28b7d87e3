/*
 * Describes one barcode symbology by name, its RMDAttribute value, and whether it is enabled and
 * supported.
 */
namespace BarcodeSannerApp.Model
{
    public class SymbologiesModel
    {
        public string SymbologyName { get; set; }
        public int RMDAttribute { get; set; }
        public bool Enabled { get; set; }
        public bool IsSupported { get; set; }
    }
}
