using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace WelroVex.Studio.Services;

/// <summary>
/// Client cho TTS local (port mặc định 8791).
///
/// Tắt/bật do setting TtsEngine: "cloud" hay "local". Enabled khi setting là local và live này không dùng
/// cloud (CloudForThisLive).
///
/// TTS máy này ngừng: MarkDown ghi log và một task nền check /health mỗi ProbeInterval (mặc định 30 giây);
/// service sẵn sàng lại thì MarkUp bỏ trạng thái lỗi. FallbackToCloud (setting LocalTtsFallback) cho biết
/// câu trong live tạo trên máy chủ WelroVex hay bị bỏ qua.
///
/// Lỗi (LocalTtsException.Code): UNREACHABLE/TIMEOUT (service mất), INVALID_INPUT/TEXT_TOO_LONG (lỗi
/// nội dung, không phải mất service), hoặc code do service trả về.
/// </summary>
public static class LocalTts
{
    public const string EngineCloud = "cloud";
    public const string EngineLocal = "local";
    public const string FallbackCloud = "cloud";
    public const string FallbackSkip = "skip";

    public const string DefaultUrl = "http://127.0.0.1:8791";

    public static string BaseUrl { get; private set; } = DefaultUrl;

    /// <summary>Lỗi TTS máy này thì câu trong live tạo trên máy chủ (true) hay bị bỏ qua (false).</summary>
    public static bool FallbackToCloud { get; private set; } = true;

    /// <summary>Setting tại máy này có chọn TTS local hay không (Enabled thì trừ CloudForThisLive).</summary>
    static bool _engineLocal;

    /// <summary>True khi TTS local đã chọn và live này không dùng cloud thay.</summary>
    public static bool Enabled => _engineLocal && !CloudForThisLive;

    /// <summary>True khi live này dùng giọng cloud thay cho TTS máy này (Enabled = false).</summary>
    public static bool CloudForThisLive { get; set; }

    /// <summary>
    /// TTS máy này mất. Chỉ ghi log ở lần ĐẦU online→ngừng, rồi một task nền check /health mỗi
    /// ProbeInterval (mặc định 30 giây); service sẵn sàng lại thì MarkUp ghi log một dòng.
    ///
    /// Code "INVALID_INPUT" và "TEXT_TOO_LONG" là lỗi nội dung, không phải service: bỏ qua hoàn toàn.
    /// </summary>
    public static void MarkDown(Exception error)
    {
        // Content errors mean the service is still up, so they return before taking Gate and leave
        // outage state, the counter and the probe untouched.
        if (error is LocalTtsException { Code: "INVALID_INPUT" or "TEXT_TOO_LONG" }) return;
        lock (Gate)
        {
            // Only the first failure of an outage logs and starts a probe. Later failures in the
            // same outage do nothing.
            if (_downSince != null) return;
            _downSince = DateTimeOffset.Now;
            // The counter restarts with each outage, so MarkUp reports only the lines sent to the
            // server during this one.
            _linesOnServer = 0;
            // A probe left over from an earlier outage is cancelled first, so only the newest
            // probe keeps running.
            _probe?.Cancel();
            _probe = new CancellationTokenSource();
            // The task is not awaited. Its first step is a delay, so MarkDown returns without
            // waiting for any health check.
            _ = ProbeUntilReadyAsync(_probe.Token);
        }
        Log($"TTS máy này ngừng hoạt động ({error.Message}) → {(FallbackToCloud ? "câu trong live tạo trên máy chủ WelroVex" : "bỏ qua các câu cần giọng (cài đặt không dùng máy chủ)")}; kiểm tra lại mỗi {ProbeInterval.TotalSeconds:0} giây.");
    }

    /// <summary>Đếm câu tạo trên máy chủ thay cho máy này; ghi log câu đầu và mỗi 20 câu.</summary>
    public static void CountServerLine(string? purpose)
    {
        int count;
        lock (Gate) { count = ++_linesOnServer; }
        if (count == 1 || count % 20 == 0)
            Log($"Câu tạo trên máy chủ thay cho máy này: {count} (purpose={purpose ?? "live"}).");
    }

