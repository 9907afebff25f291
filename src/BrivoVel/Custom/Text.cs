/*
 * String extensions for lowercase hex MD5 and SHA-1 digests of UTF-8 text, a case-insensitive MD5
 * check, and UTF-8 Base64 conversion; APIServer uses the decoder on credential parts.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BrivoVel.Custom
{
    public static class Text
    {
        public static string GetMd5Hash(this string input)
        {
            StringBuilder hash = new StringBuilder();

            using (MD5 md5Hash = MD5.Create())
            {
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

                // Each byte becomes two lowercase hex digits, so an MD5 digest gives 32 characters
                // and SHA-1 gives 40.
                for (int i = 0; i < data.Length; i++)
                {
                    hash.Append(data[i].ToString("x2"));
                }
            }

            return hash.ToString();
        }

        public static string GetSha1Hash(this string input)
        {
            StringBuilder hash = new StringBuilder();

            using (SHA1 sha1Hash = SHA1.Create())
            {
                byte[] data = sha1Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

                for (int i = 0; i < data.Length; i++)
                {
                    hash.Append(data[i].ToString("x2"));
                }
            }

            return hash.ToString();
        }


        public static bool VerifyMd5Hash(this string input, string hash)
        {
            // The ordinal ignore-case comparison lets an uppercase hex hash match the lowercase
            // output of GetMd5Hash.
            var comparer = StringComparer.OrdinalIgnoreCase;

            using (MD5 md5Hash = MD5.Create())
            {
                string hashOfInput = GetMd5Hash(input);

                if (0 == comparer.Compare(hashOfInput, hash))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Pairs with Base64Decode, since both use UTF-8.
        /// </summary>
        public static string Base64Encode(this string input)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
        }

        public static string Base64Decode(this string input)
        {
            // Invalid Base64 makes FromBase64String throw FormatException, which callers must
            // handle.
            var base64EncodedBytes = Convert.FromBase64String(input);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }
    }
}
