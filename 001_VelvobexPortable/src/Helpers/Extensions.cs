using System;
using System.Security.Cryptography;

namespace Velvobex.Portable.Helpers
{
    public static class TypeExtensions
    {
        public static bool IsValueTypeOrString(this Type type)
        {
            if (type == null) return false;
            if (type == typeof(string)) return true;
            return type.IsValueType;
        }
    }

    public static class EnvironmentUrlHelper
    {

        public static string GetUserName(string userNameWithEnvironment)
        {
            if (userNameWithEnvironment == null) return null;
            // Empty segments are dropped, so "dev\alice" gives the entries dev and alice and the
            // second is returned, while a bare "alice" is returned as-is.
            var split = userNameWithEnvironment.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 1) return split[0];
            return split[1];
        }

        /// <summary>
        /// The optional AppSettings.ServerUrl (scheme and host, e.g. http://127.0.0.1:5080); where set it
        /// replaces the fixed hosts.
        /// </summary>
        public static string ServerUrl
        {
            get
            {
                // Yields null when the container is not built yet, no configuration repository is
                // registered, or the setting is empty, so callers fall back to the fixed hosts.
                var container = Velvobex.Portable.Infrastructure.Bootstrapper.Container;
                var settings = container == null ? null : Autofac.ResolutionExtensions
                    .ResolveOptional<Velvobex.Portable.Repositories.IConfigurationRepository>(container)?.GetAppSettings();
                return string.IsNullOrEmpty(settings?.ServerUrl) ? null : settings.ServerUrl;
            }
        }

        public static string GetBaseUrl(string userNameWithEnvironment)
        {
            if (userNameWithEnvironment == null) return null;
            // A configured server URL overrides every environment prefix.
            if (ServerUrl != null) return ServerUrl + "/svc";
            var split = userNameWithEnvironment.Split(new [] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 1) return "https://customer.fieldapp.example/svc";
            // The prefix is compared lower-cased, so "UAT\bob" selects the uat host; unknown
            // prefixes fall to the default case.
            switch (split[0].ToLowerInvariant())
            {
                case "dev":
                    return "https://customer-dev.fieldapp.example/svc";

                case "devp":
                    return "https://portal-dev.fieldapp.example/svc";

                case "uat":
                    return "https://customer-uat.fieldapp.example/svc";

                case "uatp":
                    return "https://portal-uat.fieldapp.example/svc";

                case "demo":
                    return "https://demo.fieldapp.example/svc";

                case "demop":
                    return "https://portal-demo.fieldapp.example/svc";

                default:
                    return "https://customer.fieldapp.example/svc";
            }
        }
    }
    public class HmacOneTimePassword
    {
        public const int DefaultNumberOfDigits = 6;
        private readonly MD5 _md5;
        private readonly int _numberOfDigits;

        public HmacOneTimePassword()
            : this(DefaultNumberOfDigits)
        {
        }

        public HmacOneTimePassword(int numberOfDigits)
        {
            _md5 = MD5.Create();
            _numberOfDigits = numberOfDigits;
        }

        private byte[] GetHash(long iterationNumber)
        {
            // Writes the counter big-endian into eight bytes, so iteration 1 becomes seven zero
            // bytes followed by 0x01.
            var counter = new byte[8];
            for (var i = counter.Length - 1; i >= 0; i--)
            {
                counter[i] = (byte)(iterationNumber & 0xFF);
                iterationNumber >>= 8;
            }
            return _md5.ComputeHash(counter);
        }

        protected virtual string GetPassword(long iterationNumber)
        {
            // MD5 gives 16 bytes and subtraction binds tighter than &, so the offset is the last
            // byte & 12: always 0, 4, 8 or 12, keeping the four bytes read inside the hash; a last
            // byte of 0x2D gives offset 12.
            var value = GetHash(iterationNumber);

            // Uses the last byte of the hashed value to select the offset.
            var offset = value[value.Length - 1] & value.Length - 4;

            // Eliminates the most significant bit to ensure positive value.
            var truncatedCode =
                ((value[offset] & 0x7F) << 24) |
                ((value[offset + 1] & 0xFF) << 16) |
                ((value[offset + 2] & 0xFF) << 8) |
                (value[offset + 3] & 0xFF);
            // The 31-bit code is reduced modulo 10^digits and zero-padded by the custom format;
            // with six digits, 1234567 gives 234567 and 42 gives 000042.
            return (truncatedCode % (int)Math.Pow(10, _numberOfDigits)).ToString(new String('0', _numberOfDigits));
        }
    }
}
