/*
 * Holds password policy, SAML and OIDC settings as a plain settable property bag implementing
 * ISecurityConfiguration. It does no validation or cross-checking. A new instance has every bool
 * false, every int zero and every string null until a caller assigns values, so consumers see
 * those defaults for anything left unset.
 */
using Velvobex.Portable.Interfaces;

namespace Velvobex.Portable.Security
{
    public class ClientSecurityConfiguration : ISecurityConfiguration
    {
        public bool UseAdvancedSecurity { get; set; }
        public bool AllowFingerprintAuthentication { get; set; }
        public bool UseEnhancedPasswordAlgorithm { get; set; }
        /// <summary>
        /// These counts and limits are plain ints with no range check, so negative or inconsistent
        /// values, such as an expiry notice longer than the expiry itself, are stored as given.
        /// </summary>
        public int MaxDuplicateCharacters { get; set; }
        public int MaxAlphabeticalCharacters { get; set; }
        public int MinRequiredPasswordLength { get; set; }
        public int MinRequiredNonAlphanumericCharacters { get; set; }
        public int MaxInvalidPasswordAttempts { get; set; }
        public int MaxHistoricPasswords { get; set; }
        public int PasswordExpiryNoticePeriodInDays { get; set; }
        public int PasswordExpiryInDays { get; set; }
        public string PasswordWordExclusions { get; set; }
        public bool DisallowKeyboardCombinationPasswords { get; set; }
        public bool MustContainUpperCaseLetters { get; set; }
        public bool MustContainLowerCaseLetters { get; set; }
        public bool MustContainBase10Digits { get; set; }
        public bool MustContainNonAlphaNumericCharacters { get; set; }
        public int MinCharacterGroupsRequired { get; set; }
        /// <summary>
        /// SAML and OIDC each have their own enable and force flags, and nothing here stops both
        /// from being enabled or a force flag from being set while its enable flag is false.
        /// </summary>
        public bool SamlEnabled { get; set; }
        public bool ForceSamlLogin { get; set; }
        public string Domain { get; set; }
        public string SamlEndpoint { get; set; }
        public string SamlCertificate { get; set; }
        public bool OidcEnabled { get; set; }
        public string OidcAuthority { get; set; }
        public string OidcClientId { get; set; }
        public string OidcSecret { get; set; }
        public string OidcUserIdClaim { get; set; }
        public bool ForceOidcLogin { get; set; }
        public string SamlSigningCertificate { get; set; }
        public string SamlEncryptionCertificate { get; set; }
        public string SamlSigningPrivateCertificate { get; set; }
        public string OidcScope { get; set; }
    }
}
