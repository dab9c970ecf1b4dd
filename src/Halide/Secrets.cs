using System;
using System.Security.Cryptography;
using System.Text;

namespace Halide
{
    public static class Secrets
    {
        // a key written as Base64 text
        public static byte[] ByteArrayFromString(string value)
        {
            // Null or empty gives a null key rather than an empty array. Malformed Base64 throws
            // FormatException.
            return string.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value);
        }

        // HMAC-SHA512 of the text with the key, as Base64
        public static string ToHash(this string value, byte[] key)
        {
            using var hmac = new HMACSHA512(key);
            // The text is hashed as UTF-8 bytes.
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
    }
}
