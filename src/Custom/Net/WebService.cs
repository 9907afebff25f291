/*
 * Helpers for web service calls: one decodes a response body as UTF-8, the other builds a Basic
 * authorization header value.
 */
using System;

namespace Custom.Net
{
    public static class WebService
    {
        #region Static methods

        public static string GetStringFromResponseData(byte[] data)
        {
            // A leading UTF-8 byte order mark (EF BB BF) is removed before decoding, so the text
            // does not start with U+FEFF.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            {
                byte[] nobom = new byte[data.Length - 3];
                Array.Copy(data, 3, nobom, 0, nobom.Length);
                return System.Text.Encoding.UTF8.GetString(nobom);
            }
            else return System.Text.Encoding.UTF8.GetString(data);
        }

        public static string CreateCredentialsString(string userName, string password)
        {
            return "Basic " + Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(userName + ":" + password));
        }

        #endregion
    }
}
