// Stand-in for the Android ProximityService: no NFC radio (the tag pages open and wait); barcodes are read by the scanner page from typed image files.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Velvobex.Portable.Models;
using Velvobex.Portable.NdefLibrary;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.UI;
using Velvobex.Portable.UI.Services;
using Velvobex.Portable.UI.Views;

namespace Velvobex.Stubs.Device
{
    public class ProximityService : ProximityServiceBase
    {
        private readonly IPageService _pageService;
        private NfcReadWritePage _readWriteTagPage;

        public ProximityService(ISettingRepository settingRepository, ISnippetRepository snippetRepository, IPageService pageService) : base(settingRepository, snippetRepository)
        {
            _pageService = pageService;
        }

        public override void ShowReadTag(Action<ProximityData[]> callback)
        {
            _readWriteTagPage = new NfcReadWritePage(_pageService, this, callback);
            _pageService.ShowPopup(_readWriteTagPage);
        }

        public override void ShowWriteTag(NdefMessage message, Action<bool> callback)
        {
            _readWriteTagPage = new NfcReadWritePage(_pageService, this, message, callback);
            _pageService.ShowPopup(_readWriteTagPage);
        }

        public override void HideReadWriteTag()
        {
            if (_readWriteTagPage != null)
            {
                _pageService.HidePopup();
            }

            _readWriteTagPage = null;
        }

        protected override List<ScanProfile> GetDefaultProfiles(string mode)
        {
            if (mode == "NoScript")
            {
                return new List<ScanProfile> { ScanProfile.Default };
            }

            return new List<ScanProfile>
            {
                new ScanProfile { Id = 1, Name = "Default", Ui = 2, ZXingOptions = new ZXingOptions { TryInverted = true, TryHarder = true } },
                new ScanProfile { Id = 2, Name = "Barcode", Ui = 2, ZXingOptions = new ZXingOptions { TryInverted = false, TryHarder = false, Resolution = "max", PossibleFormats = new[] { "CODE_39", "CODE_128" } } },
                new ScanProfile { Id = 3, Name = "QR Unicode", Ui = 1, Reader = "ZXing", ZXingOptions = new ZXingOptions { TryInverted = true, PossibleFormats = new[] { "QR_CODE" } } },
                new ScanProfile { Id = 4, Name = "QR Fast", Ui = 1, Reader = "ZBar" }
            };
        }

        protected override Task ScanUsingNativeUi(Action<ProximityData[]> onSuccess, Action onComplete, IList<ScanProfile> profiles, ScanProfile profile, string mode)
        {
            // The device's own scanner is a camera view too: the same scanner page serves here.
            ScanUsingZXingForms(onSuccess, onComplete, profiles, profile, mode);
            return Task.CompletedTask;
        }
    }
}
