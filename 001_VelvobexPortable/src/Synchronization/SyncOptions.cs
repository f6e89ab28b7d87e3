/*
 * Carries per-sync switches and device flags, with a bitwise flag test.
 */
using System.Runtime.Serialization;

namespace Velvobex.Portable.Synchronization
{
	[DataContract(Namespace = "")]
	public class SyncOptions
	{
		public bool ForceSystemSync { get; set; }

		public bool TransferDatabase { get; set; }

		public bool IsAuthorized { get; set; }

		public DeviceFlags DeviceFlags { get; set; }

		public bool IsDeviceFlagSet(DeviceFlags flags)
		{
			// All requested bits must be set, so passing no flags always returns true.
			return (DeviceFlags & flags) == flags;
		}
	}
}
