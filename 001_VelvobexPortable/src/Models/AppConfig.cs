/*
 * Describes one branded build of the app through settable names, colours, store links, logo
 * images, build markers and sign-up options. The Android and iOS package IDs are not stored: both
 * are worked out from AppSuffix on each read, so changing AppSuffix changes them at once. A null
 * or whitespace suffix gives the base ID on both platforms.
 */
using System;

namespace Velvobex.Portable.Models
{
    public class AppConfig
    {
        public bool Enabled { get; set; }

        public string IosProfile { get; set; }

        public string AppName { get; set; }

        public string AppSuffix { get; set; }

        public string PrimaryColour { get; set; }

        public string SecondaryColour { get; set; }

        public string TermsLink { get; set; }

        public string IosAppLink { get; set; }

        public string AndroidAppLink { get; set; }

        public byte[] AppLogo { get; set; }

        public string IconBackground { get; set; }

        public byte[] Logo { get; set; }

        public byte[] LargeLogo { get; set; }

        public string AndroidAppId
        {
            get
            {
                // A blank suffix gives the base ID. Otherwise the suffix is lowercased and
                // appended, so "Fire" gives "com.velvobex.portable.ui.droid.fire".
                return string.IsNullOrWhiteSpace(AppSuffix) ? "com.velvobex.portable.ui.droid" : $"com.velvobex.portable.ui.droid.{AppSuffix.ToLowerInvariant()}";
            }
        }

        public string iOSAppId
        {
            get
            {
                // Matching here is case-sensitive, so both "firesafety" and "Fire" give
                // "Velvobex.Fire", while "fire" falls through to the general rule below.
                switch (AppSuffix)
                {
                    case "firesafety":
                    case "Fire":
                        return "Velvobex.Fire";
                    case "OBVEZA":
                        return "Velvobex.OBVEZA";
                    case "GARRADEX":
                        return "Velvobex.GARRADEX";
                    case "Zalvara":
                        return "Velvobex.Zalvara";
                }

                // Unlisted suffixes are appended as written, without the lowercasing the Android
                // ID applies, so "Water" gives "Velvobex.Portable.UI.Water".
                return string.IsNullOrWhiteSpace(AppSuffix) ? "Velvobex.Portable.UI" : $"Velvobex.Portable.UI.{AppSuffix}";
            }
        }

        public bool UserSelfSignUp { get; set; }

        public bool AutoProvision { get; set; }

        public string LastAndroidBuild { get; set; }
        public string LastIosBuild { get; set; }

        public string ProvisionKey { get; set; }

        public string MonthlySubscriptionId { get; set; }
    }
}
