/*
 * Scan profiles describe how a barcode scan runs: which UI, which reader, how often to autofocus
 * and which ZXing decoding options to use. A profile is built either from a JavaScript object
 * returned by the scripting engine or as a fixed default. ZXingOptions.ToOptions turns the
 * nullable option values into the scanning options ZXing consumes, and it leaves library defaults
 * wherever a value was not given.
 */
using System;
using System.Linq;
using Jint.Native;
using Velvobex.Portable.NdefLibrary;
using Velvobex.Portable.UI.Views;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Services
{
    //ScanProfile object
    public class ScanProfile
    {
        /// <summary>
        /// Default profile used in NoScript mode: Forms scanner UI, Id 0, no Reader, 3000 ms
        /// autofocus, and hard and inverted decoding turned on. Its ZXingScanner stays false, so
        /// ToOptions sets UseZbar to true.
        /// </summary>
        public static ScanProfile Default = new ScanProfile()
        {
            Name="Default",
            Ui = 2, // 2='ZXingForms.controls'
            ZXingOptions = new ZXingOptions()
            {
                TryHarder = true,
                TryInverted = true
            }
        };

        public ScanProfile()
        {
            AutoFocusInterval = 3000;
            ZXingOptions = new ZXingOptions();
        }

        /// <summary>
        /// Reads only the recognised keys and ignores the rest. Missing keys keep the defaults: a
        /// 3000 ms interval, empty options and Id 0. Numbers go through Convert.ToInt32, which
        /// rounds half to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public ScanProfile(JsObject js)
        {
            AutoFocusInterval = 3000;
            ZXingOptions = new ZXingOptions();
            foreach (var kvp in (JsDictionaryObject) js)
            {
                switch (kvp.Key)
                {
                    case "Name":
                        Name = kvp.Value.ToString();
                        break;

                    case "Reader":
                        Reader = kvp.Value.ToString();
                        break;

                    case "Id":
                        Id = Convert.ToInt32(kvp.Value.ToNumber());
                        break;

                    case "UI":
                        Ui = Convert.ToInt32(kvp.Value.ToNumber());
                        break;

                    case "AutoFocusInterval":
                        AutoFocusInterval = Convert.ToInt32(kvp.Value.ToNumber());
                        break;

                    case "ZXingOptions":
                        ZXingOptions = new ZXingOptions(kvp.Value as JsObject);
                        break;
                }
            }
            // Any Reader other than "ZBar", including none, selects the ZXing scanner.
            ZXingOptions.ZXingScanner = Reader != "ZBar";
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public int Ui { get; set; }
        public string Reader { get; set; }
        public int AutoFocusInterval { get; set; }
        public ZXingOptions ZXingOptions { get; set; }
    }

    public class ZXingOptions
    {
        public ZXingOptions()
        {
        }

        /// <summary>
        /// Uses the same key matching as the profile constructor. Absent boolean keys stay null, so
        /// ToOptions leaves the library default for them. PossibleFormats must be a JS array, and
        /// each entry is taken in its string form.
        /// </summary>
        public ZXingOptions(JsObject js)
        {
            foreach (var kvp in (JsDictionaryObject) js)
            {
                switch (kvp.Key)
                {
                    case "TryHarder":
                        TryHarder = kvp.Value.ToBoolean();
                        break;

                    case "TryInverted":
                        TryInverted = kvp.Value.ToBoolean();
                        break;

                    case "AutoRotate":
                        AutoRotate = kvp.Value.ToBoolean();
                        break;

                    case "PureBarcode":
                        PureBarcode = kvp.Value.ToBoolean();
                        break;

                    case "UseCode39ExtendedMode":
                        UseCode39ExtendedMode = kvp.Value.ToBoolean();
                        break;

                    case "Resolution":
                        Resolution = kvp.Value.ToString();
                        break;

                    case "CharacterSet":
                        CharacterSet = kvp.Value.ToString();
                        break;

                    case "PossibleFormats":
                        PossibleFormats = ((JsArray) kvp.Value).GetValues().Select(a => a.ToString()).ToArray();
                        break;
                }
            }
        }

        public bool? TryHarder { get; set; }
        public bool? TryInverted { get; set; }
        public bool? AutoRotate { get; set; }
        public string[] PossibleFormats { get; set; }
        public string Resolution { get; set; }
        public bool? PureBarcode { get; set; }
        public bool? UseCode39ExtendedMode { get; set; }
        public string CharacterSet { get; set; }
        public bool ZXingScanner { get; set; }

        public MobileBarcodeScanningOptions ToOptions()
        {
            var options = new MobileBarcodeScanningOptionsEx();
            if (TryHarder.HasValue)
            {
                options.TryHarder = TryHarder.Value;
            }
            if (TryInverted.HasValue)
            {
                options.TryInverted = TryInverted.Value;
            }
            if (AutoRotate.HasValue)
            {
                options.AutoRotate = AutoRotate.Value;
            }
            if (PureBarcode.HasValue)
            {
                options.PureBarcode = PureBarcode.Value;
            }
            if (UseCode39ExtendedMode.HasValue)
            {
                options.UseCode39ExtendedMode = UseCode39ExtendedMode.Value;
            }
            if (!string.IsNullOrEmpty(CharacterSet))
            {
                options.CharacterSet = CharacterSet;
            }
            if (PossibleFormats != null && PossibleFormats.Length > 0)
            {
                // Format names are parsed case-insensitively into BarcodeFormat; an unknown name
                // makes Enum.Parse throw.
                options.PossibleFormats = PossibleFormats.Select(f => (BarcodeFormat) Enum.Parse(typeof(BarcodeFormat), f, true)).ToList();
            }
            // The selector receives the camera's resolutions. Resolution may be a pixel count,
            // 'min' (target 0) or any other text (target int.MaxValue).
            if (!string.IsNullOrEmpty(Resolution))
            {
                // Choose the resolution closest to the requested width
                options.CameraResolutionSelector = resolutions => 
                {
                    int width;
                    if (!int.TryParse(Resolution, out width))
                    {
                        if (Resolution == "min")
                        {
                            width = 0;
                        }
                        else
                        {
                            width = int.MaxValue;
                        }
                    }
                    int minDist = int.MaxValue;
                    CameraResolution closestResolution = null;
                    foreach (CameraResolution resolution in resolutions)
                    {
                        // Distance is measured against the longer side. With a target of 1000 and
                        // resolutions of 640x480 and 1280x720, the distances are 360 and 280, so
                        // 1280x720 wins; a tie keeps the earlier entry.
                        int dist = Math.Abs(width - Math.Max(resolution.Height, resolution.Width));
                        if (dist < minDist)
                        {
                            closestResolution = resolution;
                            minDist = dist;
                        }
                    }
                    return closestResolution ?? resolutions[0];
                };
            }
            options.UseZbar = !ZXingScanner;
            return options;
        }

        /// <summary>
        /// Adds a UseZbar flag to the scanning options; ToOptions sets it from ZXingScanner.
        /// </summary>
        public class MobileBarcodeScanningOptionsEx : MobileBarcodeScanningOptions
        {
            public bool UseZbar { get; set; }
        }
    }
}
