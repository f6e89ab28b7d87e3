/*
 * Describes a named translation group with an optional customer, partner and sharing codes, and a
 * usage flag.
 */
using System;

namespace Velvobex.Portable.Models
{
	public class TranslationGroup
	{
		public Guid TranslationGroupId { get; set; }
		public string Name { get; set; }
		public Guid? CustomerId { get; set; }
		public string PartnerCode { get; set; }
		public string SharingCode { get; set; }
		public bool HasUsage { get; set; }
	}
}
