namespace WelroVex.Studio.Domain.Settings;

/// <summary>Các nhà cung cấp AI mà app cho phép cấu hình (một khóa cho mỗi cái).</summary>
public static class AiProviderIds
{
    /// <summary>
    /// These values are the dictionary ids and are matched ignoring case.
    /// </summary>
    public const string Gemini     = "gemini";
    public const string ChatGpt    = "chatgpt";
    public const string Grok       = "grok";
    public const string Stability  = "stability";
    public const string Fal        = "fal";
    public const string Runway     = "runway";
    public const string Luma       = "luma";
    public const string Kling      = "kling";
    public const string ElevenLabs = "elevenlabs";
    public const string Vbee       = "vbee";

    /// <summary>Mọi nhà cung cấp.</summary>
    public static IReadOnlyList<string> All { get; } =
        [Gemini, ChatGpt, Grok, Stability, Fal, Runway, Luma, Kling, ElevenLabs, Vbee];
}

/// <summary>Khóa API cho từng nhà cung cấp AI, keyed by ProviderId (không phân biệt hoa thường).</summary>
public sealed class AiApiKeys
{
    public AiApiKeys(IReadOnlyDictionary<string, string>? keys = null)
    {
        // Ids compare case-insensitively, so "Gemini" and "gemini" share one entry, and a later
        // duplicate overwrites an earlier one.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (keys is not null)
            foreach (var (id, value) in keys)
                if (!string.IsNullOrWhiteSpace(id)) map[id.Trim()] = value?.Trim() ?? "";
        Keys = map;
    }

    public IReadOnlyDictionary<string, string> Keys { get; }

    /// <summary>Khóa của nhà cung cấp này, hoặc chuỗi rỗng nếu chưa từng lưu.</summary>
    public string Get(string providerId) => Keys.TryGetValue(providerId, out var v) ? v : "";

    /// <summary>
    /// Keys stored as blank strings do not count as configured.
    /// </summary>
    public bool HasAnyKey => Keys.Values.Any(v => !string.IsNullOrWhiteSpace(v));

    /// <summary>Cũ — giữ để tương thích; chỉ nhận khóa Gemini và ChatGPT.</summary>
    public AiApiKeys(string? geminiApiKey, string? chatGptApiKey)
        : this(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [AiProviderIds.Gemini] = geminiApiKey ?? "",
            [AiProviderIds.ChatGpt] = chatGptApiKey ?? ""
        })
    {
    }

    /// <summary>Khóa Gemini đã lưu (rỗng nếu chưa từng lưu).</summary>
    public string GeminiApiKey => Get(AiProviderIds.Gemini);

    /// <summary>Khóa OpenAI ChatGPT đã lưu (rỗng nếu chưa từng lưu).</summary>
    public string ChatGptApiKey => Get(AiProviderIds.ChatGpt);

    public static AiApiKeys Empty { get; } = new((IReadOnlyDictionary<string, string>?)null);
}

/// <summary>Kết quả thử nhanh khóa AI.</summary>
public sealed record AiProbeResult(bool Ok, string Message);
