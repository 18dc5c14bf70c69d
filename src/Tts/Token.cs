/*
 * Carries the token fields read from the token service reply; TtsClient sends only Id.
 */
namespace Sellaro.Ali.Tts
{
    public class Token
    {
        public int ExpireTime { get; set; }
        public string Id { get; set; }
        public string UserId { get; set; }
    }
}
