/*
 * Holds a customer account record: contact details, trial and registration settings, device and
 * user defaults, and feature switches. Feature settings live in a FeatureConfig object, and the
 * Features string property converts them to and from JSON so they can be stored as text.
 * AssertIsEnabled lets callers stop work for a customer whose Disabled date is set.
 */
using System;
using Velvobex.Portable.Exceptions;

namespace Velvobex.Portable.Models
{
    [Serializable]
    public class Customer
    {
        public Guid CustomerId { get; set; }
        public string Name { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string Postcode { get; set; }
        public string Telephone { get; set; }

        public FeatureConfig FeatureConfig { get; set; }

        /// <summary>
        /// Reading returns indented JSON, or an empty string when no config is set. Writing a null
        /// or empty string produces a default config, so writing "" and then reading back gives the
        /// JSON of the default settings, not "".
        /// </summary>
        public string Features
        {
            get
            {
                if (FeatureConfig != null)
                    return FeatureConfig.ToJson();

                return string.Empty;
            }
            set { FeatureConfig = FeatureConfig.FromJson(value); }
        }

        public bool InTrial { get; set; }
        public DateTime TrialExpiry { get; set; }
        public string ProvisionKey { get; set; }
        public bool UserSelfRegistration { get; set; }
        public string UserSelfRegistrationPin { get; set; }
        public bool AutoDeviceAuthorisation { get; set; }
        public bool OneUserPerDevice { get; set; }
        public string DefaultDeviceConfig { get; set; }
        public string DefaultUserRoles { get; set; }
        public Guid TranslationGroupId { get; set; }
        public Guid? AccessKey { get; set; }
        public Guid? TemplateCustomerId { get; set; }
        public string PartnerCode { get; set; }
        public string SharingCode { get; set; }
        public DateTime? Disabled { get; set; }
        public bool VisibilityGroupsSetUp { get; set; }
        public bool ReportDesignerEnabled { get; set; }
        public bool BillingEnabled { get; set; }
        public bool MobileAppTemplate { get; set; }
        public DateTime? Cancelled { get; set; }

        public void AssertIsEnabled()
        {
            // Any Disabled value throws, whatever the date; Cancelled is not checked here.
            if (Disabled != null)
                throw new CustomerDisabledException();
        }
    }
}