    /// <summary>Task probe /health: sống đến lúc service sẵn sàng lại, cài đặt tắt local hoặc bị Cancel.</summary>
    static async Task ProbeUntilReadyAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes before the check, so the first probe runs one ProbeInterval
                // after the outage (30 seconds by default).
                await Task.Delay(ProbeInterval, ct).ConfigureAwait(false);
                // If local TTS was switched off meanwhile, the outage is cleared as a settings
                // change and the probe stops.
                if (!_engineLocal) { MarkUp(settingsChanged: true); return; }
                // A health check that fails or times out returns Ready = false and does not throw,
                // so the loop simply waits another interval.
                if ((await CheckHealthAsync(ct).ConfigureAwait(false)).Ready) { MarkUp(settingsChanged: false); return; }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Local hoạt động lại ("ready"): bỏ trạng thái lỗi. settingsChanged = do đổi cài đặt.</summary>
    static void MarkUp(bool settingsChanged)
    {
        DateTimeOffset since;
        int lines;
        lock (Gate)
        {
            // If no outage is recorded, this does nothing, so repeated calls from Apply or a late
            // probe log nothing.
            if (_downSince is not { } s) return;
            since = s;
            lines = _linesOnServer;
            // Clearing _downSince lets the next MarkDown log again and start a new probe.
            _downSince = null;
        }
        // For example, "sau 95 giây, 3 câu đã tạo trên máy chủ".
        var detail = $"sau {(DateTimeOffset.Now - since).TotalSeconds:0} giây, {lines} câu đã tạo trên máy chủ";
        Log(settingsChanged
            ? $"Đổi cài đặt TTS → bỏ trạng thái lỗi của TTS máy này ({detail})."
            : $"TTS máy này hoạt động lại (/health sẵn sàng) → dùng lại máy này ({detail}).");
    }

    /// <summary>%LocalAppData%\WelroVex\logs\local-tts.log — UTF-8, dễ mở bằng Notepad.</summary>
    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVex", "logs", "local-tts.log");

    static readonly object Gate = new();

    static DateTimeOffset? _downSince;

    /// <summary>True while an outage is recorded (from MarkDown until MarkUp).</summary>
    public static bool IsDown
    {
        get { lock (Gate) return _downSince != null; }
    }

    static int _linesOnServer;

    /// <summary>Token của task probe do MarkDown chạy; MarkDown lần sau huỷ task cũ.</summary>
    static CancellationTokenSource? _probe;

    #region Log

