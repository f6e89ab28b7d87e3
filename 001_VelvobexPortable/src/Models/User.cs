/*
 * Models an account with identity, customer, lifecycle dates, password and two-factor fields, and
 * its role and group lists, together with the UserGroup type. The password, its hash, the
 * two-factor secret and the history carry IgnoreDataMember, so data-contract serialization skips
 * them. Role and group checks compare names with the default case-sensitive string equality
 * against a trimmed request list and succeed on any overlap.
 */
using Velvobex.Portable.Serialization;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Velvobex.Portable.Models
{
	[Serializable]
	public class User
    {
		public Guid UserId { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
		[IgnoreDataMember]
        public string Password { get; set; }
        public string EmailAddress { get; set; }
		public string ExternalId { get; set; }
		public string SsoIdentity { get; set; }

		public Guid CustomerId { get; set; }
		public string CustomerName { get; set; }

		public DateTime? ActivatedUtc { get; set; }
		public Guid? TranslationGroupId { get; set; }
		public Role[] Roles { get; set; }
		public string RolesDisplay { get; set; }
		public UserGroup[] Groups { get; set; }
		public DateTime? Disabled { get; set; }
		public DateTime? ExpirationDate { get; set; }
		public Guid? DisabledBy { get; set; }
		public DateTime? PasswordChangeDate { get; set; }
		public int InvalidLoginAttempts { get; set; }
		public bool PasswordResetRequired { get; set; }
		public bool PasswordNeverExpires { get; set; }
		public DateTimeOffset? Deleted { get; set; }
		[IgnoreDataMember]
		public string PasswordHash { get; set; }
		[IgnoreDataMember]
		public string TwoFactorSecret { get; set; }
		/// <summary>
		/// Two-factor is treated as on whenever a secret is stored, and a whitespace-only secret
		/// counts as off.
		/// </summary>
		public bool IsEnabledForTwoFactor =>
			!string.IsNullOrWhiteSpace(TwoFactorSecret);
		[BoisMember(false)]
		[IgnoreDataMember]
		public string PasswordHistory { get; set; }
		[BoisMember(false)]
		public UserType Type { get; set; }
		[BoisMember(false)]
		public UserStatus Status { get; set; }

		public string RoleNames
		{
			get
			{
				if (Roles == null)
					return string.Empty;
				// Names are joined with a bare comma, for example "Admin,Editor"; null Roles gives
				// an empty string.
				return string.Join(",", Roles.Select(r => r.Name).ToArray());
			}
		}
		public string GroupNames
		{
			get
			{
				if (Groups == null)
					return string.Empty;
				return string.Join(",", Groups.Select(r => r.Name).ToArray());
			}
		}

		/// <summary>
		/// Each argument is trimmed but not split, so HasRole("A", "B") matches either role. A call
		/// with a single string binds to the overload below instead, which splits on commas.
		/// </summary>
		public bool HasRole(params string[] roles)
		{
			if (Roles != null)
			{
				var userRoles = Roles.Select(r => r.Name).ToList();
				var requestedRoles = roles.Select(s => s.Trim()).ToList();
				return userRoles.Intersect(requestedRoles).Any();
			}
			return false;
		}
		public bool HasRole(string role)
		{
			if (Roles != null && role != null)
			{
				var userRoles = Roles.Select(r => r.Name).ToList();
				// " Admin, Editor " splits and trims into "Admin" and "Editor", so the result is
				// true if the user holds either one.
				var requestedRoles = role.Split(',').Select(s => s.Trim()).ToList();
				return userRoles.Intersect(requestedRoles).Any();
			}
			return false;
		}
		public bool HasGroup(string group)
		{
			// Missing groups or a null request give false rather than throwing.
			if (Groups == null || group == null)
				return false;
			var userGroups = Groups.Select(r => r.Name).ToList();
			var requestedGroups = group.Split(',').Select(s => s.Trim()).ToList();
			return userGroups.Intersect(requestedGroups).Any();
		}
		/// <summary>
		/// True if any role is flagged IsSystem; null Roles give false.
		/// </summary>
		public bool IsSystemUser => Roles != null && Roles.Any(r => r.IsSystem);
		/// <summary>
		/// Both flags go through the single-string overload, so the role name must match exactly,
		/// including case.
		/// </summary>
		public bool IsVelvobexAdmin => HasRole("GodMode");
		public bool IsPartnerAdmin => HasRole("KingMode");
	}

	[Serializable()]
	public class UserGroup
	{
		public Guid UserGroupId { get; set; }
		public string Name { get; set; }
		public int Count { get; set; }
		public string ChildGroupsDisplay { get; set; }
		public string VisibleGroupsDisplay { get; set; }
		public bool Scoped { get; set; }
	}
}
