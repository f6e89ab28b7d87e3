using System;
using System.Security.Cryptography;
using System.Text;

namespace Velvobex.Portable.Model.Helpers
{
    /// <summary>
    /// The legacy password hash (base64 SHA-256 of the UTF-8 password) and the BCrypt check beside it.
    /// </summary>
    public static class EncryptionUtility
    {
        public static string GetHash(string password)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? "")));
            }
        }

        public static bool VerifyBCryptHash(string password, string hash)
        {
            try
            {
                return password != null && hash != null && BCrypt.Net.BCrypt.Verify(password, hash);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
