/*
 * Describes a request to sync resources of one type by name, with a processed mark and attached
 * entities.
 */
using System.Collections.Generic;
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Synchronization
{
	public class SyncRequest
	{
		public SyncRequest(SyncResourceType resourceType)
		{
			ResourceNames = new List<string>();
			ResourceType = resourceType;
		}

		public List<string> ResourceNames { get; }

		public SyncResourceType ResourceType { get; }

		public bool Processed { get; set; }
		public Entity[] Entities { get; set; }

		public override string ToString()
		{
			// Names are joined with a comma and a space, so names a and b print as resource
			// name:a, b.
			return string.Format(
				"sync request (resource type:{0}, resource name:{1})",
				ResourceType,
				ResourceNames == null ? "N/A" : string.Join(", ", ResourceNames));
		}
	}
}