    public static void Log(string message)
    {
        try
        {
            // Gate also serialises appends from concurrent callers. Any I/O failure is swallowed
            // so that logging never throws into TTS paths.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    /// <summary>Tiền tố khóa cache: "local|" khi Enabled, rỗng khi dùng cloud.</summary>
    public static string CacheTag => Enabled ? "local|" : "";
    #endregion

    #region Cài đặt

    /// <summary>Áp giá trị setting vào trạng thái dùng chung.</summary>
    public static void Apply(StudioPrefs prefs)
    {
        var wasLocal = _engineLocal;
        // Any engine value other than exactly "local", including null, selects cloud.
        _engineLocal = prefs.TtsEngine == EngineLocal;
        if (wasLocal != _engineLocal)
            Log(_engineLocal ? $"Cài đặt: TTS máy này ({NormalizeUrl(prefs.LocalTtsUrl)})" : "Cài đặt: TTS máy chủ WelroVex");

        // Tắt local hoặc đổi URL thì bỏ trạng thái lỗi cũ.
        if (!_engineLocal || NormalizeUrl(prefs.LocalTtsUrl) != BaseUrl) MarkUp(settingsChanged: true);

        // This must run after the comparison above. Assigning first would hide a URL change, and
        // the old outage would not be cleared.
        BaseUrl = NormalizeUrl(prefs.LocalTtsUrl);
        // Any value other than "skip", including null or unknown values, means falling back to the
        // server.
        FallbackToCloud = prefs.LocalTtsFallback != FallbackSkip;
    }

    public static string NormalizeUrl(string? url)
    {
        var u = (url ?? "").Trim().TrimEnd('/');
        return Uri.TryCreate(u, UriKind.Absolute, out var x) && (x.Scheme == Uri.UriSchemeHttp || x.Scheme == Uri.UriSchemeHttps)
            ? u
            : DefaultUrl;
    }

    /// <summary>Mã ngôn ngữ gửi service: hai ký tự đầu; rỗng hoặc "auto" → null; "fi" → "tl".</summary>
    public static string? LanguageCode(string? language)
    {
        var code = (language ?? "").Trim().ToLowerInvariant();
        // "en-US" gives "en". A value of one character, empty, or "auto" sends no language.
        if (code.Length < 2 || code == "auto") return null;
        code = code[..2];
        return code == "fi" ? "tl" : code;
    }
    #endregion

    #region Client

    /// <summary>
    /// Each call gets its own client with its own timeout. The base address must end in "/" so that
    /// relative paths are appended and do not replace the last segment.
    /// </summary>
    static HttpClient Http(TimeSpan timeout) => new() { BaseAddress = new Uri(BaseUrl + "/"), Timeout = timeout };

    static StringContent JsonBody(object body) =>
        new(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");

    /// <summary>
    /// GET /health. Ready = engine đã sẵn sàng; Error, Queue, Busy lấy từ phản hồi. Không kết nối được
    /// hoặc HTTP lỗi → Ready = false.
    /// </summary>
    public static async Task<Health> CheckHealthAsync(CancellationToken ct = default)
    {
        try
        {
            using var http = Http(TimeSpan.FromSeconds(4));
            using var r = await http.GetAsync("health", ct).ConfigureAwait(false);
            // For example, a 503 gives Ready = false with Error "HTTP 503".
            if (!r.IsSuccessStatusCode) return new Health(false, $"HTTP {(int)r.StatusCode}", 0, false);
            var doc = await r.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false);
            // Missing or wrongly typed fields default to false, null or 0 rather than throwing.
            return new Health(
                Ready: doc.TryGetProperty("ready", out var ready) && ready.ValueKind == JsonValueKind.True,
                Error: doc.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String ? err.GetString() : null,
                Queue: doc.TryGetProperty("queue", out var q) && q.TryGetInt32(out var qi) ? qi : 0,
                Busy: doc.TryGetProperty("busy", out var busy) && busy.ValueKind == JsonValueKind.True);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new Health(false, $"không kết nối được {BaseUrl}", 0, false);
        }
    }

    /// <summary>GET api/v1/ai/tts/voices — danh sách giọng của TTS máy này.</summary>
    public static async Task<IReadOnlyList<ApiAiVoice>> GetVoicesAsync(CancellationToken ct = default)
    {
        using var http = Http(TimeSpan.FromSeconds(10));
        using var r = await http.GetAsync("api/v1/ai/tts/voices", ct).ConfigureAwait(false);
        await ThrowIfFailedAsync(r, ct).ConfigureAwait(false);
        return await r.Content.ReadFromJsonAsync<List<ApiAiVoice>>(Json, ct).ConfigureAwait(false) ?? [];
    }

    /// <summary>GET api/v1/ai/tts/voices/{code}/sample — bytes của mẫu giọng.</summary>
    public static async Task<byte[]> GetVoiceSampleAsync(string code, CancellationToken ct = default)
    {
        using var http = Http(TimeSpan.FromSeconds(120));
        // Escaping keeps the voice code a single path segment.
        using var r = await http.GetAsync($"api/v1/ai/tts/voices/{Uri.EscapeDataString(code)}/sample", ct).ConfigureAwait(false);
        await ThrowIfFailedAsync(r, ct).ConfigureAwait(false);
        return await r.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// POST api/v1/ai/tts → bytes audio + X-Tts-Duration-Ms. purpose="script" được chờ lâu hơn
    /// (240 giây thay vì 15).
    /// </summary>
    public static async Task<ApiAiSpeech> SynthesizeAsync(string text, string voice, double speed, string purpose, string? language, CancellationToken ct = default)
    {
        using var http = Http(TimeSpan.FromSeconds(purpose == "script" ? 240 : 15));
        using var r = await http.PostAsync("api/v1/ai/tts",
            JsonBody(new { text, voice, speed, purpose, language = LanguageCode(language) }), ct).ConfigureAwait(false);
        await ThrowIfFailedAsync(r, ct).ConfigureAwait(false);
        var audio = await r.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // If the header is missing or unparsable, the duration is 0.
        long.TryParse(r.Headers.TryGetValues("X-Tts-Duration-Ms", out var d) ? d.FirstOrDefault() : null, out var ms);
        return new ApiAiSpeech(audio, ms, 0, 0,
            r.Headers.TryGetValues("X-From-Cache", out var h) && h.FirstOrDefault() == "true",
            true, r.Headers.TryGetValues("X-Tts-Check", out var c) ? c.FirstOrDefault() : null);
    }

    /// <summary>POST api/v1/ai/tts/batch → một response JSON gồm nhiều câu.</summary>
    public static async Task<ApiAiSpeechBatch> SynthesizeBatchAsync(
        IReadOnlyList<string> texts, string voice, double speed, string purpose, string? language, CancellationToken ct = default)
    {
        using var http = Http(TimeSpan.FromSeconds(purpose == "script" ? 600 : 120));
        using var r = await http.PostAsync("api/v1/ai/tts/batch",
            JsonBody(new { texts, voice, speed, purpose, language = LanguageCode(language) }), ct).ConfigureAwait(false);
        await ThrowIfFailedAsync(r, ct).ConfigureAwait(false);
        var batch = await r.Content.ReadFromJsonAsync<BatchResult>(Json, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("TTS máy này: phản hồi rỗng");
        return new ApiAiSpeechBatch(
            [..batch.Items.Select(i => new ApiAiSpeechBatchItem(i.Text, i.AudioBase64, i.DurationMs, i.FromCache, i.Check))],
            batch.Characters, 0, 0, batch.Voice, true);
    }

    /// <summary>Chuyển lỗi http thành LocalTtsException có Code (TIMEOUT hoặc UNREACHABLE).</summary>
    public static LocalTtsException AsFailure(Exception ex) =>
        ex as LocalTtsException ??
        (ex is TaskCanceledException
            ? new LocalTtsException("TIMEOUT", $"TTS máy này không trả lời kịp ({BaseUrl})", ex)
            : new LocalTtsException("UNREACHABLE", $"Không kết nối được TTS máy này ({BaseUrl}). Bật service rồi thử lại.", ex));

    static async Task ThrowIfFailedAsync(HttpResponseMessage r, CancellationToken ct)
    {
        if (r.IsSuccessStatusCode) return;
        string? code = null, message = null;
        try
        {
            // A body that is not JSON, or has non-string fields, is ignored. For example, a bare
            // 503 gives Code "HTTP_503" and the message "TTS máy này lỗi (503)".
            var doc = await r.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false);
            if (doc.TryGetProperty("code", out var c)) code = c.GetString();
            if (doc.TryGetProperty("message", out var m)) message = m.GetString();
        }
        catch { }
        throw new LocalTtsException(code ?? $"HTTP_{(int)r.StatusCode}",
            $"TTS máy này lỗi{(string.IsNullOrWhiteSpace(message) ? $" ({code ?? ((int)r.StatusCode).ToString()})" : ": " + message)}");
    }

    /// <summary>Khoảng thời gian giữa hai lần probe /health — mặc định 30 giây.</summary>
    public static TimeSpan ProbeInterval { get; set; } = TimeSpan.FromSeconds(30);
    public sealed record Health(bool Ready, string? Error, int Queue, bool Busy);
    sealed record BatchResult(List<BatchItem> Items, int Characters, string? Voice);

    sealed record BatchItem(string Text, string AudioBase64, long DurationMs, bool FromCache, string Check);
    /// <summary>
    /// Web defaults read camelCase names case-insensitively, so "audioBase64" binds to AudioBase64.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    #endregion
}

/// <summary>
/// Lỗi của TTS máy này, kèm Code do service trả về hoặc do client đặt (UNREACHABLE/TIMEOUT khi service mất;
/// INVALID_INPUT/TEXT_TOO_LONG là lỗi nội dung nên MarkDown bỏ qua).
/// </summary>
public sealed class LocalTtsException(string code, string message, Exception? inner = null)
    : InvalidOperationException(message, inner)
{
    public string Code { get; } = code;
}
