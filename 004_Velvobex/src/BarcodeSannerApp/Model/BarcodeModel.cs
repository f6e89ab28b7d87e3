/*
 * Holds one scan result: the raw barcode bytes, decoded text, type label and scanner number.
 */
namespace BarcodeSannerApp.Model
{
    public class BarcodeModel
    {
        public byte[] BarcodeData { get; set; }
        public string DecodeData { get; set; }
        public string BarcodeType { get; set; }
        public int ScannerID { get; set; }
    }
}
