/*
 * Plain holder for a scanned NFC tag's state: its NDEF message, technology list, capabilities,
 * identifier and maximum size.
 */
using System.Collections;
using Velvobex.Portable.NdefLibrary;

namespace Velvobex.Portable.UI.Hardware.Nfc
{
    public class NfcFormsTag
    {
        public NdefMessage NdefMessage;
        public IList TechList;
        public bool IsNdefSupported;
        public bool IsWriteable;
        public bool IsConnected;
        public byte[] Id;
        public int MaxSize;
    }
}
