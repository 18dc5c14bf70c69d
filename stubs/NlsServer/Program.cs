// A stand-in for the speech service's two endpoints, the token endpoint and the TTS gateway, to run
// the library on this machine. Speech comes from Debian's espeak-ng and sox.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

var builder = WebApplication.CreateBuilder(args);
// The service's JSON names are kept as written, not camel-cased.
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var account = app.Configuration.GetSection("Account");
var tokens = new ConcurrentDictionary<string, long>();

app.MapPost("/", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["AccessKeyId"] != account["AccessKeyId"])
    {
        return Results.BadRequest(new { Message = "Specified access key is not found." });
    }
    if (form["Action"] != "CreateToken")
    {
        return Results.BadRequest(new { Message = "Specified action is not valid." });
    }
    var canonical = string.Join("&", form.Keys.Where(k => k != "Signature").Order(StringComparer.Ordinal)
        .Select(k => Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(form[k].ToString())));
    using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(account["AccessKeySecret"] + "&"));
    var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("POST&%2F&" + Uri.EscapeDataString(canonical))));
    if (form["Signature"] != signature)
    {
        return Results.BadRequest(new { Message = "Specified signature is not matched with our calculation." });
    }
    var token = new { Id = Guid.NewGuid().ToString("N"), ExpireTime = DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeSeconds(), UserId = account["UserId"] };
    tokens[token.Id] = token.ExpireTime;
    return Results.Ok(new { NlsRequestId = Guid.NewGuid().ToString("N"), RequestId = Guid.NewGuid().ToString("D"), Token = token });
});

app.MapPost("/stream/v1/tts", async (TtsRequest tts) =>
{
    var refusal = tts.Appkey != account["AppKey"] ? "appkey is not valid"
        : !tokens.TryGetValue(tts.Token ?? "", out var expireTime) || expireTime < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "token is not valid or has expired"
        : string.IsNullOrEmpty(tts.Text) ? "text is empty"
        : tts.Format is not ("pcm" or "wav" or "mp3") ? "format must be pcm, wav or mp3"
        : tts.SampleRate is not (16000 or 8000) ? "sample_rate must be 16000 or 8000"
        : null;
    if (refusal != null)
    {
        return Results.BadRequest(new { message = refusal });
    }
    // espeak-ng speaks every voice; sox turns its WAV into the requested rate and format. sox writes
    // to a file, as it cannot finish an MP3 on a pipe.
    var file = Path.GetTempFileName();
    var sox = $"sox -V1 -t wav - -r {tts.SampleRate} -c 1 -b 16 -t {(tts.Format == "pcm" ? "raw" : tts.Format)} {file}";
    using var process = Process.Start(new ProcessStartInfo("sh", ["-c", "espeak-ng -v cmn --stdin --stdout | " + sox]) { RedirectStandardInput = true });
    await process.StandardInput.WriteAsync(tts.Text);
    process.StandardInput.Close();
    await process.WaitForExitAsync();
    var audio = await File.ReadAllBytesAsync(file);
    File.Delete(file);
    return process.ExitCode == 0 ? Results.Bytes(audio, "audio/" + tts.Format) : Results.Problem("synthesis failed");
});

app.Run();

record TtsRequest(string Appkey, string Token, string Text, string Format, [property: JsonPropertyName("sample_rate")] int SampleRate);
