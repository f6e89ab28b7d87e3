/*
 * Holds the data of one activation or password-reset link as plain settable properties with no
 * logic; UserId, DeviceIdentifier and ActivatedUtc are nullable and may stay unset, while the
 * other value-typed fields always hold a value.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class ActivationLink
    {
        public Guid ActivationLinkId { get; set; }

        public Guid? UserId { get; set; }

        public Guid? DeviceIdentifier { get; set; }

        public DateTime SentUtc { get; set; }

        public DateTime? ActivatedUtc { get; set; }

        public string EmailAddress { get; set; }

        public string MobileNumber { get; set; }

        public DateTime ExpiresOnUtc { get; set; }

        public bool IsPasswordReset { get; set; }

        public string ActivationCode { get; set; }

        public bool SkipPasswordSet { get; set; }

        public string ActivationRequest { get; set; }

        public bool CustomerActivationLink { get; set; }
    }
}
