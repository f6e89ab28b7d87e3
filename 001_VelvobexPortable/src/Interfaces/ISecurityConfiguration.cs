/*
 * Declares mutable security settings in three groups: password policy limits and character-class
 * rules, SAML settings, and OIDC settings. Every member is a get-set property.
 */
namespace Velvobex.Portable.Interfaces
{
    public interface ISecurityConfiguration
    {
        bool UseAdvancedSecurity { get; set; } 
        bool AllowFingerprintAuthentication { get; set; }
        bool UseEnhancedPasswordAlgorithm { get; set; }

        /// <summary>
        /// The limits are plain ints and the interface sets no range, so zero or negative values
        /// are not ruled out here.
        /// </summary>
        int MaxDuplicateCharacters { get; set; }

        int MaxAlphabeticalCharacters { get; set; }
        
        int MinRequiredPasswordLength { get; set; }

        int MinRequiredNonAlphanumericCharacters { get; set; }

        int MaxInvalidPasswordAttempts { get; set; }

        int MaxHistoricPasswords { get; set; }

        int PasswordExpiryNoticePeriodInDays { get; set; }

        int PasswordExpiryInDays { get; set; }

        /// <summary>
        /// Exclusions are held as one string rather than a list, so any splitting into separate
        /// words happens outside this interface.
        /// </summary>
        string PasswordWordExclusions { get; set; }

        bool DisallowKeyboardCombinationPasswords { get; set; }

        bool MustContainUpperCaseLetters { get; set; }

        bool MustContainLowerCaseLetters { get; set; }

        bool MustContainBase10Digits { get; set; }

        bool MustContainNonAlphaNumericCharacters { get; set; }

        /// <summary>
        /// This is an int count kept apart from the four MustContain flags above.
        /// </summary>
        int MinCharacterGroupsRequired { get; set; }

        bool SamlEnabled { get; set; }

        bool ForceSamlLogin { get; set; }

        string Domain { get; set; }

        string SamlEndpoint { get; set; }

        string SamlCertificate { get; set; }

        string SamlEncryptionCertificate { get; set; }

        string SamlSigningCertificate { get; set; }

        string SamlSigningPrivateCertificate { get; set; }

        bool OidcEnabled { get; set; }

        bool ForceOidcLogin { get; set; }

        string OidcAuthority { get; set; }

        string OidcClientId { get; set; }

        string OidcSecret { get; set; }

        string OidcUserIdClaim { get; set; }

        string OidcScope { get; set; }
    }
}
