/*
 * Wraps an NFC RTD record whose payload is a four-byte unsigned size, read and written
 * most-significant byte first; IsRecordType recognises such records by format and type byte.
 */
using System.Linq;

namespace Velvobex.Portable.NdefLibrary
{
    public class NdefSpSizeRecord : NdefRecord
    {
        public uint NfcSize
        {
            get
            {
                // A payload of any other length reads as 0, which cannot be told apart from a real
                // zero size.
                if (Payload == null || Payload.Length != 4)
                    return 0;
                // Big-endian decoding: the bytes 00 00 01 2C give 0x012C, which is 300.
                return ((uint) Payload[0] << 24) |
                        ((uint) Payload[1] << 16) |
                        ((uint) Payload[2] << 8) |
                        ((uint) Payload[3]);
            }
            set
            {
                // Each byte cast keeps only the low eight bits of the shifted value, so 300 is
                // written as 00 00 01 2C, matching the getter.
                Payload = new [] {(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)(value & 0xFF)};
            }
        }

        public NdefSpSizeRecord() : base(TypeNameFormatType.NfcRtd, new byte[] {0x73})
        {
            _payload = new byte[4];
        }

        public NdefSpSizeRecord(NdefRecord other) : base(other)
        {}

        public static bool IsRecordType(NdefRecord record)
        {
            if (record?.Type == null)
                return false;

            return record.TypeNameFormat == TypeNameFormatType.NfcRtd &&
                    record.Type.SequenceEqual(new byte[] { 0x73 });
        }
    }
}
