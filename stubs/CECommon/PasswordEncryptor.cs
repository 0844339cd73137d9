// Stand-in for the host program's common library CECommon: only what the plug-in calls.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CECommon
{
    /// <summary>
    /// Encrypts the passwords kept in settings files with AES, under a key derived from a pass
    /// string.
    /// </summary>
    public static class PasswordEncryptor
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("CECommon.PasswordEncryptor");

        /// <summary>
        /// Derives a 256-bit AES key from the pass string, returned as base64.
        /// </summary>
        public static string GenerateAPassKey(string passString)
        {
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(passString, Salt, 10000, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(key);
        }

        /// <summary>
        /// Base64 of a random IV followed by the AES-CBC cipher text; null or empty gives empty.
        /// </summary>
        public static string Encrypt(string plain, string key)
        {
            if (string.IsNullOrEmpty(plain))
            {
                return string.Empty;
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(key);
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Reverses Encrypt; null or empty gives empty. The flag is taken for the host's signature:
        /// this stand-in knows one format only.
        /// </summary>
        public static string Decrypt(string cipher, string key, bool flag)
        {
            if (string.IsNullOrEmpty(cipher))
            {
                return string.Empty;
            }
            byte[] data = Convert.FromBase64String(cipher);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(key);
                byte[] iv = data.AsSpan(0, 16).ToArray();
                byte[] plain = aes.DecryptCbc(data.AsSpan(16), iv);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
