/*
 * Models one NDEF record as mutable byte arrays plus a type name format, with a copy constructor
 * that deep-copies the arrays, and an exception type for NDEF errors.
 */
using System;

namespace Velvobex.Portable.NdefLibrary
{
    /// <summary>
    /// One NDEF record: its type name format, type, id and payload.
    /// </summary>
    public class NdefRecord
    {
        /// <summary>
        /// The values 0 to 7 fill the three-bit type name format field of an NDEF record header.
        /// </summary>
        public enum TypeNameFormatType
        {
            Empty = 0,
            NfcRtd = 1,
            Mime = 2,
            Uri = 3,
            ExternalRtd = 4,
            Unknown = 5,
            Unchanged = 6,
            Reserved = 7
        }

        protected byte[] _payload;

        public TypeNameFormatType TypeNameFormat { get; set; }
        public byte[] Type { get; set; }
        public byte[] Id { get; set; }
        public byte[] Payload { get { return _payload; } set { _payload = value; } }

        /// <summary>
        /// Leaves every array null and the format at Empty, its zero value.
        /// </summary>
        public NdefRecord()
        {
        }

        public NdefRecord(TypeNameFormatType tnf, byte[] type)
        {
            TypeNameFormat = tnf;
            Type = type;
        }

        /// <summary>
        /// Copies the other record's type, id and payload.
        /// </summary>
        public NdefRecord(NdefRecord other)
        {
            TypeNameFormat = other.TypeNameFormat;
            // Each array is cloned, so the copy shares no buffer with the other record; null
            // arrays stay null.
            Type = (byte[])other.Type?.Clone();
            Id = (byte[])other.Id?.Clone();
            _payload = (byte[])other._payload?.Clone();
        }
    }

    public class NdefException : Exception
    {
        public NdefException(string message) : base(message)
        {
        }
    }
}
