// Stands in for ZXing.Net.Mobile (MobileBarcodeScanningOptions, CameraResolution): scanner options handed to ZXing.Net.
using System.Collections.Generic;
using ZXing.Common;

namespace ZXing.Mobile
{
    public class CameraResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public delegate CameraResolution CameraResolutionSelectorDelegate(List<CameraResolution> availableResolutions);

    public class MobileBarcodeScanningOptions
    {
        public bool? TryHarder { get; set; }
        public bool TryInverted { get; set; }
        public bool? AutoRotate { get; set; }
        public bool? PureBarcode { get; set; }
        public bool? UseCode39ExtendedMode { get; set; }
        public string CharacterSet { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
        /// <summary>
        /// Nothing here calls it; ZXing.Net.Mobile calls it with the camera's resolutions to choose
        /// one.
        /// </summary>
        public CameraResolutionSelectorDelegate CameraResolutionSelector { get; set; }

        internal BarcodeReaderGeneric BuildReader()
        {
            var options = new DecodingOptions { TryInverted = TryInverted };
            if (TryHarder.HasValue) options.TryHarder = TryHarder.Value;
            if (PureBarcode.HasValue) options.PureBarcode = PureBarcode.Value;
            if (UseCode39ExtendedMode.HasValue) options.UseCode39ExtendedMode = UseCode39ExtendedMode.Value;
            if (CharacterSet != null) options.CharacterSet = CharacterSet;
            if (PossibleFormats.Count > 0) options.PossibleFormats = PossibleFormats;
            return new BarcodeReaderGeneric { Options = options, AutoRotate = AutoRotate ?? false };
        }
    }
}
