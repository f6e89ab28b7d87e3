/*
 * Records a trust between an owner and a customer, with who created, authorised, revoked and last
 * modified it and when, plus display names and a reference. RevokedBy and ModifiedBy are
 * non-nullable, so when unset they hold Guid.Empty while their times stay null.
 */
using System;

namespace Velvobex.Portable.Models
{
	public class Trust
	{
		public Guid TrustId { get; set; }
		public Guid OwnerId { get; set; }
		public Guid CustomerId { get; set; }
		public Guid CreatedBy { get; set; }
		public DateTimeOffset CreatedAt { get; set; }
		public Guid? AuthorisedBy { get; set; }
		public DateTimeOffset? AuthorisedAt { get; set; }
		public Guid RevokedBy { get; set; }
		public DateTimeOffset? RevokedAt { get; set; }
		public Guid ModifiedBy { get; set; }
		public DateTimeOffset? ModifiedAt { get; set; }

		public string OwnerName { get; set; }
		public string CustomerName { get; set; }
		public string Reference { get; set; }
	}
}
