/*
 * Bundles prepared sync responses with their total byte size and row count.
 */
namespace Velvobex.Portable.Synchronization
{
	public class SyncPrepareResult
	{
		public SyncResponse[] Response { get; set; }

		public long SizeInBytes { get; set; }

		public long NumberOfRows { get; set; }
	}
}
