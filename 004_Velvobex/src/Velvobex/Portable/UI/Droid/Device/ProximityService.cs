/*
 * Connects Android NFC and camera scanning to the shared proximity service base. NFC tags arrive
 * through a callback registered with MainActivity. Each tag is decoded into ProximityData records,
 * which go either to the open read/write popup page held in a static field or to the current
 * page's view model. Camera scans run through a Quirc scanner with a QuircView overlay. Picking
 * another profile in that overlay cancels the scan, saves the choice in the settings repository
 * and restarts capture. SelectProfile and the overlay menu both find profiles by the Ids set in
 * GetDefaultProfiles, so those Ids must stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Threading.Tasks;
using ZXing.Mobile;
using ZXing.Mobile.Quirc;
using ZXing.Mobile.Quirc.CameraAccess;
using Android.Content;
using Velvobex.Portable.UI.Services;
using System.Linq;
using System.Threading;
using Android.OS;
using Velvobex.Portable.UI.Droid.Device.Quirc;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.NdefLibrary;
using Velvobex.Portable.UI.Views;
using Velvobex.Portable.UI.Hardware.Nfc;
using Velvobex.Portable.Logging;
using Android.Content.Res;
using Android.Util;


namespace Velvobex.Portable.UI.Droid.Device
{
    /// <summary>
    /// ProximityService
    /// </summary>
    public class ProximityService : ProximityServiceBase
    {
        private IPageService pageService;
        /// <summary>
        /// Static so that the static NfcRead callback can reach it. ShowReadTag and ShowWriteTag
        /// set it and HideReadWriteTag clears it. While it is set, every NFC scan goes to this page
        /// instead of the current page's view model.
        /// </summary>
        private static NfcReadWritePage _readWriteTagPage;
        /// <summary>
        /// ProximityService
        /// </summary>
        public ProximityService(ISettingRepository settingRepository, ISnippetRepository snippetRepository, IPageService pageService) : base(settingRepository, snippetRepository)
        {
            this.pageService = pageService;
        }

        /// <summary>
        /// Turns each NDEF record into a ProximityData, skipping records whose type name format is
        /// Unknown, then delivers the whole list in one call. Any exception is logged and nothing
        /// is delivered.
        /// </summary>
        private static void NfcRead(NfcFormsTag tag)
        {
            List<Models.ProximityData> dataList; 

            try
            {
                if (tag == null)
                    return;
                dataList = new List<Models.ProximityData>();
                var records = tag.NdefMessage;
                foreach (var item in records)
                {
                    if (item.TypeNameFormat == NdefRecord.TypeNameFormatType.Unknown)
                        continue;
                    var payload = item.Payload;
                    // A null payload ends the method here, so records already collected are not
                    // delivered either.
                    if (payload == null)
                        return;
                    var proximityData = new Models.ProximityData();
                    proximityData.Type = item.Type;
                    proximityData.Id = item.Id;

                    if (proximityData.Type is not null && global::Android.Nfc.NdefRecord.RtdText.SequenceEqual(proximityData.Type))
                    {
                        // The status byte works like this: bit 7 (mask 128) chooses UTF-16 over
                        // UTF-8, and the low six bits (mask 63) give the length of the language
                        // code. For status 0x02 followed by "en" and then "Hi", lcode is 2, lang
                        // is "en", and the text is read from offset 3 for payload.Length - 3 = 2
                        // bytes.
                        var encoding = (payload[0] & 128) == 0 ? "UTF-8" : "UTF-16";
                        var lcode = payload[0] & 63;
                        var lang = Encoding.ASCII.GetString(payload, 1, lcode);
                        // Encoding.Unicode decodes UTF-16 in little-endian byte order.
                        var text = encoding == "UTF-8" ? Encoding.UTF8.GetString(payload, lcode + 1, payload.Length - lcode - 1) : Encoding.Unicode.GetString(payload, lcode + 1, payload.Length - lcode - 1);

                        proximityData.TextEncoding = encoding;

                        proximityData.Text = text;
                    }
                    else if (payload != null)
                    {
                        // For records of any other type, the whole payload is decoded as UTF-8
                        // text.
                        proximityData.Text = Encoding.UTF8.GetString(payload);
                    }
                    proximityData.Payload = payload;

                    dataList.Add(proximityData);
                }

                if (_readWriteTagPage is not null)
                    _readWriteTagPage.OnProximityScan(dataList.ToArray());
                else
                    ViewPage.Current.ViewModel?.OnProximityScan(dataList.ToArray());

            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(ProximityService)).Error(ex, "Failed to process NFC message");
            }
        }

                
        public override void Start()
        {
            try
            {
                // If registering the callback throws, the exception is logged and not rethrown, so
                // callers of Start never see the failure.
                MainActivity.StartNfc((tag) => NfcRead(tag));
            }
            catch (Exception e)
            {
                Logger.GetLogger(GetType()).Error(e, $"Failed to start ProximityService. {e.Message}");
            }
        }

        public override void Stop()
        {
            MainActivity.StopNfc();
        }

        public override void WriteTag(NdefMessage message)
        {
            MainActivity.WriteNfc(message);
        }

        public override void ShowReadTag(Action<Portable.Models.ProximityData[]> callback)
        {
            // Replacing the static page sends later NFC reads to this popup until HideReadWriteTag
            // clears it.
            _readWriteTagPage = new NfcReadWritePage(pageService, this, callback);
            pageService.ShowPopup(_readWriteTagPage);
        }

        public override void ShowWriteTag(NdefMessage message, Action<bool> callback)
        {
            _readWriteTagPage = new NfcReadWritePage(pageService, this, message, callback);
            pageService.ShowPopup(_readWriteTagPage);
        }

        public override void HideReadWriteTag()
        {
            if (_readWriteTagPage is not null)
            {
                // The popup is hidden only when a page is set, but the field is cleared in every
                // case.
                pageService.HidePopup();
            }
            _readWriteTagPage = null;
        }  

        protected override ScanProfile SelectProfile(IList<ScanProfile> profiles)
        {
            // A stored "ScanProfile" value takes precedence; the overlay writes it when the user
            // switches analyser. In that case the base selection is used and the shared preference
            // below is never read.
            var profile = SettingRepository.GetSetting("ScanProfile");
            if (profile != null)
            {
                return base.SelectProfile(profiles);
            }

            // Otherwise the "AnalyzerType" string from the private "Velvobex" shared preferences
            // is compared against the full names of the analyzer types.
            var analyzerType = Android.App.Application.Context.GetSharedPreferences("Velvobex", FileCreationMode.Private).GetString("AnalyzerType", null);
            if (analyzerType == null)
            {
                return base.SelectProfile(profiles);
            }

            ScanProfile selectedProfile = null;
            // Each later check runs only while nothing has been selected yet. ZXing and Quirc
            // analyzers map to Id 3 ("QR Unicode") and ZBar maps to Id 4 ("QR Fast"). If the list
            // has no profile with that Id, selection falls through to the base.
            if (analyzerType == typeof(ZXingCameraAnalyzer).FullName)
            {
                selectedProfile = profiles.FirstOrDefault(p => p.Id == 3);
            }
            if (selectedProfile == null && analyzerType == typeof(ZBarCameraAnalyzer).FullName)
            {
                selectedProfile = profiles.FirstOrDefault(p => p.Id == 4);
            }
            if (selectedProfile == null && analyzerType == typeof(QuircCameraAnalyzer).FullName)
            {
                selectedProfile = profiles.FirstOrDefault(p => p.Id == 3);
            }

            if (selectedProfile == null)
            {
                selectedProfile = base.SelectProfile(profiles);
            }

            return selectedProfile;
        }

        protected override async Task ScanUsingNativeUi(Action<Portable.Models.ProximityData[]> onSuccess, Action onComplete, IList<ScanProfile> profiles, ScanProfile profile, string mode)
        {
            QuircMobileBarcodeScanner.Initialize(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Application);
            var scanner = new QuircMobileBarcodeScanner();
            scanner.UseCustomOverlay = true;
            // The overlay gets the scanner so its buttons can cancel the scan, toggle the torch
            // and set ChangedAnalyser.
            scanner.CustomOverlay = new QuircView(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity, scanner, profiles, profile);

            using(var cts = new CancellationTokenSource()) 
            {
                // The autofocus loop runs only for a positive interval. When the token is
                // cancelled, Task.Delay throws, the empty catch absorbs it, and the loop condition
                // then exits.
                if(profile.AutoFocusInterval > 0)
                {
                    var token = cts.Token;
                    _ = Task.Run(async () => 
                    {
                        while(!token.IsCancellationRequested)
                        {
                            try
                            {
                                await Task.Delay(profile.AutoFocusInterval, token);
                                scanner.AutoFocus();
                            }
                            catch{}
                        }
                    });
                }
                
                var scanTask = scanner.Scan(profile.ZXingOptions.ToOptions());
                try
                {
                    // If the scan faults, the autofocus loop is stopped before the exception
                    // propagates, so onComplete is not called on that path.
                    await scanTask;
                }
                catch
                {
                    cts.Cancel();
                    throw;
                }
                // Awaiting the already finished task a second time just returns its result.
                var result = await scanTask;
                // The overlay menu sets ChangedAnalyser to the chosen profile Id. That Id is saved
                // as the "ScanProfile" setting, which SelectProfile honours on the next run.
                if(scanner.ChangedAnalyser != null) 
                {
                    SettingRepository.SetSetting("ScanProfile", scanner.ChangedAnalyser.Value.ToString());
                    Restart = true;
                }
                cts.Cancel();

                scanner = null;
                try{GC.Collect();}catch{}

                // On restart, onSuccess and onComplete are handed to a new CaptureBarcode call
                // after a one second pause instead of being invoked here, and any result from this
                // scan is dropped.
                if(Restart)
                {
                    await Task.Delay(1000);
                    CaptureBarcode(onSuccess, onComplete, mode, null);
                    return;
                }
                if(onSuccess != null && result != null)
                {
                    onSuccess(new Portable.Models.ProximityData[]
                    {
                        new Portable.Models.ProximityData
                        {
                            // Type holds the BarcodeFormat enum value as four bytes in machine
                            // byte order; TypeNameFormat holds the enum's name.
                            Text = result.Text, 
                            Payload = result.RawBytes,
                            Type = BitConverter.GetBytes((int) result.BarcodeFormat),
                            TypeNameFormat = result.BarcodeFormat.ToString()
                        }
                    });
                }
            }

            // Reached only when the scan did not throw and no restart was requested.
            if(onComplete != null)
            {
                onComplete();
            }
        }

        protected override List<ScanProfile> GetDefaultProfiles(string mode)
        {
            // "NoScript" mode offers only ScanProfile.Default; every other mode gets the four
            // profiles below.
            if(mode == "NoScript")
            {
                return new List<ScanProfile>() {
                    ScanProfile.Default
                };
            }
            
            return new List<ScanProfile>() {
                new ScanProfile {
                    // SelectProfile looks up Ids 3 and 4, and the overlay menu uses the Id as the
                    // item id, so these Ids must stay unique and unchanged.
                    Id = 1,
                    Name = "Default",
                    Ui = 2,
                    ZXingOptions = new ZXingOptions 
                    {
                        TryInverted = true,
                        TryHarder = true
                    }
                },
                new ScanProfile {
                    Id = 2,
                    Name = "Barcode",
                    Ui = 2,
                    ZXingOptions = new ZXingOptions
                    {
                        TryInverted = false,
                        TryHarder = false,
                        Resolution = "max",
                        PossibleFormats = new string[] { "CODE_39", "CODE_128" },
                    }
                },
                new ScanProfile {
                    Id = 3,
                    Name = "QR Unicode",
                    Ui = 1,
                    Reader = "ZXing",
                    ZXingOptions = new ZXingOptions
                    {
                        TryInverted = true,
                        PossibleFormats = new string[] { "QR_CODE" }
                    }
                },
                new ScanProfile {
                    Id = 4,
                    Name = "QR Fast",
                    Ui = 1,
                    Reader = "ZBar"
                }
            };
        }
    }   
}
