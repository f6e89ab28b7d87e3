/*
 * Carries a translation key and value with an optional customer, translation id and group, plus
 * two stored flags.
 */
using System;

namespace Velvobex.Portable.Models
{
	public class Translation
	{
		public string Key { get; set; }
		public string Value { get; set; }
		public Guid? CustomerId { get; set; }

		public Guid? TranslationId { get; set; }
		public Guid? TranslationGroupId { get; set; }
		public bool IsOverridden { get; set; }
		public bool ExistsInCode { get; set; }
	}
}
