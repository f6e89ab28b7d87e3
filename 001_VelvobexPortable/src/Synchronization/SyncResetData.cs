/*
 * Serializable table name for a reset; a null name is left out of the payload and prints as an
 * empty string.
 */
using System.Runtime.Serialization;
using Velvobex.Portable.Serialization;

namespace Velvobex.Portable.Synchronization
{
	[DataContract(Namespace = "")]
	public class SyncResetData
	{
		[DataMember(EmitDefaultValue = false)]
		public string TableName { get; set; }

		public override string ToString()
		{
			return string.Format("{0}", TableName);
		}
	}
}
