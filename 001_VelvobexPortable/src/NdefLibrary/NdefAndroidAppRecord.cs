using System;
using System.Linq;
using System.Text;

namespace Velvobex.Portable.NdefLibrary
{
	/// <summary>
	/// Class implementing the Android Application Record
	/// </summary>
	public class NdefAndroidAppRecord : NdefRecord
	{
		/// <summary>
		/// External type bytes that IsRecordType compares, byte for byte, with a record's Type.
		/// </summary>
		private static readonly byte[] AndroidAppRecordType = new byte[] { (byte)'a', (byte)'n', (byte)'d', (byte)'r', (byte)'o', (byte)'i', (byte)'d', (byte)'.', (byte)'c', (byte)'o', (byte)'m', (byte)':', (byte)'p', (byte)'k', (byte)'g' };

		/// <summary>
		/// Create a NdefAndroidAppRecord
		/// </summary>
		public NdefAndroidAppRecord()
			: base(NdefRecord.TypeNameFormatType.ExternalRtd, AndroidAppRecordType)
		{
		}

		/// <summary>
		/// Create a NdefAndroidAppRecord by copying another record
		/// </summary>
		/// <param name="other">Record to copy</param>
		public NdefAndroidAppRecord(NdefRecord other)
			: base(other)
		{
			// A copied record whose format or type does not match is rejected rather than
			// reinterpreted.
			if (!NdefAndroidAppRecord.IsRecordType(this))
			{
				throw new NdefException("ExInvalidCopy");
			}
		}

		/// <summary>
		/// Check whether record type is for Android Application
		/// </summary>
		/// <param name="record">Record to check</param>
		/// <returns>True if it is an Android Application Record</returns>
		public static bool IsRecordType(NdefRecord record)
		{
			if (record == null || record.Type == null)
				return false;
			else
				return record.TypeNameFormat == NdefRecord.TypeNameFormatType.ExternalRtd && record.Type.SequenceEqual(NdefAndroidAppRecord.AndroidAppRecordType);
		}

		/// <summary>
		/// Gets or sets the Package Name for the application this record refers to.
		/// </summary>
		public string PackageName
		{
			get
			{
				// A missing or empty payload reads as an empty string, never as null.
				if (this.Payload == null || this.Payload.Length == 0)
					return String.Empty;
				return Encoding.UTF8.GetString(this.Payload, 0, this.Payload.Length);
			}

			set
			{
				// Null clears the payload. An empty string stores a zero-length array, and both
				// read back as empty.
				if (value == null)
				{
					this.Payload = null;
				}
				else
				{
					Encoding encoding = Encoding.UTF8;
					// The array is sized to the exact UTF-8 byte count so multi-byte characters
					// fit; "é" takes 2 bytes.
					int count = encoding.GetByteCount(value);
					this.Payload = new byte[count];
					encoding.GetBytes(value, 0, value.Length, this.Payload, 0);
				}
			}
		}
	}
}
