/*
 * Immutable records describing available voices and synthesized speech, as whole WAV clips or as
 * batched base64 audio, with credit and cache details.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Services;

public sealed record ApiAiVoice(string Code, string Name, string Gender, string Region)
{
    /// <summary>
    /// Matching is exact and case-sensitive: "Male", null or any other value yields "Trung tính".
    /// </summary>
    public string GenderLabel => Gender switch { "male" => "Nam", "female" => "Nữ", _ => "Trung tính" };

    public string Label => $"{Name} · {GenderLabel} · {Region}";
}

public sealed record ApiAiSpeech(
    byte[] Wav,
    long DurationMs,
    int CreditsCharged,
    int CreditBalance,
    bool FromCache,
    bool IsLocal = false,
    string? Check = null);

public sealed record ApiAiSpeechBatchItem(string Text, string? AudioBase64, long DurationMs, bool FromCache, string? Check = null);
