/*
 * Wraps an NFC RTD record whose payload is a UTF-8 MIME type string; IsRecordType recognises such
 * records by format and type bytes before they are passed to the constructor that takes a record.
 */
using System;
using System.Linq;
using System.Text;

namespace Velvobex.Portable.NdefLibrary
{
    public class NdefSpMimeTypeRecord : NdefRecord
    {
        public string NfcMimeType
        {
            get
            {
                // A null payload reads as an empty string; otherwise every payload byte is decoded
                // as UTF-8.
                if (Payload != null)
                    return Encoding.UTF8.GetString(Payload, 0, Payload.Length);
                else
                    return string.Empty;
            }
            set
            {
                // Encoding.UTF8.GetBytes throws on a null string, so assigning null fails instead
                // of clearing the type.
                Payload = Encoding.UTF8.GetBytes(value);
            }
        }

        public NdefSpMimeTypeRecord() : base(TypeNameFormatType.NfcRtd, new byte[] { 0x74 })
        {
            _payload = new byte[0];
        }

        public NdefSpMimeTypeRecord(NdefRecord other) : base(other)
        {}

        public static bool IsRecordType(NdefRecord record)
        {
            if (record?.Type == null)
                return false;

            return record.TypeNameFormat == TypeNameFormatType.NfcRtd &&
                    record.Type.SequenceEqual(new byte[] { 0x74 });
        }
    }
}
