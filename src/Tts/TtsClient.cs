/*
 * Turns text into speech audio. It posts a JSON body with the app key, a token Id, the text, the
 * voice, the sample rate and the format, and returns the response body as raw bytes. The token is
 * fixed when the client is built and is reused for every call. MediaFormat and MediaRate values
 * are sent by converting their member names, so those names are part of the request format.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Sellaro.Ali.Tts
{
    public class TtsClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _appKey;
        private readonly Token _token;

        /// <summary>
        /// All three arguments are required. Create never consults the token's ExpireTime, so once
        /// the token expires a new client with a fresh token is needed.
        /// </summary>
        public TtsClient(HttpClient httpClient,string appKey,Token token)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _appKey = appKey ?? throw new ArgumentNullException(nameof(appKey));
            _token = token ?? throw new ArgumentNullException(nameof(token));
        }

        /// <summary>
        /// The defaults give 16000 Hz PCM audio. The default voice is a lower-case string rather
        /// than one of the Voice constants.
        /// </summary>
        public async Task<byte[]> Create(string text, MediaFormat mediaFormat = MediaFormat.Pcm, MediaRate sample_rate = MediaRate.Hz16000,string voice = "xiaoyun")
        {
            // sample_rate comes from the enum name with "Hz" stripped: Hz16000 becomes "16000" and
            // then the integer 16000. The format is the lower-cased name, so Mp3 is sent as "mp3".
            // Values are typed object so the rate serializes as a JSON number.
            var dict = new Dictionary<string, object>
            {
                { "appkey",_appKey },
                { "token",_token.Id },
                { "text", text },
                { "voice", voice },
                { "sample_rate",Convert.ToInt32(sample_rate.ToString().Replace("Hz","")) },
                { "format", mediaFormat.ToString().ToLowerInvariant() },
            };

            var content = new StringContent(JsonConvert.SerializeObject(dict), Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync("https://nls-gateway.cn-shanghai.aliyuncs.com/stream/v1/tts", content);
            // A non-success status throws HttpRequestException before the body is read, so an
            // error body is never returned as audio.
            response.EnsureSuccessStatusCode();

            // The bytes are the audio in the requested format and rate, with no further decoding.
            return await response.Content.ReadAsByteArrayAsync();
        }
    }

    /// <summary>
    /// Voice names that can be passed as Create's voice argument.
    /// </summary>
    public class Voice
    {
        public const string Xiaoyun = "Xiaoyun";
        public const string Xiaogang = "Xiaogang";
        public const string Xiaomeng = "Xiaomeng";
        public const string Xiaowei = "Xiaowei";
        public const string Ruoxi = "Ruoxi";
        public const string Siqi = "Siqi";
        public const string Sijia = "Sijia";
        public const string Sicheng = "Sicheng";
        public const string Aiqi = "Aiqi";
        public const string Aijia = "Aijia";
        public const string Aicheng = "Aicheng";
        public const string Aida = "Aida";
        public const string Ninger = "Ninger";
        public const string Ruilin = "Ruilin";
        public const string Amei = "Amei";
        public const string Xiaoxue = "Xiaoxue";
        public const string Siyue = "Siyue";
        public const string Aixia = "Aixia";
        public const string Aimei = "Aimei";
        public const string Aiyu = "Aiyu";
        public const string Aiyue = "Aiyue";
        public const string Aijing = "Aijing";
        public const string Xiaomei = "Xiaomei";
        public const string Yina = "Yina";
        public const string Sijing = "Sijing";
        public const string Sitong = "Sitong";
        public const string Xiaobei = "Xiaobei";
        public const string Aibao = "Aibao";
        public const string Halen = "Halen";
        public const string Harry = "Harry";
        public const string Wendy = "Wendy";
        public const string William = "William";
        public const string Olivia = "Olivia";
        public const string Shanshan = "Shanshan";
    }

    /// <summary>
    /// Each member's lower-cased name is sent as the format field.
    /// </summary>
    public enum MediaFormat
    {
        Pcm,
        Wav,
        Mp3,
    }

    /// <summary>
    /// Member names must stay "Hz" followed by digits, because Create parses them with
    /// Convert.ToInt32, which would throw FormatException otherwise.
    /// </summary>
    public enum MediaRate
    {
        Hz16000,
        Hz8000
    }
}
