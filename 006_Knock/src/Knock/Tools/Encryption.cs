using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Knock.Tools
{
    /// <summary>
    /// Symmetric AES encryption of short strings, such as saved settings and stored credentials.
    /// The key and IV are Base64 (a 16, 24 or 32 byte key and a 16 byte IV); the cipher text is
    /// the Base64 of the encrypted UTF-8 text.
    /// </summary>
    public static class Encryption
    {
        public static string Encrypt(string plain, string key, string iv)
        {
            using (var aes = Create(key, iv))
            using (var encryptor = aes.CreateEncryptor())
            {
                var bytes = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public static string Decrypt(string cipher, string key, string iv)
        {
            if (cipher == null) return null;
            using (var aes = Create(key, iv))
            using (var decryptor = aes.CreateDecryptor())
            {
                var bytes = Convert.FromBase64String(cipher);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        internal static Aes Create(byte[] key, byte[] iv)
        {
            var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }

        private static Aes Create(string key, string iv)
        {
            return Create(Convert.FromBase64String(key), Convert.FromBase64String(iv));
        }
    }
}
