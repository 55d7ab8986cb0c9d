using System;
using System.Security.Cryptography;
using System.Text;

namespace WebApi.Helpers
{
    public interface IEncryptionHelper
    {
        string Encrypt(string text, string key);
    }

    public class EncryptionHelper : IEncryptionHelper
    {
        // AES-256-CBC with a key derived from the given key by SHA-256; the random IV leads the cipher text.
        public string Encrypt(string text, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text ?? ""), aes.IV);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }
    }
}
