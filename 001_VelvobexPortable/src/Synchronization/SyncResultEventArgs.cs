/*
 * Event data wrapping a SyncChangesResult with per-table change counts.
 */
using System;

namespace Velvobex.Portable.Synchronization
{
	public class SyncResultEventArgs : EventArgs
	{
		public SyncChangesResult Changes { get; set; }

		public SyncResultEventArgs(SyncChangesResult changes)
		{
			Changes = changes;
		}
	}
}
