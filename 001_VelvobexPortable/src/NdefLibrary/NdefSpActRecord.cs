/*
 * Wraps an NFC RTD record whose payload is a single action byte and exposes that byte as an enum.
 * IsRecordType checks a record's format and type bytes so a generic record can be recognised first
 * and then passed to the constructor that takes a record.
 */
using System;
using System.Linq;

namespace Velvobex.Portable.NdefLibrary
{
    public class NdefSpActRecord : NdefRecord
    {
        public enum NfcActionType
        {
            DoAction = 0x0,
            SaveForLater = 0x1,
            OpenForEditing = 0x2,
            Rfu = 0x3
        }

        public NfcActionType NfcAction
        {
            get
            {
                if (Payload == null || Payload.Length != 1)
                    return NfcActionType.DoAction;

                // A payload that is missing, not exactly one byte long, or holds an undefined
                // value such as 0x04 reads as DoAction instead of an out-of-range enum.
                if (!Enum.IsDefined(typeof (NfcActionType), (int) Payload[0]))
                    return NfcActionType.DoAction;

                return (NfcActionType) Payload[0];
            }
            set
            {
                Payload = new [] { (byte) value };
            }
        }

        public NdefSpActRecord() : base(TypeNameFormatType.NfcRtd, new byte[] { 0x61, 0x63, 0x74 })
        {
            // The payload starts as one zero byte, the DoAction value, so a new record reads
            // DoAction.
            _payload = new byte[1];
        }

        public NdefSpActRecord(NdefRecord other) : base(other)
        {}

        public static bool IsRecordType(NdefRecord record)
        {
            if (record?.Type == null)
                return false;

            return record.TypeNameFormat == TypeNameFormatType.NfcRtd &&
                    record.Type.SequenceEqual(new byte[] { 0x61, 0x63, 0x74 });
        }
    }
}
