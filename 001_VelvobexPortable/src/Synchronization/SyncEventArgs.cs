/*
 * Event data reporting sync progress, a sub-progress value and a message.
 */
using System;

namespace Velvobex.Portable.Synchronization
{
	public class SyncEventArgs : EventArgs
	{
		public int Progress { get; set; }
		public int SubProgress { get; set; }
		public string Message { get; set; }
	}
}
