// The stand-in for the app's backend: time-based one-time codes (RFC 6238) for users with a second factor.
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Velvobex.Server
{
    public static class Totp
    {
        public static string Code(string base32Secret, DateTime utc)
        {
            var counter = BitConverter.GetBytes((utc.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond / 30);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(counter);
            var hash = new HMACSHA1(FromBase32(base32Secret)).ComputeHash(counter);
            var offset = hash[hash.Length - 1] & 0x0f;
            var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (value % 1000000).ToString("D6");
        }

        /// <summary>
        /// Accepts the code of the current 30-second step and of the steps either side.
        /// </summary>
        public static bool Validate(string base32Secret, string code)
        {
            var now = DateTime.UtcNow;
            return !string.IsNullOrWhiteSpace(code) && new[] { -30, 0, 30 }.Any(s => Code(base32Secret, now.AddSeconds(s)) == code.Trim());
        }

        private static byte[] FromBase32(string text)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var bits = string.Concat(text.TrimEnd('=').ToUpperInvariant().Where(c => c != ' ').Select(c => Convert.ToString(alphabet.IndexOf(c), 2).PadLeft(5, '0')));
            return Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        }
    }
}
