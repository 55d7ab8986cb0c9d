/*
 * MD5 returns the lowercase hex digest of the UTF-8 text, 32 characters long; null is hashed as an
 * empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace WebApi.Helpers.Helper
{
    public static class utils
    {
        public static string MD5(string text)
        {
            byte[] hash = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text ?? ""));
            return System.Convert.ToHexString(hash).ToLower();
        }
    }
}
