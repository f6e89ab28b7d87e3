using System;

namespace Velvobex.Portable.Models
{
	/// <summary>
	/// Links a user and customer to an optional building, with a type, a status, a free-form Data
	/// string and an optional deletion time.
	/// </summary>
	public class UserProfile
	{
		public Guid UserProfileId { get; set; }
		public Guid? BuildingId { get; set; }
		public UserType Type { get; set; }
		public UserStatus Status { get; set; }
		public string Data { get; set; }
		public Guid UserId { get; set; }
		public Guid CustomerId { get; set; }
		public DateTimeOffset? Deleted { get; set; }
	}
}
