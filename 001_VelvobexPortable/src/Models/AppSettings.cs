/*
 * Holds per-customer settings for the app. The two colour properties fall back to fixed hex
 * defaults whenever their stored value is null, empty or whitespace, so readers get a non-empty
 * colour string even when none was configured.
 */
namespace Velvobex.Portable.Models
{
    public class AppSettings
    {
        public string CustomerId { get; set; }

        public string SecondaryColour
        {
            get
            {
                // A blank assigned value is kept in the field but still reads back as the default,
                // so setting "" has the same effect as never setting it.
                return string.IsNullOrWhiteSpace(_secondaryColour) ? "#006189" : _secondaryColour;
            }
            set { _secondaryColour = value; }
        }

        public string PrimaryColour
        {
            get
            {
                return string.IsNullOrWhiteSpace(_primaryColour) ? "#00A0E3" : _primaryColour;
            }
            set { _primaryColour = value; }
        }

        public string ProvisionReference { get; set; }

        public bool AllowSignUp { get; set; }

        public string TermsLink { get; set; }

        public string MonthlySubscriptionId { get; set; }

        /// <summary>
        /// Optional; where set, it replaces the fixed server hosts (see EnvironmentUrlHelper.ServerUrl).
        /// </summary>
        public string ServerUrl { get; set; }

        private string _primaryColour;

        private string _secondaryColour;

    }
}
