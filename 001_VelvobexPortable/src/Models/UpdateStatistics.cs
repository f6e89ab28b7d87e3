/*
 * Holds one table's update count over the DateFrom–DateTo range.
 */
using System;

namespace Velvobex.Portable.Models
{
	public class UpdateStatistics
	{
		public string TableName { get; set; }
		public DateTime DateFrom { get; set; }
		public DateTime DateTo { get; set; }
		public int Updates { get; set; }
	}
}
