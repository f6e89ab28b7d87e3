/*
 * Pairs one sync schema column with the value meant for it.
 */
using Velvobex.Portable.Database;
using Velvobex.Portable.Serialization;

namespace Velvobex.Portable.Synchronization
{
	public class SyncEntityParam
	{
		public SyncSchemaColumn Column { get; set; }
		public object Value { get; set; }
	}
}
