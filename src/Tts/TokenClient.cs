/*
 * Requests an access token by building RPC-style query parameters, signing them with CrypteUtility
 * using the caller's secret, and posting them as a form. The signature covers every other
 * parameter and is then added to the same dictionary, so signing must happen before the form
 * content is built. The JSON reply is read into TokenResponse. A non-empty Message or ErrMsg
 * becomes a SellaroValidationException; otherwise the contained Token is returned.
 */
using Sellaro.Ali.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace Sellaro.Ali.Tts
{
    public class TokenClient
    {
        private readonly HttpClient _httpClient;

        private const string EndPointUrl = "https://nls-meta.cn-shanghai.aliyuncs.com/";

        private const string TtsAction = "CreateToken";

        public TokenClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<Token> GetTokenAsync(string accessKeyId, string accessKeySecret)
        {
            // A fresh GUID nonce and the current UTC time, to the second, go into every request,
            // so repeated calls with the same key pair still sign different strings.
            var dict = new Dictionary<string, string>
            {
                {"AccessKeyId", accessKeyId},
                {"Action", TtsAction},
                {"Version","2019-02-28"},
                {"Format","JSON"},
                {"RegionId","cn-shenzhen"},
                {"SignatureMethod","HMAC-SHA1"},
                {"SignatureVersion","1.0"},
                {"SignatureNonce",Guid.NewGuid().ToString("D") },
                {"Timestamp",DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
            };

            var signature = CrypteUtility.Sign(HttpMethod.Post, "/", dict, accessKeySecret);
            // Signature is added only after signing, so it is left out of the string it
            // authenticates.
            dict["Signature"] = signature;

            var content = new FormUrlEncodedContent(dict);

            var response = await _httpClient.PostAsync(EndPointUrl, content);
            // The body is parsed whatever the HTTP status; errors are detected only through the
            // Message and ErrMsg fields checked below.
            var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(await response.Content.ReadAsStringAsync());
            if (!string.IsNullOrEmpty(tokenResponse.Message))
            {
                throw new SellaroValidationException(tokenResponse.Message);
            }

            if (!string.IsNullOrEmpty(tokenResponse.ErrMsg))
            {
                throw new SellaroValidationException(tokenResponse.ErrMsg);
            }

            // If the reply carried neither an error text nor a token, this returns null.
            return tokenResponse.Token;
        }
    }

    /// <summary>
    /// Mirrors the JSON reply; an error may arrive in either Message or ErrMsg, so both are
    /// checked.
    /// </summary>
    public class TokenResponse
    {
        public string NlsRequestId { get; set; }
        public string Message { get; set; }
        public string ErrMsg { get; set; }
        public string RequestId { get; set; }
        public Token Token { get; set; }
    }
}
