/*
 * Contract for NFC hardware: reports availability, writes an NdefMessage to a tag, and raises
 * events when a tag is discovered, connected or disconnected.
 */
using System;
using Velvobex.Portable.NdefLibrary;

namespace Velvobex.Portable.UI.Hardware.Nfc
{

    public interface INfcForms
    {
        bool IsAvailable { get; }
        void WriteTag(NdefMessage message);
        event EventHandler<NfcFormsTag> NewTag;
        event EventHandler<NfcFormsTag> TagConnected;
        event EventHandler<NfcFormsTag> TagDisconnected;
    }
}
