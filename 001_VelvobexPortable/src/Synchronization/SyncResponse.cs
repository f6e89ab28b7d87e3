/*
 * Per-table sync payload holding insert, update and delete versions, the row data, an identifier
 * and the total batch count.
 */
using System;
using System.Runtime.Serialization;
using Velvobex.Portable.Serialization;

namespace Velvobex.Portable.Synchronization
{
	[DataContract(Namespace = "")]
	public class SyncResponse
	{
		public string Table { get; set; }

		/// <summary>
		/// Default values are not emitted, so a version of zero reads back the same as a missing
		/// one.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public long InsertVersion { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public long UpdateVersion { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public long DeleteVersion { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public SyncData Data { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public Guid Identifier { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int TotalBatches { get; set; }
	}
}
