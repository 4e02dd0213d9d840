/*
 * Holds a fixed table of per-platform ingest limits and checks a canvas size, fps and video
 * bitrate against one entry. For looks a profile up by platform, and ByDisplayName by its label
 * ignoring case, returning null when nothing matches. Evaluate tests each limit on its own, adds
 * one message per breach, and returns clamped suggestions next to the issues so a caller can show
 * the problems and apply the fix together.
 */
namespace WelroVex.Studio.Domain.Settings;

/// <summary>
/// Platform ingest limits — bitrate video/audio, độ phân giải và fps tối đa theo platform; dùng để kẹp
/// cấu hình canvas/bitrate/fps vào giới hạn khi chọn platform.
/// </summary>
public sealed record StreamServiceProfile(
    StreamPlatform Platform,
    string DisplayName,
    string DefaultServerUrl,
    int MaxVideoBitrateKbps,
    int MaxAudioBitrateKbps,
    int MaxWidth,
    int MaxHeight,
    int MaxFps,
    string? HelpUrl = null)
{
    public static IReadOnlyList<StreamServiceProfile> All { get; } =
    [
        new(StreamPlatform.Youtube, "YouTube - RTMP", "rtmp://a.rtmp.youtube.com/live2",
            MaxVideoBitrateKbps: 51_000, MaxAudioBitrateKbps: 160, MaxWidth: 1920, MaxHeight: 1080, MaxFps: 60,
            HelpUrl: "https://www.youtube.com/live_dashboard"),
        new(StreamPlatform.Facebook, "Facebook Live", "rtmps://live-api-s.facebook.com:443/rtmp/",
            MaxVideoBitrateKbps: 9000, MaxAudioBitrateKbps: 128, MaxWidth: 1920, MaxHeight: 1080, MaxFps: 60,
            HelpUrl: "https://www.facebook.com/live/producer"),
        new(StreamPlatform.TikTok, "TikTok Live", "", // Không có server mặc định cố định
            MaxVideoBitrateKbps: 6000, MaxAudioBitrateKbps: 128, MaxWidth: 1080, MaxHeight: 1920, MaxFps: 30,
            HelpUrl: "https://livecenter.tiktok.com/producer"),
        new(StreamPlatform.Shopee, "Shopee Live", "rtmp://live.shopee.vn/live",
            MaxVideoBitrateKbps: 4500, MaxAudioBitrateKbps: 128, MaxWidth: 1080, MaxHeight: 1920, MaxFps: 30),
    ];

    /// <summary>
    /// A platform missing from the table falls back to the first entry, so this never returns null.
    /// </summary>
    public static StreamServiceProfile For(StreamPlatform platform) =>
        All.FirstOrDefault(p => p.Platform == platform) ?? All[0];

    public static StreamServiceProfile? ByDisplayName(string name) =>
        All.FirstOrDefault(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase));

    public string FormatLimitsSummary() =>
        $"Maximum Video Bitrate: {MaxVideoBitrateKbps} kbps\n" +
        $"Maximum Audio Bitrate: {MaxAudioBitrateKbps} kbps\n" +
        $"Maximum Resolution: {MaxWidth}x{MaxHeight}\n" +
        $"Maximum FPS: {MaxFps}";

    public StreamCompatibilityResult Evaluate(int canvasWidth, int canvasHeight, int fps, int videoBitrateKbps)
    {
        var problems = new List<string>();
        int w = canvasWidth, h = canvasHeight, f = fps, br = videoBitrateKbps;

        // Only values above the limit are lowered; a bitrate of zero or below passes through
        // unchanged.
        if (videoBitrateKbps > MaxVideoBitrateKbps)
        {
            problems.Add($"bitrate {videoBitrateKbps} > {MaxVideoBitrateKbps} kbps");
            br = MaxVideoBitrateKbps;
        }

        if (fps > MaxFps)
        {
            problems.Add($"fps {fps} > {MaxFps}");
            f = MaxFps;
        }

        // With TikTok's 1080x1920 limit, a 1920x1080 canvas passes through the second clause,
        // because 1920 <= MaxHeight and 1080 <= MaxWidth.
        bool fitsDirect = (canvasWidth <= MaxWidth && canvasHeight <= MaxHeight) ||
                          (canvasWidth <= MaxHeight && canvasHeight <= MaxWidth); // allow the rotated orientation too
        if (!fitsDirect)
        {
            problems.Add($"resolution {canvasWidth}x{canvasHeight} exceeds {MaxWidth}x{MaxHeight}");
            // Math.Max(1, ...) keeps a zero height from dividing by zero.
            var aspect = (double)canvasWidth / Math.Max(1, canvasHeight);
            // Scale down keeping aspect: fit to whichever axis is binding
            if (aspect >= 1.0)
            {
                // Example with YouTube at 1920x1080 and a 3840x2160 canvas: aspect is about 1.778,
                // so w = 1920 and h = round(1920 / 1.778) = 1080.
                w = Math.Min(canvasWidth, MaxWidth);
                h = (int)Math.Round(w / aspect);
                if (h > MaxHeight)
                {
                    h = MaxHeight;
                    w = (int)Math.Round(h * aspect);
                }
            }
            else
            {
                // A portrait canvas is capped by the larger of the two limits. Example with
                // YouTube and a 1080x2400 canvas: aspect is 0.45, so h = 1920 and w = 864.
                h = Math.Min(canvasHeight, Math.Max(MaxHeight, MaxWidth));
                w = (int)Math.Round(h * aspect);
                if (w > Math.Max(MaxWidth, MaxHeight))
                {
                    w = Math.Max(MaxWidth, MaxHeight);
                    h = (int)Math.Round(w / aspect);
                }
            }
            // Both sides are rounded down to an even number of at least 2, so 607 becomes 606.
            w = Math.Max(2, (w / 2) * 2);
            h = Math.Max(2, (h / 2) * 2);
        }

        // IsCompatible is false whenever any limit was exceeded. The Suggested values then hold the
        // clamped settings to use instead.
        return new StreamCompatibilityResult(
            IsCompatible: problems.Count == 0,
            Issues: problems,
            SuggestedWidth: w,
            SuggestedHeight: h,
            SuggestedFps: f,
            SuggestedBitrateKbps: br);
    }
}
