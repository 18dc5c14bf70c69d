/*
 * Produces HMAC-SHA1 request signatures. A parameter dictionary becomes a sorted, escaped query
 * string. That string is joined with the upper-cased HTTP method and the encoded path into a
 * string to sign. The result is hashed with the secret plus an ampersand as key and returned
 * Base64-encoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Sellaro.Ali.Utility
{
    public class CrypteUtility
    {
        private static string BuildEncryptString(Dictionary<string, string> dict)
        {
            // Keys are sorted in the default string order so the canonical query string is
            // stable and matches what the server rebuilds before checking the signature.
            var sortedKeyArray = dict.Keys.OrderBy(x => x).ToArray();

            // Values are escaped here and the whole string is escaped again in Sign, so a space in
            // a value ends up as %2520 in the signed text; keys are not escaped here.
            return string.Join("&", sortedKeyArray.Select(key => key + "=" + Uri.EscapeDataString(dict[key])));
        }

        public static string Sign(HttpMethod httpMethod, string url, Dictionary<string, string> dict, string accessKeySecret)
        {
            var data = BuildEncryptString(dict);
            return Sign(httpMethod, url, data, accessKeySecret);
        }

        public static string Sign(HttpMethod httpMethod, string url, string data, string accessKeySecret)
        {

            // For a POST to "/", this yields "POST&%2F&" followed by the doubly encoded query
            // string.
            var stringToSign = httpMethod.ToString().ToUpper()
                                 + "&" + PercentEncode(url)
                                 + "&" + PercentEncode(data);

            // The key is the secret followed by "&". The using block disposes the HMAC after
            // hashing.
            using (var signer = new HMACSHA1(Encoding.UTF8.GetBytes(accessKeySecret + "&")))
            {
                return Convert.ToBase64String(signer.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
            }
        }

        public static string PercentEncode(string value)
        {
            // A null value passes through as null, which concatenates as an empty segment in Sign.
            if (value == null)
            {
                return null;
            }

            // Asterisks become %2A and an escaped tilde is turned back into a literal ~.
            return Uri.EscapeDataString(value)
                .Replace("+", "%20")
                .Replace("*", "%2A").Replace("%7E", "~");
        }
    }
}
