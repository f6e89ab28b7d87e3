/*
 * Popup that does one NFC tag write or one tag read, depending on which constructor built it. The
 * write constructor stores an NDEF message and a bool callback, and the read constructor stores a
 * callback for the scanned records. OnProximityScan does the work when a scan arrives, and the
 * page calls HideReadWriteTag after a successful scan or a button click. The result goes to the
 * callback only in OnDisappearing. The back button is consumed, so the popup is not closed that
 * way.
 */
using Velvobex.Portable.NdefLibrary;
using Velvobex.Portable.UI.Converters;
using Polly.Retry;
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Velvobex.Portable.Hardware;
using NfcRecord = Velvobex.Portable.Models.ProximityData;

namespace Velvobex.Portable.UI.Views
{
    public partial class NfcReadWritePage : PopupPage
    {
        private readonly IProximityService _proximityService;
        private readonly IPageService _pageService;
        private readonly NdefMessage _message;
        private readonly Action<bool> _writeCallback;
        private readonly Action<NfcRecord[]> _readCallback;
        /// <summary>
        /// Stays false unless a write succeeds and the user dismisses the success message.
        /// </summary>
        private bool writeResult;
        /// <summary>
        /// Null until a read scan arrives, so the read callback gets null if the popup disappears
        /// first.
        /// </summary>
        private NfcRecord[] readResult;

        public NfcReadWritePage(
            IPageService pageService,
            IProximityService proximityService,
            NdefMessage message,
            Action<bool> writeCallback)
        {
            _proximityService = proximityService;
            _pageService = pageService;
            _message = message;
            _writeCallback = writeCallback;

            InitializeComponent();
        }

        public NfcReadWritePage(
            IPageService pageService,
            IProximityService proximityService,
            Action<NfcRecord[]> readCallback)
        {
            _proximityService = proximityService;
            _pageService = pageService;
            _readCallback = readCallback;

            InitializeComponent();
        }

        public void OnProximityScan(NfcRecord[] proximityData)
        {
            try
            {
                // Write mode is signalled by a non-null write callback; in that mode the scanned
                // records are not used.
                if (_writeCallback != null)
                {
                    _proximityService.WriteTag(_message);
                    _pageService.ShowMessage("Tag written successfully.",
                        "Success",
                        MessageBoxButton.Ok,
                        r =>
                        {
                            // The result is recorded and hiding is requested only after the user
                            // acknowledges the message.
                            writeResult = true;
                            _proximityService.HideReadWriteTag();
                        });
                }
                else
                {
                    readResult = proximityData;
                    _proximityService.HideReadWriteTag();
                }
            }
            catch (Exception ex)
            {
                // A write failure shows the exception text, leaves writeResult false and does not
                // call HideReadWriteTag; in read mode the exception is swallowed with no message.
                if (_writeCallback != null)
                {
                    _pageService.ShowMessage($"Failed to write tag: {ex.Message}.",
                        "Failure",
                        MessageBoxButton.Ok,
                        r =>
                        {
                        });
                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Only one callback runs, chosen by the same test as in OnProximityScan.
            if (_writeCallback != null)
            {
                _writeCallback?.Invoke(writeResult);
            }
            else
            {
                _readCallback?.Invoke(readResult);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the back press.
            return true;
        }

        private void Button_OnClicked(object sender, EventArgs e)
        {
            // Requests hiding with no new result, so the callback gets whatever was stored
            // earlier: false for a write, or null for a read if no scan arrived.
            _proximityService.HideReadWriteTag();
        }
    }
}
