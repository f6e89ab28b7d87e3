/*
 * Checks a client PIN against the PIN of each 30 second step in the drift window, with one HMAC
 * serving every step; GeneratePIN does the HOTP-style truncation.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Velvobex.Portable.Helpers.TwoFactorAuthentication
{
    /// <summary>
    /// Time-based PINs (HMAC-SHA1 over 30 second steps, 6 digits) keyed by the UTF-8 bytes of a secret, accepted
    /// within five minutes of clock drift either way.
    /// </summary>
    public class TwoFactorAuthenticator
    {
        private static readonly TimeSpan ClockDriftTolerance = TimeSpan.FromMinutes(5);

        public bool ValidateTwoFactorPIN(string accountSecretKey, string twoFactorCodeFromClient)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            // Five minutes is 300 seconds, so drift is 10 steps and the loop tries 21 steps,
            // now-10 through now+10.
            var drift = (long)ClockDriftTolerance.TotalSeconds / 30;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(accountSecretKey)))
            {
                for (var step = now - drift; step <= now + drift; step++)
                {
                    // A null client code trims to null and matches no PIN, so the method returns
                    // false.
                    if (GeneratePIN(hmac, step) == twoFactorCodeFromClient?.Trim())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static string GeneratePIN(HMAC hmac, long step)
        {
            var counter = BitConverter.GetBytes(step);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(counter);
            }
            var hash = hmac.ComputeHash(counter);
            // The low four bits of the last hash byte pick an offset from 0 to 15; with SHA-1's 20
            // byte hash, offset+3 stays in range.
            var offset = hash[hash.Length - 1] & 0x0F;
            var binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            // Keeps the last six decimal digits, padded with zeros, so 1234567 gives "234567" and
            // 42 gives "000042".
            return (binary % 1000000).ToString("000000");
        }
    }
}
